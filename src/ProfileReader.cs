namespace MidgardPlusLauncher.Core;

/// <summary>One mod inside a profile, and whether it should travel with a server pack.</summary>
public sealed record ProfileMod(
    string FullName, string Folder, string Version, bool Enabled, bool Importable, string Why)
{
    /// <summary>The patcher's own folder for this mod, when it differs from the folder the profile has on disk.</summary>
    public string PatcherFolder { get; init; }
};

/// <summary>A mod profile read from a mod manager, with the mods it lists.</summary>
public sealed record ModProfile(string Manager, string Name, string Path,
    IReadOnlyList<ProfileMod> Mods)
{
    /// <summary>How many mods can actually be imported from this profile.</summary>
    public int Importable => Mods.Count(m => m.Importable && m.Enabled);

    /// <summary>
    /// Defaults to true, so a profile built without setting it counts as having a mod list.
    /// </summary>
    public bool HasModList { get; init; } = true;

    /// <summary>
    /// Null unless set when the record is built.
    /// </summary>
    public string MidgardPlusVersion { get; init; }

    /// <summary>
    /// Zero unless set when the record is built.
    /// </summary>
    public int LooseFiles { get; init; }
};
