using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>The settings file as the model holds it. <see cref="Load"/> reads the mod's own
/// settings list when the release shipped one, and the built-in list when it did not. Either
/// way, every setting in the game's file is there too, so nothing that the file contains is
/// dropped.</summary>
public sealed class SettingsModel
{
    /// <summary>
    /// Stays null when no settings file existed at load; WriteMissing then does nothing and Save
    /// writes the full file.
    /// </summary>
    private BepInExConfig? _cfg;

    /// <summary>The settings.</summary>
    public List<ConfigEntry> Entries { get; private set; } = new();
    /// <summary>The game folder.</summary>
    public string GamePath { get; private set; } = "";
    /// <summary>The settings file's path.</summary>
    public string CfgPath { get; private set; } = "";
    /// <summary>Whether the settings file exists.</summary>
    public bool CfgExists { get; private set; }
    /// <summary>Whether the settings list came from the mod.</summary>
    public bool ListFromMod { get; private set; }
    /// <summary>Where the settings list came from.</summary>
    public string ListSource { get; private set; } = "";
    /// <summary>The version of the mod's settings list.</summary>
    public string ListVersion { get; private set; } = "";
    /// <summary>Whether the settings file has been backed up this session.</summary>
    private bool _backedUp;

    /// <summary>Where the settings list came from, as shown to the player.</summary>
    public string ListSourceShown => ListFromMod
        ? Lang.S("the mod's own list")
            + (ListVersion.Length > 0 ? " (" + ListVersion + ")" : "")
        : Lang.S("the built-in list ({0}); packages from 1.8.1 on ship their own", "1.3.3");

    /// <summary>How many settings are not in the settings file yet.</summary>
    public int NotInFileYet => Entries.Count(e => e.LineIndex < 0);

    /// <summary>The sections, ordered by their numeric prefix and then by name.</summary>
    public IEnumerable<string> Sections =>
        Entries.Select(e => e.Section).Distinct()
            .OrderBy(SectionNumber)
            .ThenBy(s => s, StringComparer.OrdinalIgnoreCase);

    /// <summary>The number a section's name starts with. A section without one sorts after the
    /// numbered ones.</summary>
    private static int SectionNumber(string section)
    {
        var stop = 0;
        while (stop < section.Length && char.IsDigit(section[stop])) stop++;
        // Leading digits only: "2 Combat" gives 2, "General" gives int.MaxValue. Digits too large
        // for an int also give int.MaxValue.
        return stop > 0 && int.TryParse(section[..stop], out int n) ? n : int.MaxValue;
    }

    /// <summary>True if any setting has been changed since the file was loaded.</summary>
    public bool HasChanges => Entries.Any(e => e.Changed);

