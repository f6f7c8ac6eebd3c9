namespace MidgardPlusLauncher.Core;

/// <summary>What the launcher recorded of one game folder's settings list: the mod version it was
/// recorded at, the setting ids it held, whether the version was picked by hand (Show changes since),
/// and the records before it, newest first. Stored as JSON by <see cref="WhatsNew"/>.</summary>
public sealed class SeenSettings
{
    public string ModVersion { get; set; } = "";
    public List<string> Keys { get; set; } = new();
    public bool Picked { get; set; }
    public List<SeenSettings>? History { get; set; }
}

/// <summary>What <see cref="WhatsNew.Check"/> found: the version last seen, the installed one, the
/// settings that came since, and whether this was the folder's first look.</summary>
public sealed record WhatsNewResult(string SeenVersion, string ModVersion, IReadOnlyList<ConfigEntry> New, bool FirstLook);

/// <summary>One release of the changelog and its lines.</summary>
public sealed record ChangelogEntry(string Version, List<string> Lines);

/// <summary>A piece of a changelog line: plain text (Key null) or a setting it links to.</summary>
public sealed record ChangelogSpan(string Text, string? Key);

/// <summary>How many settings one section holds.</summary>
public sealed record SectionCount(string Section, int Count);
