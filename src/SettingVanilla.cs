namespace MidgardPlusLauncher.Core;

/// <summary>
/// What a setting is at the game's value, which is not always the same as its written default.
/// </summary>
public static class SettingVanilla
{
    /// <summary>The Key the start-off switch is written under.</summary>
    public const string StartOffKey = "Settings added by updates start off";

    /// <summary>
    /// The switch's row, found by its exact key first and otherwise by the phrase
    /// "added by updates" in its key.
    /// </summary>
    public static ConfigEntry? StartOffEntry(IEnumerable<ConfigEntry> entries)
    {
        // Materialised once because it is searched twice; a caller's collection is used as it is,
        // while a lazy sequence is only enumerated once.
        var all = entries as ICollection<ConfigEntry> ?? entries.ToList();
        // The exact key always wins over the phrase, so a row that only mentions "added by
        // updates" is taken only when no row carries the exact key.
        return all.FirstOrDefault(e => string.Equals(e.Key.Trim(), StartOffKey, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(e => e.Key.Contains("added by updates", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a row is the switch, under its exact key or by its phrase.</summary>
    public static bool IsStartOff(ConfigEntry e) =>
        string.Equals(e.Key.Trim(), StartOffKey, StringComparison.OrdinalIgnoreCase)
        || e.Key.Contains("added by updates", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The value each setting has when nothing has changed.
    ///
    /// A written VanillaValue wins and is normalised for the setting's type.
    /// </summary>
    public static string Of(ConfigEntry e)
    {
        if (!string.IsNullOrWhiteSpace(e.VanillaValue))
            return SettingsFile.Normalize(e.VanillaValue, e.TypeName);
        // Without a written VanillaValue, a toggle is off, a choice is its first option (Choices
        // must hold at least one), and a number whose key mentions "multiplier" is 1.
        return e.Kind switch
        {
            SettingKind.Toggle => "false",
            SettingKind.Choice => e.Choices[0],
            // A multiplier's vanilla value is x1.
            SettingKind.Number => e.Key.Contains("multiplier", StringComparison.OrdinalIgnoreCase) ? "1" : e.DefaultValue,
            _ => e.DefaultValue,
        };
    }

    // An entry of unknown sync status is judged by whether the host settings would send it.
    public static bool IsSynced(ConfigEntry e) => e.Synced ?? HostedSettings.Sendable(e);

    // Compared trimmed and case-insensitively.
    public static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the setting's default is the game's value.</summary>
    public static bool DefaultIsVanilla(ConfigEntry e) => Same(e.DefaultValue, Of(e));

    /// <summary>
    /// Settings in <paramref name="after"/> that <paramref name="before"/> had never seen,
    /// each key once, leaving out the start-off switch and, unless asked otherwise, anything unsynced.
    /// </summary>
    public static List<ConfigEntry> NewSettings(IEnumerable<ConfigEntry>? before, IEnumerable<ConfigEntry> after,
        bool syncedOnly = true)
    {
        // With no earlier list there is nothing to compare against, so nothing counts as new
        // rather than everything.
        if (before == null) return [];
        // Keys compare trimmed and case-insensitively, so " Speed" and "speed" are one setting.
        var known = new HashSet<string>(before.Select(e => e.Key.Trim()), StringComparer.OrdinalIgnoreCase);
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // added.Add is false for a key already taken, so a key repeated in after keeps only its
        // first row.
        return after
            .Where(e => e.Key.Length > 0 && !known.Contains(e.Key.Trim()) && !IsStartOff(e)
                && (!syncedOnly || IsSynced(e)) && added.Add(e.Key.Trim()))
            .ToList();
    }

    /// <summary>
    /// When the start-off switch is on, puts every synced setting the file doesn't carry yet and
    /// that nobody has changed at the game's value, and reports how many it turned.
    /// Returns 0 without touching anything when the switch is missing or off.
    /// </summary>
    public static int StartMissingOff(IEnumerable<ConfigEntry> entries)
    {
        var all = entries.ToList();
        var startOff = StartOffEntry(all);
        if (startOff == null || !startOff.BoolValue) return 0;

        int turned = 0;
        // LineIndex < 0 marks a row the file does not carry yet, and Changed rows are passed over
        // so an edit the person made is never overwritten.
        foreach (var e in all.Where(x => x.LineIndex < 0 && !x.Changed && !IsStartOff(x) && IsSynced(x)))
        {
            var vanilla = Of(e);
            if (Same(e.Value, vanilla)) continue;
            e.Value = vanilla;
            // OriginalValue moves with Value here, unlike TurnOff, so the new value becomes the
            // row's baseline.
            e.OriginalValue = vanilla;
            turned++;
        }
        return turned;
    }

    /// <summary>
    /// Puts every setting at the game's value, unsaved, and returns the number of settings
    /// that changed.
    /// </summary>
    public static int TurnOff(IEnumerable<ConfigEntry> entries)
    {
        int turned = 0;
        foreach (var e in entries)
        {
            var vanilla = Of(e);
            if (Same(e.Value, vanilla)) continue;
            e.Value = vanilla;
            turned++;
        }
        return turned;
    }

    /// <summary>
    /// A copy of each setting at the game's value, marked as not yet written to the file.
    /// </summary>
    public static List<ConfigEntry> AtVanilla(IEnumerable<ConfigEntry> entries) => entries
        .Select(e =>
        {
            var v = Of(e);
            return new ConfigEntry
            {
                Section = e.Section, Key = e.Key, Description = e.Description, TypeName = e.TypeName,
                DefaultValue = e.DefaultValue, VanillaValue = e.VanillaValue, Synced = e.Synced, Scope = e.Scope,
                Group = e.Group, Simple = e.Simple, Min = e.Min, Max = e.Max,
                Choices = new List<string>(e.Choices), Value = v, OriginalValue = v, LineIndex = -1,
            };
        }).ToList();
}