    /// <summary>Reads the settings list and the game's settings file for a game folder.</summary>
    public static SettingsModel Load(string gamePath)
    {
        var m = new SettingsModel { GamePath = gamePath, CfgPath = ValheimLocator.ConfigPath(gamePath) };
        var shipped = SettingsFile.Load(SettingsFile.PathFor(gamePath));
        List<ConfigEntry> list;
        if (shipped != null)
        {
            list = shipped.Entries;
            // Kept in English, because it goes into the header of a file written by WriteFullFile;
            // ListSourceShown is the translated form.
            m.ListSource = "the mod's own list" + (shipped.ModVersion.Length > 0 ? " (" + shipped.ModVersion + ")" : "");
            m.ListFromMod = true;
            m.ListVersion = shipped.ModVersion;
        }
        else
        {
            list = SettingSchema.Build();
            m.ListSource = "the built-in list (1.3.3); packages from 1.8.1 on ship their own";
        }

        m.CfgExists = File.Exists(m.CfgPath);
        // Without a file the list itself becomes the entries, and no merge takes place.
        if (!m.CfgExists)
        {
            // No file yet: offer the known values as the choices the list has none for.
            SettingPickers.FillKnownChoices(list);
            m.Entries = list;
            return m;
        }

        m._cfg = BepInExConfig.Load(m.CfgPath);
        var fromGame = m._cfg.Entries;
        var index = new Dictionary<string, ConfigEntry>(StringComparer.OrdinalIgnoreCase);
        // Keyed on the setting key alone, ignoring case. If the file has the same key in two
        // sections, the later one wins.
        foreach (var f in fromGame) index[f.Key] = f;

        // The game's file keeps its entries, including settings the list does not know. The
        // list fills in what the file lacks, and it is matched on key alone.
        foreach (var schemaEntry in list)
        {
            // Only blank or missing metadata is filled in; the file's values and its own metadata
            // are never overwritten.
            if (index.TryGetValue(schemaEntry.Key, out var existing))
            {
                // Metadata the file lacks is filled in from the list.
                if (string.IsNullOrWhiteSpace(existing.Description)) existing.Description = schemaEntry.Description;
                if (string.IsNullOrWhiteSpace(existing.TypeName)) existing.TypeName = schemaEntry.TypeName;
                if (string.IsNullOrWhiteSpace(existing.DefaultValue)) existing.DefaultValue = schemaEntry.DefaultValue;
                if (existing.Min == null) existing.Min = schemaEntry.Min;
                if (existing.Max == null) existing.Max = schemaEntry.Max;
                // A copy, so that editing one entry's choices does not change the list's entry.
                if (existing.Choices.Count == 0 && schemaEntry.Choices.Count > 0) existing.Choices = new List<string>(schemaEntry.Choices);
                existing.VanillaValue ??= schemaEntry.VanillaValue;
                existing.Synced ??= schemaEntry.Synced;
                existing.Scope ??= schemaEntry.Scope;
                existing.Group ??= schemaEntry.Group;
                existing.Simple ??= schemaEntry.Simple;
            }
            else
            {
                // Not in the game's file yet: still offered for editing.
                fromGame.Add(schemaEntry);
                // Indexed too, so a second list entry with the same key only fills in blanks
                // instead of being added again.
                index[schemaEntry.Key] = schemaEntry;
            }
        }

        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < list.Count; i++) order[list[i].Key] = i;
        // Sorted by section, then by position in the list. Keys the list does not know come after
        // the known ones in their section and keep the file's line order. The LineIndex tie-break
        // also keeps the unstable List.Sort predictable.
        fromGame.Sort((a, b) =>
        {
            int sec = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
            if (sec != 0) return sec;
            int ai = order.TryGetValue(a.Key, out int x) ? x : int.MaxValue;
            int bi = order.TryGetValue(b.Key, out int y) ? y : int.MaxValue;
            return ai == bi ? a.LineIndex.CompareTo(b.LineIndex) : ai.CompareTo(bi);
        });

