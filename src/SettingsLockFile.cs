using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// The mod's settings lock file, `BepInEx/config/midgardplus-locked.json`. It records the
/// settings' values, and the mod puts those values back into the `.cfg`. When the launcher saves
/// settings, it writes the new values into this file too, so that older recorded values are not
/// put back. Without a lock file nothing is written.
/// </summary>
public static class SettingsLockFile
{
    /// <summary>The name of the mod's lock file.</summary>
    public const string FileName = "midgardplus-locked.json";

    /// <summary>The settings file the lock file belongs beside.</summary>
    public const string ConfigName = "midgardplus.cfg";

    /// <summary>The suffix of the temporary file that the lock file is written to before it
    /// replaces the old one.</summary>
    public const string TempSuffix = ".midgardplus-tmp";

    /// <summary>The lock file beside a settings file.</summary>
    public static string PathFor(string cfgPath) =>
        Path.Combine(Path.GetDirectoryName(cfgPath) ?? "", FileName);

    /// <summary>True when the path names the mod's settings file.</summary>
    public static bool IsOurConfig(string cfgPath) =>
        !string.IsNullOrWhiteSpace(cfgPath)
        && string.Equals(Path.GetFileName(cfgPath), ConfigName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The name in a lock file: the section and the setting, split at the slash.</summary>
    public static string Name(string section, string key) => section + "/" + key;

    /// <summary>What has been written into a settings file, by setting name.</summary>
    public static Dictionary<string, string> Written(IEnumerable<ConfigEntry> entries)
    {
        // Ordinal, so a lock file name that differs only in case does not match.
        var written = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries without a section or key are skipped, so no name like "/Key" is produced.
            // Section "General" and key "Speed" give "General/Speed". The value is trimmed because
            // Same compares exactly.
            if (entry.Section.Length > 0 && entry.Key.Length > 0)
                written[Name(entry.Section, entry.Key)] = entry.Value.Trim();
        }
        return written;
    }

