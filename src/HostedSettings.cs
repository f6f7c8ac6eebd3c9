/*
 * Pushes the local MidgardPlus settings into a hosted server's BepInEx config and reads that
 * server's state back. Merge is the core: it loads the server's config text through a temporary
 * file, overlays the sendable local entries, and counts what changed. Push and Status call Merge
 * on text fetched through IRemoteFiles. Push then backs up and uploads the result, and afterwards
 * updates the lock file. The Async wrappers open a connection on a worker thread and dispose it
 * when the call ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Differ is the changed-plus-added count from a Merge against the server config, and stays 0 when
/// the server has no config.
/// </summary>
public sealed record HostedStatus(
    HostedProbe Probe,
    bool HasConfig,
    int Differ,
    DateTime CheckedAt)
{
    public IReadOnlyList<ConfigEntry>? Config { get; init; }
}

/// <summary>
/// List comes from the plugin's settings JSON and Config from the parsed .cfg; either is null when
/// its file is missing.
/// </summary>
public sealed record HostedServerSettings(
    string Folder,
    string? ModVersion,
    List<ConfigEntry>? List,
    List<ConfigEntry>? Config);

public static class HostedSettings
{
    public const string ConfigRelative = "BepInEx/config/midgardplus.cfg";
    public const string LockRelative = "BepInEx/config/midgardplus-locked.json";

    /// <summary>
    /// Entries with an empty key or section cannot be matched by section and key, and
    /// KeyboardShortcut values are never sent.
    /// </summary>
    public static bool Sendable(ConfigEntry entry) =>
        entry.Key.Length > 0 && entry.Section.Length > 0
        && !entry.TypeName.Equals("KeyboardShortcut", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the server text with local values applied; a null serverText starts from an empty
    /// file, so every sendable non-vanilla entry counts as added.
    /// </summary>
    public static string Merge(string? serverText, IEnumerable<ConfigEntry> mine,
        out int changed, out int added, out int unchanged)
    {
        changed = 0;
        added = 0;
        unchanged = 0;

        // BepInExConfig only loads from disk, so the text goes through a uniquely named temporary
        // folder that the finally block removes.
        string folder = Path.Combine(Path.GetTempPath(), "midgardplus-push-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        try
        {
            string path = Path.Combine(folder, "midgardplus.cfg");
            File.WriteAllText(path, serverText ?? "", new UTF8Encoding(false));
            BepInExConfig file = BepInExConfig.Load(path);

            foreach (ConfigEntry entry in mine.Where(Sendable))
            {
                ConfigEntry? server = file.Entries.FirstOrDefault(e =>
                    string.Equals(e.Section, entry.Section, StringComparison.Ordinal)
                    && string.Equals(e.Key, entry.Key, StringComparison.Ordinal));
                if (server is not null)
                {
                    // Values are compared trimmed, so whitespace-only differences count as
                    // unchanged rather than changed.
                    if (string.Equals(server.Value.Trim(), entry.Value.Trim(), StringComparison.Ordinal))
                        unchanged++;
                    else
                    {
                        server.Value = entry.Value.Trim();
                        changed++;
                    }
                    continue;
                }

                // A vanilla entry the server lacks is left out and counted as unchanged.
                if (entry.IsVanilla)
                {
                    unchanged++;
                    continue;
                }

                // A new entry has LineIndex -1 because it has no line in the loaded file, and its
                // OriginalValue can never equal a real value.
                file.Entries.Add(new ConfigEntry
                {
                    Section = entry.Section,
                    Key = entry.Key,
                    Description = entry.Description,
                    TypeName = entry.TypeName,
                    DefaultValue = entry.DefaultValue,
                    Min = entry.Min,
                    Max = entry.Max,
                    Choices = new List<string>(entry.Choices),
                    Value = entry.Value.Trim(),
                    OriginalValue = "\0",
                    LineIndex = -1
                });
                added++;
            }

            // recordInLock is false because the lock file is handled remotely by RecordInLock
            // after the upload.
            file.Save(recordInLock: false);
            return File.ReadAllText(path);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot hide the merged result or the original
            // exception.
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }

    public static SettingsPushResult Push(IRemoteFiles remote, string folder, IEnumerable<ConfigEntry> mine)
    {
        string modFolder = HostedInstaller.Probe(remote, folder).Folder;
        string configPath = HostedInstaller.Join(modFolder, ConfigRelative);
        string? serverText = remote.ReadText(configPath);
        List<ConfigEntry> sent = mine.Where(Sendable).ToList();
        string merged = Merge(serverText, sent, out int changed, out int added, out int unchanged);

        // The parent folder comes first in the list, so it exists before the config folder is
        // created inside it.
        foreach (string directory in new[] { "BepInEx", "BepInEx/config" })
        {
            string path = HostedInstaller.Join(modFolder, directory);
            if (!remote.DirectoryExists(path))
                remote.CreateDirectory(path);
        }

        UTF8Encoding utf8 = new(false);
        // The previous config is kept beside the new one as .launcher-backup, and only when the
        // server had one.
        if (serverText is not null)
        {
            using MemoryStream stream = new(utf8.GetBytes(serverText));
            remote.Upload(stream, configPath + ".launcher-backup");
        }
        using (MemoryStream stream = new(utf8.GetBytes(merged)))
        {
            remote.Upload(stream, configPath);
        }

        // This runs only after the config upload succeeds. Its failures come back in the note and
        // do not fail the push.
        LockNote note = RecordInLock(remote, modFolder, sent);
        return new SettingsPushResult(changed, added, unchanged, modFolder, serverText is not null) { Lock = note };
    }

    /// <summary>
    /// Outcomes: a read error or unparsable text gives Unreadable, a missing lock gives None, zero
    /// rewritten entries gives NothingToDo, and an upload error gives CouldNotWrite.
    /// </summary>
    public static LockNote RecordInLock(IRemoteFiles remote, string folder, IEnumerable<ConfigEntry> sent)
    {
        string lockPath = HostedInstaller.Join(folder, LockRelative);
        string? text;
        try { text = remote.ReadText(lockPath); }
        catch (Exception) { return new LockNote(LockOutcome.Unreadable, 0, ""); }
        if (text is null) return LockNote.None;
        string updated = SettingsLockFile.Rewrite(text, SettingsLockFile.Written(sent),
            out int updatedCount, out string plugin);
        if (updated is null) return new LockNote(LockOutcome.Unreadable, 0, "");
        if (updatedCount == 0) return new LockNote(LockOutcome.NothingToDo, 0, plugin);
        try
        {
            using MemoryStream stream = new(new UTF8Encoding(false).GetBytes(updated));
            remote.Upload(stream, lockPath);
        }
        catch (Exception) { return new LockNote(LockOutcome.CouldNotWrite, 0, plugin); }
        return new LockNote(LockOutcome.Updated, updatedCount, plugin);
    }

    /// <summary>
    /// With null values every sendable entry takes its default. Otherwise the lookup is by key
    /// alone, and entries whose key is absent are dropped. Value and OriginalValue are set equal.
    /// </summary>
    public static List<ConfigEntry> ForValues(IEnumerable<ConfigEntry> page,
        IReadOnlyDictionary<string, string>? values)
    {
        List<ConfigEntry> result = new();
        foreach (ConfigEntry entry in page.Where(Sendable))
        {
            string value;
            if (values is null)
                value = entry.DefaultValue;
            else if (!values.TryGetValue(entry.Key, out value!))
                continue;

            result.Add(new ConfigEntry
            {
                Section = entry.Section,
                Key = entry.Key,
                Description = entry.Description,
                TypeName = entry.TypeName,
                DefaultValue = entry.DefaultValue,
                Min = entry.Min,
                Max = entry.Max,
                Choices = new List<string>(entry.Choices),
                Value = value,
                OriginalValue = value,
                LineIndex = -1
            });
        }
        return result;
    }

    /// <summary>
    /// Merge runs here only to count differences, and its merged text is discarded.
    /// </summary>
    public static HostedStatus Status(IRemoteFiles remote, string folder, IEnumerable<ConfigEntry> mine)
    {
        HostedProbe probe = HostedInstaller.Probe(remote, folder);
        string? server = remote.ReadText(HostedInstaller.Join(probe.Folder, ConfigRelative));
        int differ = 0;
        if (server is not null)
        {
            Merge(server, mine, out int changed, out int added, out _);
            differ = changed + added;
        }
        return new HostedStatus(probe, server is not null, differ, DateTime.Now)
        {
            Config = ParseConfig(server)
        };
    }

    /// <summary>
    /// Carriage returns are removed before splitting, so CRLF and LF files give the same lines.
    /// </summary>
    public static List<ConfigEntry>? ParseConfig(string? text) =>
        text is null ? null : BepInExConfig.ParseEntries(text.Replace("\r", "").Split('\n').ToList());

    /// <summary>
    /// The version reported by the probe wins, and the settings file's ModVersion is used only as a
    /// fallback.
    /// </summary>
    public static HostedServerSettings ReadServer(IRemoteFiles remote, string folder)
    {
        HostedProbe probe = HostedInstaller.Probe(remote, folder);
        string? settings = remote.ReadText(HostedInstaller.Join(
            probe.Folder, "BepInEx/plugins/MidgardPlus/midgardplus-settings.json"));
        SettingsFile.Loaded? loaded = settings is null ? null : SettingsFile.Parse(settings);
        string? configText = remote.ReadText(HostedInstaller.Join(probe.Folder, ConfigRelative));
        return new HostedServerSettings(
            probe.Folder,
            probe.InstalledVersion ?? loaded?.ModVersion,
            loaded?.Entries,
            ParseConfig(configText));
    }

    public static async Task<HostedServerSettings> ReadServerAsync(
        HostedTarget target, CancellationToken ct = default) =>
        await Task.Run(() =>
        {
            using IRemoteFiles remote = HostedInstaller.Connect(target);
            return ReadServer(remote, target.Folder);
        }, ct);

    public static async Task<HostedStatus> StatusAsync(HostedTarget target, IReadOnlyList<ConfigEntry> mine,
        CancellationToken ct = default)
    {
        // The list is copied before the background task starts, so the caller changing it
        // afterwards cannot affect the work. The token only stops the task if it is cancelled
        // before the task starts.
        List<ConfigEntry> copy = mine.ToList();
        return await Task.Run(() =>
        {
            using IRemoteFiles remote = HostedInstaller.Connect(target);
            return Status(remote, target.Folder, copy);
        }, ct);
    }

    public static async Task<SettingsPushResult> PushAsync(HostedTarget target, IReadOnlyList<ConfigEntry> mine,
        CancellationToken ct = default)
    {
        List<ConfigEntry> copy = mine.ToList();
        return await Task.Run(() =>
        {
            using IRemoteFiles remote = HostedInstaller.Connect(target);
            return Push(remote, target.Folder, copy);
        }, ct);
    }
}
