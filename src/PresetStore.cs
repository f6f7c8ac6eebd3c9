/*
 * Stores per-game settings presets and undo snapshots in one JSON file, keyed by a folder id, and
 * compares or applies them against a list of config entries. Snapshot records which settings a
 * preset knew and which of them differed from vanilla, and Plan, Apply and IsActive all rebuild
 * the wanted value through Wanted. Every store operation reloads the whole file with LoadAll,
 * edits one folder and writes everything back with SaveAll. LoadAll and SaveAll share the static
 * _unreadable flag, so a save always follows a load of the same store, and any failure text lands
 * in LastSaveError.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// <summary>Local, per-game settings presets. A preset stores only the settings that differ from the game's defaults, so switching back to a preset puts everything it knew about back to stock.</summary>
public static class PresetStore
{
    /// <summary>
    /// Save refuses a new name once a folder holds this many presets, but overwriting an existing
    /// name still works when full.
    /// </summary>
    public const int PresetLimit = 20;
    public const int UndoLimit = 5;
    public const int NameLimit = 60;

    /// <summary>
    /// Set only by the mutating methods: emptied on a successful write, otherwise a short reason or
    /// an exception message.
    /// </summary>
    public static string LastSaveError { get; private set; } = "";

    // Why the store could not be read the last time it was loaded, so a save never writes over it.
    static string? _unreadable;

    public static string DefaultStore => Path.Combine(SideStore.DataDir, "settings-presets.json");

    /// <summary>
    /// Normalises a game folder to a case-insensitive key, so "C:\Games\X\" becomes
    /// "folder:c:\games\x"; if the path cannot be resolved, the raw text is only lowercased.
    /// </summary>
    public static string FolderId(string folder)
    {
        try { return "folder:" + Path.GetFullPath(folder).TrimEnd('\\', '/').ToLowerInvariant(); }
        catch { return "folder:" + folder.ToLowerInvariant(); }
    }

    /// <summary>Keep a preset name to one line: control characters become spaces, runs of spaces collapse, and the name is cut to NameLimit.</summary>
    public static string CleanName(string? name)
    {
        var raw = (name ?? "").Trim();
        var sb = new StringBuilder();
        foreach (var ch in raw) sb.Append(char.IsControl(ch) ? ' ' : ch);
        // Splitting on spaces and rejoining collapses runs, so "  Fast\t\tRun " becomes "Fast
        // Run".
        var one = string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The cut can leave a trailing space, which is trimmed, so the result may be shorter than
        // NameLimit.
        return one.Length <= NameLimit ? one : one.Substring(0, NameLimit).Trim();
    }

    public static bool IsValidName(string? name) => CleanName(name).Length > 0;

    /// <summary>
    /// Knew lists every sendable key seen, while Values keeps only those off vanilla; a key in Knew
    /// but not in Values means "reset to default".
    /// </summary>
    public static SavedPreset Snapshot(string name, IEnumerable<ConfigEntry> entries, string modVersion, DateTime at)
    {
        var p = new SavedPreset { Name = CleanName(name), SavedAt = at, ModVersion = modVersion ?? "" };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries.Where(HostedSettings.Sendable))
        {
            var key = e.Key.Trim();
            // The first entry wins for a key that repeats in any letter case.
            if (!seen.Add(key)) continue;
            p.Knew.Add(key);
            if (!SettingVanilla.Same(e.Value, SettingVanilla.Of(e))) p.Values[key] = e.Value.Trim();
        }
        return p;
    }

    /// <summary>
    /// Example: Knew {A,B}, Values {B:"5"}, with entries A=3 (vanilla 1), B=5 and C=2, gives a
    /// change A 3→1, nothing for B, and C in AddedSince because the preset never knew it.
    /// </summary>
    public static PresetPlan Plan(SavedPreset preset, IEnumerable<ConfigEntry> entries)
    {
        var knew = new HashSet<string>(preset.Knew, StringComparer.OrdinalIgnoreCase);
        var here = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new PresetPlan();
        foreach (var e in entries.Where(HostedSettings.Sendable))
        {
            var key = e.Key.Trim();
            if (!here.Add(key)) continue;
            var want = Wanted(preset, knew, e);
            if (want is null) { plan.AddedSince.Add(e); continue; }
            if (!SettingVanilla.Same(e.Value, want))
                plan.Changes.Add(new PresetChange(e.Section, e.Key, e.Value.Trim(), want));
        }
        // Gone lists non-default preset keys that no current sendable entry has, sorted
        // case-insensitively.
        plan.Gone = preset.Values.Keys.Where(k => !here.Contains(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        return plan;
    }

    /// <summary>Sets the values the preset asks for; a setting the preset never knew is skipped.</summary>
    public static int Apply(SavedPreset preset, IEnumerable<ConfigEntry> entries)
    {
        var knew = new HashSet<string>(preset.Knew, StringComparer.OrdinalIgnoreCase);
        var count = 0;
        foreach (var e in entries.Where(HostedSettings.Sendable))
        {
            var want = Wanted(preset, knew, e);
            // Unlike Plan, duplicate keys are not skipped, so each sendable entry sharing a key is
            // set.
            if (want is null || SettingVanilla.Same(e.Value, want)) continue;
            e.Value = want;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the stored value, the entry's vanilla value when the key was known but at default,
    /// or null when the preset predates the setting.
    /// </summary>
    static string? Wanted(SavedPreset preset, HashSet<string> knew, ConfigEntry e)
    {
        var key = e.Key.Trim();
        if (preset.Values.TryGetValue(key, out var set)) return set.Trim();
        return knew.Contains(key) ? SettingVanilla.Of(e) : null;
    }

    public static bool IsActive(SavedPreset preset, IEnumerable<ConfigEntry> entries)
    {
        var list = entries.Where(HostedSettings.Sendable).ToList();
        // With no sendable entries a preset is never reported active, even though an empty plan
        // would have no changes.
        return list.Count > 0 && Plan(preset, list).Changes.Count == 0;
    }

    /// <summary>
    /// Unlike Snapshot, an undo stores every sendable value, default or not, so Restore can put
    /// each one back exactly; a later duplicate key overwrites an earlier one.
    /// </summary>
    public static PresetUndo TakeUndo(string name, IEnumerable<ConfigEntry> entries, DateTime at)
    {
        var u = new PresetUndo { Name = CleanName(name), TakenAt = at };
        foreach (var e in entries.Where(HostedSettings.Sendable)) u.Values[e.Key.Trim()] = e.Value.Trim();
        return u;
    }

    public static int Restore(PresetUndo undo, IEnumerable<ConfigEntry> entries)
    {
        var count = 0;
        foreach (var e in entries.Where(HostedSettings.Sendable))
        {
            // Settings added after the undo was taken are left alone.
            if (!undo.Values.TryGetValue(e.Key.Trim(), out var was)) continue;
            if (SettingVanilla.Same(e.Value, was)) continue;
            e.Value = was;
            count++;
        }
        return count;
    }

    public static List<SavedPreset> List(string id, string? store = null) =>
        Folder(LoadAll(store ?? DefaultStore), id).Presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public static SavedPreset? Get(string id, string name, string? store = null)
    {
        var want = CleanName(name);
        // The lookup name is cleaned the same way Save cleans it, so "  Fast   Run" finds "Fast
        // Run".
        return Folder(LoadAll(store ?? DefaultStore), id).Presets.FirstOrDefault(p => string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase));
    }

    public static bool Exists(string id, string name, string? store = null) => Get(id, name, store) is not null;

    public static bool IsFull(string id, string? store = null) => Folder(LoadAll(store ?? DefaultStore), id).Presets.Count >= PresetLimit;

    public static bool Save(string id, SavedPreset preset, string? store = null)
    {
        var s = store ?? DefaultStore;
        if (!IsValidName(preset.Name)) { LastSaveError = "a preset needs a name"; return false; }
        preset.Name = CleanName(preset.Name);
        var all = LoadAll(s);
        var f = Folder(all, id);
        var at = f.Presets.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        // Replacing an existing name skips the limit check, because the count does not grow.
        if (at < 0 && f.Presets.Count >= PresetLimit) { LastSaveError = "no room for another preset"; return false; }
        if (at < 0) f.Presets.Add(preset);
        else f.Presets[at] = preset;
        // Folder may have built a new PresetFolder for an unknown id, so it is stored back before
        // writing.
        all[id] = f;
        return SaveAll(all, s);
    }

    public static bool Rename(string id, string from, string to, string? store = null)
    {
        var s = store ?? DefaultStore;
        var want = CleanName(to);
        if (want.Length == 0) { LastSaveError = "a preset needs a name"; return false; }
        var all = LoadAll(s);
        var f = Folder(all, id);
        // The source name is cleaned for each comparison so it matches how names were saved.
        var preset = f.Presets.FirstOrDefault(p => string.Equals(p.Name, CleanName(from), StringComparison.OrdinalIgnoreCase));
        if (preset is null) { LastSaveError = "no preset by that name"; return false; }
        // Renaming to the preset's own name in another case is allowed, since only other presets
        // count as clashes.
        if (f.Presets.Any(p => !ReferenceEquals(p, preset) && string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase))) { LastSaveError = "that name is taken"; return false; }
        preset.Name = want;
        all[id] = f;
        return SaveAll(all, s);
    }

    public static bool Delete(string id, string name, string? store = null)
    {
        var s = store ?? DefaultStore;
        var all = LoadAll(s);
        var f = Folder(all, id);
        var at = f.Presets.FindIndex(p => string.Equals(p.Name, CleanName(name), StringComparison.OrdinalIgnoreCase));
        if (at < 0) { LastSaveError = "no preset by that name"; return false; }
        f.Presets.RemoveAt(at);
        all[id] = f;
        return SaveAll(all, s);
    }

    /// <summary>Keeps the newest undo first, up to UndoLimit of them.</summary>
    public static bool PushUndo(string id, PresetUndo undo, string? store = null)
    {
        var s = store ?? DefaultStore;
        var all = LoadAll(s);
        var f = Folder(all, id);
        // Newest goes to index 0, which LatestUndo and PopUndo read; the sixth push drops the
        // oldest.
        f.Undo.Insert(0, undo);
        if (f.Undo.Count > UndoLimit) f.Undo = f.Undo.Take(UndoLimit).ToList();
        all[id] = f;
        return SaveAll(all, s);
    }

    public static PresetUndo? LatestUndo(string id, string? store = null)
    {
        var f = Folder(LoadAll(store ?? DefaultStore), id);
        return f.Undo.Count > 0 ? f.Undo[0] : null;
    }

    /// <summary>
    /// Returns false without writing when there is nothing to pop, leaving LastSaveError unchanged.
    /// </summary>
    public static bool PopUndo(string id, string? store = null)
    {
        var s = store ?? DefaultStore;
        var all = LoadAll(s);
        var f = Folder(all, id);
        if (f.Undo.Count == 0) return false;
        f.Undo.RemoveAt(0);
        all[id] = f;
        return SaveAll(all, s);
    }

    /// <summary>Counts the preset's changed settings per section, ordered by the given section order.</summary>
    public static List<SectionCount> BySection(SavedPreset preset, IEnumerable<ConfigEntry> entries, IEnumerable<string> sectionOrder)
    {
        var section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each key to the section of its first entry, over all entries and not just sendable
        // ones.
        foreach (var e in entries) section.TryAdd(e.Key.Trim(), e.Section);
        var order = sectionOrder.ToList();
        // Preset keys that no entry knows get an empty section and are dropped from the counts.
        return preset.Values.Keys
            .Select(k => section.TryGetValue(k, out var s) ? s : "")
            .Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SectionCount(g.Key, g.Count()))
            .OrderBy(g =>
            {
                var at = order.FindIndex(s => string.Equals(s, g.Section, StringComparison.OrdinalIgnoreCase));
                // Sections missing from the given order sort last; OrderBy is stable, so they keep
                // their grouping order.
                return at >= 0 ? at : int.MaxValue;
            })
            .ToList();
    }

    /// <summary>
    /// Returns the first limit non-default keys in alphabetical order.
    /// </summary>
    public static List<string> TopKeys(SavedPreset preset, int limit) =>
        preset.Values.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase).Take(limit).ToList();

    static PresetFolder Folder(Dictionary<string, PresetFolder> all, string id)
    {
        // A missing id or a null folder in the file both yield an empty folder with non-null
        // lists.
        if (!all.TryGetValue(id, out var f) || f is null) f = new PresetFolder();
        f.Presets ??= new List<SavedPreset>();
        f.Undo ??= new List<PresetUndo>();
        return f;
    }

    static Dictionary<string, PresetFolder> LoadAll(string store)
    {
        // Each load clears the flag first, so only the latest read decides whether SaveAll may
        // write.
        _unreadable = null;
        try
        {
            if (File.Exists(store))
            {
                var raw = JsonSerializer.Deserialize<Dictionary<string, PresetFolder>>(File.ReadAllText(store));
                if (raw is not null)
                {
                    foreach (var f in raw.Values.Where(f => f is not null))
                    {
                        f.Presets ??= new List<SavedPreset>();
                        f.Undo ??= new List<PresetUndo>();
                        f.Presets.RemoveAll(p => p is null);
                        f.Undo.RemoveAll(u => u is null);
                        foreach (var p in f.Presets)
                        {
                            // Dictionaries are rebuilt with a case-insensitive comparer, because
                            // the deserializer creates them with the default case-sensitive one.
                            p.Values = new Dictionary<string, string>(p.Values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                            p.Knew ??= new List<string>();
                        }
                        foreach (var u in f.Undo) u.Values = new Dictionary<string, string>(u.Values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                    }
                    // The outer map is rebuilt case-insensitive too, so folder ids match
                    // regardless of letter case.
                    return new Dictionary<string, PresetFolder>(raw, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception e) { _unreadable = e.Message; }
        // A missing file, a null document or a failed read all yield an empty store; only the
        // failed read sets _unreadable.
        return new Dictionary<string, PresetFolder>(StringComparer.OrdinalIgnoreCase);
    }

    static bool SaveAll(Dictionary<string, PresetFolder> all, string store)
    {
        // Blocks the write after a failed load, so the empty store that LoadAll returned never
        // replaces the file on disk.
        if (_unreadable is not null) { LastSaveError = _unreadable; return false; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store)!);
            // Writes the full store as indented UTF-8 without a byte order mark, creating the data
            // directory first when needed.
            File.WriteAllText(store, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            LastSaveError = "";
            return true;
        }
        catch (Exception e) { LastSaveError = e.Message; return false; }
    }
}