    /// <summary>The lock file's JSON, with each setting it names set to the value that was
    /// written. Every other field is kept as it was. The result is null when the text is not a
    /// lock file.</summary>
    public static string? Rewrite(string json, IReadOnlyDictionary<string, string> written,
        out int updated, out string version)
    {
        updated = 0;
        version = "";
        // Empty text, like text that does not parse or has no settings object, gives null, which
        // Record reports as unreadable.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("settings", out var settings)
                || settings.ValueKind != JsonValueKind.Object) return null;
            // The version is optional; when it is missing or not a string, the reported version
            // stays empty.
            if (root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
                version = v.GetString() ?? "";

            // Every field other than the settings is written back as it was. Only the
            // settings whose value differs are replaced, and each one is counted.
            int n = 0;
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                w.WriteStartObject();
                foreach (var top in root.EnumerateObject())
                {
                    // Top-level fields other than settings are copied unchanged and in their
                    // order. The settings object is rebuilt in the same place, so the file keeps
                    // its layout.
                    if (!string.Equals(top.Name, "settings", StringComparison.Ordinal)) { top.WriteTo(w); continue; }
                    w.WriteStartObject("settings");
                    foreach (var setting in settings.EnumerateObject())
                    {
                        // Only names already in the lock file are touched; a written value with no
                        // lock entry is never added. A non-string value counts as different, so a
                        // stored 5 with written "5" is replaced by the string "5" and counted.
                        if (written.TryGetValue(setting.Name, out var value) && !Same(setting.Value, value))
                        {
                            w.WriteString(setting.Name, value);
                            n++;
                        }
                        else setting.WriteTo(w);
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            // Set only after the writer has finished, so a JsonException leaves the count at zero.
            updated = n;
            return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Records the written values in the lock file beside a settings file and tells how
    /// that went.</summary>
    public static LockNote Record(string cfgPath, IReadOnlyDictionary<string, string> written)
    {
        // Nothing to record, another settings file, or no lock file: the lock is left alone and no
        // clause is added.
        if (written is null || written.Count == 0 || !IsOurConfig(cfgPath)) return LockNote.None;
        var file = PathFor(cfgPath);
        if (!File.Exists(file)) return LockNote.None;
        string json;
        try { json = File.ReadAllText(file); }
        catch (IOException) { return new LockNote(LockOutcome.Unreadable, 0, ""); }
        catch (UnauthorizedAccessException) { return new LockNote(LockOutcome.Unreadable, 0, ""); }
        var rewritten = Rewrite(json, written, out int updated, out string version);
        if (rewritten is null) return new LockNote(LockOutcome.Unreadable, 0, "");
        // When every value already matches, the file is not touched, but the version is still
        // reported.
        if (updated == 0) return new LockNote(LockOutcome.NothingToDo, 0, version);
        // The text as read is passed along so that WriteVerified can put it back if the final file
        // does not match.
        try { WriteVerified(file, json, rewritten); }
        catch (Exception) { return new LockNote(LockOutcome.CouldNotWrite, 0, version); }
        return new LockNote(LockOutcome.Updated, updated, version);
    }

    /// <summary>Writes the text to a temporary file and checks that it reads back. It then moves
    /// the temporary file over the path and checks again. If that last read differs, the earlier
    /// text is put back and an exception is thrown. The temporary file never stays behind.</summary>
    public static void WriteVerified(string path, string before, string text)
    {
        // Written without a byte order mark.
        var encoding = new UTF8Encoding(false);
        var additional = path + TempSuffix;
        try
        {
            File.WriteAllText(additional, text, encoding);
            // The read-back is checked before the move, so a bad write never replaces the lock
            // file.
            if (File.ReadAllText(additional) != text)
                throw new IOException(Lang.S("{0} did not read back the way it was written.", additional));
            // Replaces the existing file. The finally block then deletes the temporary file
            // whether the write, the check or the move failed.
            File.Move(additional, path, true);
        }
        finally { if (File.Exists(additional)) File.Delete(additional); }
        // Checked again after the move. If it differs, the earlier text is written back without a
        // further check, and the caller gets an exception.
        if (File.ReadAllText(path) == text) return;
        File.WriteAllText(path, before, encoding);
        throw new IOException(Lang.S("{0} did not read back the way it was written.", path));
    }

    /// <summary>What happened to the lock file, as a clause to add to the end of a save
    /// message.</summary>
    public static string Line(LockNote note) => note.Outcome switch
    {
        LockOutcome.Updated => Lang.S(" and recorded {0} in the settings lock", Lang.Count(note.Updated, "{0} setting", "{0} settings")),
        LockOutcome.Unreadable => Lang.S(" but {0} could not be read, so the mod may put its own values back; delete it, or switch Lock settings between updates off and on again", FileName),
        LockOutcome.CouldNotWrite => Lang.S(" but {0} could not be written, so the mod may put its own values back", FileName),
        _ => "",
    };

    /// <summary>The same as <see cref="Line"/>, said as a sentence of its own about a
    /// server.</summary>
    public static string Sentence(LockNote note) => note.Outcome switch
    {
        LockOutcome.Updated => " " + Lang.S("The settings lock on that server was told about {0} too.", Lang.Count(note.Updated, "{0} setting", "{0} settings")),
        LockOutcome.Unreadable => " " + Lang.S("{0} on that server could not be read, so the mod may put its own values back.", FileName),
        LockOutcome.CouldNotWrite => " " + Lang.S("{0} on that server could not be written, so the mod may put its own values back.", FileName),
        _ => "",
    };

    /// <summary>
    /// Only a string with exactly the same characters counts as the same; numbers, booleans and
    /// null always count as different.
    /// </summary>
    private static bool Same(JsonElement have, string value) =>
        have.ValueKind == JsonValueKind.String
        && string.Equals(have.GetString(), value, StringComparison.Ordinal);
}