        // Runs after the merge, so settings known only from the file get choices too.
        SettingPickers.FillKnownChoices(fromGame);
        m.Entries = fromGame;
        return m;
    }

    /// <summary>Writes the settings that the file lacks into the settings file. Changes to
    /// settings already in the file are <b>not</b> written. Returns how many settings were
    /// added.</summary>
    public int WriteMissing()
    {
        if (_cfg == null) return 0;
        // Entries already changed by the player are left out even when they are not in the file
        // yet; they are written by Save.
        var added = Entries.Where(e => e.LineIndex < 0 && !e.Changed).ToList();
        if (added.Count == 0) return 0;

        // The changed entries go back to their values as read, so that only the new lines are
        // written. Their values are put back afterwards.
        var changed = Entries.Where(e => e.Changed).ToList();
        var saved = changed.ToDictionary(e => e, e => e.Value);
        foreach (var e in changed) e.Value = e.OriginalValue;
        // An original value that no setting has, so that these entries are written.
        foreach (var e in added) e.OriginalValue = "\0";

        // Backed up before the file is overwritten for the first time this session.
        BackupOnce();
        try
        {
            _cfg.Save(false);
        }
        finally
        {
            // Runs even if the save throws, so the player's unsaved edits are never lost.
            foreach (var kv in saved) kv.Key.Value = kv.Value;
        }
        return added.Count;
    }

    /// <summary>Resets every setting to its default.</summary>
    public void ResetAllToVanilla()
    {
        foreach (var e in Entries) e.ResetToDefault();
    }

    /// <summary>Saves the settings and returns a message saying what was written. The
    /// message includes what happened to the settings lock.</summary>
    public string Save()
    {
        // Runs before both branches. With no file yet it does nothing, so the first save after
        // WriteFullFile backs up the file the launcher wrote.
        BackupOnce();
        if (_cfg != null)
        {
            var (updated, added) = _cfg.Save(true);
            return Lang.S("Saved {0}{1} to {2}", Lang.Count(updated, "{0} setting", "{0} settings"), added > 0
                    ? Lang.S(" and added {0} the game has not written yet", added) : "", CfgPath)
                + SettingsLockFile.Line(_cfg.LastLockNote);
        }
        // No settings file yet: write the whole list.
        WriteFullFile();
        return Lang.S("Wrote {0} with every setting; the game reads it on its next start.", CfgPath);
    }

    /// <summary>Backs up the settings file once per session, before the first save overwrites
    /// it.</summary>
    private void BackupOnce()
    {
        if (_backedUp || !File.Exists(CfgPath)) return;
        // Set before the copy, so a failed backup is not retried on every save.
        _backedUp = true;
        Backup(CfgPath);
    }

    /// <summary>Copies a settings file into a <c>midgardplus-backups</c> folder beside it.
    /// Returns the copy's path, or null when there was nothing to copy or the copy
    /// failed.</summary>
    public static string? Backup(string cfgPath)
    {
        try
        {
            if (!File.Exists(cfgPath)) return null;
            var dir = Path.Combine(Path.GetDirectoryName(cfgPath)!, "midgardplus-backups");
            Directory.CreateDirectory(dir);
            // Local time to the second; a second backup within the same second overwrites the
            // first.
            var backup = Path.Combine(dir, "midgardplus-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".cfg");
            File.Copy(cfgPath, backup, true);
            return backup;
        }
        catch { return null; }
    }

    /// <summary>Exports every setting's current value as a plain file.</summary>
    public int ExportTo(string path)
    {
        var entries = Entries.ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## MidgardPlus settings, exported by the launcher on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        sb.AppendLine("## Every setting is listed, so a server that loads this file ends up with exactly these values.");
        sb.AppendLine("## To use it: import it in the launcher and press Save.");
        sb.AppendLine("## For a rented server: open Install to a rented server in the launcher and press Send my settings to the server.");
        sb.AppendLine("## By hand: rename this file to midgardplus.cfg and put it in BepInEx/config/, replacing the file there. Not in BepInEx/plugins.");
        sb.AppendLine("## Settings not listed stay at vanilla.");
        sb.AppendLine();
        // Sections appear in the order of their first entry, which Load has already sorted.
        foreach (var section in entries.Select(e => e.Section).Distinct())
        {
            sb.AppendLine("[" + section + "]");
            sb.AppendLine();
            // Section names are compared exactly here, including case.
            foreach (var e in entries.Where(x => x.Section == section))
            {
                foreach (var m in BepInExConfig.MetadataLines(e)) sb.AppendLine(m);
                sb.AppendLine(e.Key + " = " + e.Value);
                sb.AppendLine();
            }
        }
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
        return entries.Count;
    }

    /// <summary>Replaces the current values of known settings with the values in a settings
    /// file. Settings are matched by key.</summary>
    public (int matched, int unknown) ImportFrom(string path)
    {
        var other = BepInExConfig.Load(path);
        int matched = 0, unknown = 0;
        foreach (var inc in other.Entries)
        {
            // Matched by key alone, so a file whose sections are named differently still matches.
            var existing = Entries.FirstOrDefault(e => string.Equals(e.Key, inc.Key, StringComparison.OrdinalIgnoreCase));
            if (existing == null) { unknown++; continue; }
            // Only sets the value; nothing is written until Save.
            existing.Value = inc.Value;
            matched++;
        }
        return (matched, unknown);
    }

    /// <summary>Writes a full settings file from the list and reads it back. The written values
    /// are then recorded in the settings lock.</summary>
    private void WriteFullFile()
    {
        // The config folder may not exist before the game has run with the mod.
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)!);
        File.WriteAllText(CfgPath, BepInExConfig.Render(Entries,
                "Settings file was written by MidgardPlus Launcher " + AppRegistration.Version + " from " + ListSource),
            new System.Text.UTF8Encoding(false));
        // The old entries are marked as saved before the read-back ones replace them.
        foreach (var e in Entries) e.OriginalValue = e.Value;
        // Read back, so that the entries are the file's own.
        _cfg = BepInExConfig.Load(CfgPath);
        // The list merge from Load is not repeated, so the entries are exactly what the file
        // holds.
        Entries = _cfg.Entries;
        CfgExists = true;
        // The result is not reported; without a lock file nothing is recorded.
        SettingsLockFile.Record(CfgPath, SettingsLockFile.Written(Entries));
    }
}
/// <summary>A named set of settings saved by the launcher.</summary>
public sealed class SavedPreset
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
    [JsonPropertyName("savedAt")] public DateTime SavedAt { get; set; }

    /// <summary>The preset's values, by setting key.</summary>
    [JsonPropertyName("values")] public Dictionary<string, string> Values { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The setting keys the preset knew.</summary>
    [JsonPropertyName("knew")] public List<string> Knew { get; set; } = new();
}

/// <summary>The settings as they were before a preset was applied.</summary>
public sealed class PresetUndo
{
    [JsonPropertyName("takenAt")] public DateTime TakenAt { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("values")] public Dictionary<string, string> Values { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The saved presets and the undo records, kept together.</summary>
public sealed class PresetFolder
{
    [JsonPropertyName("presets")] public List<SavedPreset> Presets { get; set; } = new();
    [JsonPropertyName("undo")] public List<PresetUndo> Undo { get; set; } = new();
}
