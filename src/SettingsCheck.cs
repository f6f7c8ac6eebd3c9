namespace MidgardPlusLauncher.Core;

/// <summary>The "Everything off" and "Everything on" sweeps the presets run. Both leave alone what
/// is yours rather than the mod's: key bindings, Panel scale, Radial menu extras, the language and
/// the Discord settings. A section is named without its number ("Quality of Life" is the file's
/// "1 - Quality of Life"); null means every section.</summary>
public static class SettingsCheck
{
    /// <summary>Puts every setting at the game's value; returns how many changed.</summary>
    public static int ApplyEverythingOff(IEnumerable<ConfigEntry> entries, string? section) =>
        Apply(entries, section, SettingVanilla.Of);

    public static List<PresetChange> EverythingOffChanges(IEnumerable<ConfigEntry> entries, string? section) =>
        Changes(entries, section, SettingVanilla.Of);

    /// <summary>Turns every switch on, leaving numbers and text alone; returns how many changed.</summary>
    public static int ApplyEverythingOn(IEnumerable<ConfigEntry> entries, string? section) =>
        Apply(entries, section, On);

    public static List<PresetChange> EverythingOnChanges(IEnumerable<ConfigEntry> entries, string? section) =>
        Changes(entries, section, On);

    static string? On(ConfigEntry e) => e.Kind == SettingKind.Toggle ? "true" : null;

    static int Apply(IEnumerable<ConfigEntry> entries, string? section, Func<ConfigEntry, string?> next)
    {
        var changing = Changing(entries, section, next).ToList();
        foreach (var (e, value) in changing) e.Value = value;
        return changing.Count;
    }

    static List<PresetChange> Changes(IEnumerable<ConfigEntry> entries, string? section, Func<ConfigEntry, string?> next) =>
        Changing(entries, section, next).Select(c => new PresetChange(c.Entry.Section, c.Entry.Key, c.Entry.Value, c.Next)).ToList();

    static IEnumerable<(ConfigEntry Entry, string Next)> Changing(IEnumerable<ConfigEntry> entries, string? section, Func<ConfigEntry, string?> next)
    {
        foreach (var e in entries)
        {
            if (IsYours(e) || (section is not null && !string.Equals(SectionName(e.Section), section.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
            var value = next(e);
            if (value is not null && !SettingVanilla.Same(e.Value, value)) yield return (e, value);
        }
    }

    /// <summary>A section's name after its number prefix.</summary>
    public static string SectionName(string section)
    {
        var dash = section.IndexOf(" - ", StringComparison.Ordinal);
        return (dash > 0 && section[..dash].Trim().All(char.IsDigit) ? section[(dash + 3)..] : section).Trim();
    }

    static bool IsYours(ConfigEntry e) =>
        KeyNames.IsKeybind(e)
        || e.Key.Equals("Panel scale", StringComparison.OrdinalIgnoreCase)
        || e.Key.Equals("Radial menu extras", StringComparison.OrdinalIgnoreCase)
        || e.Key.Contains("Language", StringComparison.OrdinalIgnoreCase)
        || e.Key.Contains("Discord", StringComparison.OrdinalIgnoreCase)
        || SectionName(e.Section).Equals("Discord", StringComparison.OrdinalIgnoreCase);
}
