using System.IO;
using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// Per-install, user-held snapshots of engine config on hosted installs (WP-10A §2). The launcher
/// never writes a lock back to the instance: the saved pin lives in THIS file, keyed by install
/// (the owning folder for a LOCAL install, host:port:folder for a RENTED one), and a drifted
/// managed file is healed with the pinned values right before anything reads them — the watchdog
/// and the manual restore share the exact same restore call.
///
/// Pure logic so it is unit-testable: the process-watching and file-watching live in the caller.
public static class SettingsLocks
{
    /// The default store: per-user and per-install where the banner ROW already lives (in the
    /// profile) — never inside the instance, which the host shares with the whole region.
    public static string DefaultStore => Path.Combine(SideStore.DataDir, "locked-settings.json");

    public static string FolderId(string folder)
    {
        // Lowercased full path with trailing separators trimmed, so "C:\Games\Valheim\" and
        // "c:\games\valheim" give the same id, "folder:c:\games\valheim". If the path cannot be
        // resolved, the raw text is lowercased instead.
        try { return "folder:" + Path.GetFullPath(folder).TrimEnd('\\', '/').ToLowerInvariant(); }
        catch { return "folder:" + folder.ToLowerInvariant(); }
    }

    /// <summary>
    /// Host is trimmed and lowercased, port is kept verbatim, and the folder is appended exactly as
    /// Normalize returns it, then lowercased.
    /// </summary>
    public static string RentedId(string host, int port, string folder) =>
        "rented:" + host.Trim().ToLowerInvariant() + ":" + port + HostedInstaller.Normalize(folder).ToLowerInvariant();

    /// Pin what the config holds RIGHT NOW: the sendable entries, exactly the ownership boundary
    /// the applier uses. Keys dedupe case-insensitively, first section wins (applier rule).
    public static SettingsLock Snapshot(IEnumerable<ConfigEntry> entries, string modVersion, DateTime at)
    {
        var l = new SettingsLock { LockedAt = at, ModVersion = modVersion };
        // TryAdd keeps the first occurrence, so a key repeated in a later section never overwrites
        // the pin. Keys and values are both stored trimmed.
        foreach (var e in entries.Where(HostedSettings.Sendable))
            l.Values.TryAdd(e.Key.Trim(), e.Value.Trim());
        return l;
    }

    /// Drifted pins only (vanilla semantics): sendable entries currently holding a different value
    /// than the lock, each pair for the on-screen "what changed" receipt. Entries added SINCE the
    /// lock are deliberately NOT reported: they were accepted live, and a dialog naming every new
    /// entry would be noise, not signal.
    public static List<LockedChange> Changes(SettingsLock locked, IEnumerable<ConfigEntry> entries)
    {
        // Re-wrapped case-insensitively so the lookup does not depend on the comparer the caller's
        // lock was built with.
        var pins = new Dictionary<string, string>(locked.Values, StringComparer.OrdinalIgnoreCase);
        var changes = new List<LockedChange>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries.Where(HostedSettings.Sendable))
        {
            // seen.Add must run first so every key is recorded. A later duplicate is then skipped
            // even when its first occurrence did not drift, which matches the first-section-wins
            // rule of Snapshot.
            if (seen.Add(e.Key.Trim()) && pins.TryGetValue(e.Key.Trim(), out var pin) && !SettingVanilla.Same(pin, e.Value))
                changes.Add(new LockedChange(e.Section, e.Key, pin, e.Value.Trim()));
        }
        return changes;
    }

    /// Engine literals that are NOT pinned — present now, absent from the lock. The healing pass
    /// leaves them untouched; exposed for tests and diagnostics.
    public static List<ConfigEntry> AddedSince(SettingsLock locked, IEnumerable<ConfigEntry> entries)
    {
        var known = new HashSet<string>(locked.Values.Keys, StringComparer.OrdinalIgnoreCase);
        return entries.Where(e => HostedSettings.Sendable(e) && !known.Contains(e.Key.Trim())).ToList();
    }

    /// Heal one config to its locked values: apply the drifted pins. Returns how many pins were
    /// restored.
    public static int Restore(SettingsLock locked, IEnumerable<ConfigEntry> entries)
    {
        var pins = new Dictionary<string, string>(locked.Values, StringComparer.OrdinalIgnoreCase);
        int restored = 0;
        foreach (var e in entries.Where(HostedSettings.Sendable))
        {
            // Unlike Changes, this does not dedupe: every duplicate of a pinned key is healed.
            if (pins.TryGetValue(e.Key.Trim(), out var pin) && !SettingVanilla.Same(pin, e.Value))
            {
                e.Value = pin;
                restored++;
            }
        }
        return restored;
    }

    /// Restore on detached copies. Each returned entry is a COPY that was changed by the restore:
    /// applied through the file-owning manager it heals the file without this in-memory copy ever
    /// echoing back into the UI as a phantom overlay edit.
    public static List<ConfigEntry> ForRestore(SettingsLock locked, IEnumerable<ConfigEntry> entries)
    {
        // OriginalValue equals Value on each copy, so Changed can only reflect what Restore does.
        // Choices is copied so a copy never shares the caller's list. LineIndex -1 marks a copy
        // detached from any file line.
        var copies = entries.Where(HostedSettings.Sendable).Select(e => new ConfigEntry
        {
            Section = e.Section, Key = e.Key, Description = e.Description, TypeName = e.TypeName,
            DefaultValue = e.DefaultValue, Min = e.Min, Max = e.Max,
            Choices = new List<string>(e.Choices), Value = e.Value, OriginalValue = e.Value, LineIndex = -1
        }).ToList();
        Restore(locked, copies);
        // Only copies the restore touched are returned, so an empty list means nothing drifted.
        return copies.Where(c => c.Changed).ToList();
    }

    // --- the stored locks: one JSON map per user (upserted by install) --------------------------

    public static SettingsLock? Load(string id, string? store = null)
        => LoadAll(store ?? DefaultStore).TryGetValue(id, out var l) ? l : null;

    public static void Save(string id, SettingsLock locked, string? store = null)
    {
        // writing: true lets a corrupt store throw here instead of reading as empty. Saving that
        // empty map would otherwise erase every other install's lock.
        var all = LoadAll(store ?? DefaultStore, writing: true);
        // Upsert: the map is case-insensitive, so an id differing only in case replaces the
        // existing entry.
        all[id] = locked;
        SaveAll(all, store ?? DefaultStore);
    }

    /// Remove one stored lock. False when there was none.
    public static bool Forget(string id, string? store = null)
    {
        var all = LoadAll(store ?? DefaultStore, writing: true);
        if (!all.Remove(id)) return false;
        SaveAll(all, store ?? DefaultStore);
        return true;
    }

    private static Dictionary<string, SettingsLock> LoadAll(string store, bool writing = false)
    {
        try
        {
            if (File.Exists(store))
            {
                var all = JsonSerializer.Deserialize<Dictionary<string, SettingsLock>>(File.ReadAllText(store));
                if (all != null)
                {
                    // JSON deserialization builds default-comparer dictionaries. Values is rebuilt
                    // case-insensitive, and a missing Values becomes empty so the lock lookups
                    // never see null.
                    foreach (var l in all.Values.Where(l => l is not null))
                        l.Values = new Dictionary<string, string>(l.Values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                    return new Dictionary<string, SettingsLock>(all, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch when (!writing) { /* corrupt store: no locks rather than a crashed surface, and never written over */ }
        return new Dictionary<string, SettingsLock>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveAll(Dictionary<string, SettingsLock> all, string store)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        // UTF-8 without a byte-order mark.
        File.WriteAllText(store, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
    }
}
