using System.Globalization;
using System.Text;

namespace MidgardPlusLauncher.Core;

public sealed class BepInExConfig
{
    public List<string> Lines = new();
    public List<ConfigEntry> Entries = new();
    public string Path = "";

    /// <summary>
    /// What the last save recorded in the settings lock file; None when it
    /// recorded nothing.
    /// </summary>
    public LockNote LastLockNote = LockNote.None;

    public IEnumerable<string> Sections => Entries.Select(e => e.Section).Distinct();
    public bool HasChanges => Entries.Any(e => e.Changed);

    public static BepInExConfig Load(string path)
    {
        var cfg = new BepInExConfig { Path = path };
        if (!File.Exists(path)) return cfg;

        cfg.Lines = File.ReadAllLines(path).ToList();
        cfg.Entries = ParseEntries(cfg.Lines);
        return cfg;
    }

    /// <summary>Parses a BepInEx config file's lines into <see cref="ConfigEntry"/>s.</summary>
    public static List<ConfigEntry> ParseEntries(List<string> lines)
    {
        var entries = new List<ConfigEntry>();
        var section = "";
        var desc = new List<string>();
        var type = "";
        var def = "";
        double? min = null, max = null;
        var choices = new List<string>();

        // choices gets a new list rather than being cleared, because the entry just added holds a
        // reference to the old one.
        void ResetPending()
        {
            desc.Clear(); type = ""; def = ""; min = null; max = null; choices = new List<string>();
        }

        for (int i = 0; i < lines.Count; i++)
        {
            var raw = lines[i];
            var trimmed = raw.Trim();
            if (trimmed.Length == 0) continue;

            // The "##" test has to come first, because every "##" line also starts with "#".
            if (trimmed.StartsWith("##"))
            {
                // The file's own header lines are skipped, and a bracketed
                // part opening a description is dropped from it.
                var text = trimmed[2..].Trim();
                if (!text.StartsWith("Settings file was created", StringComparison.OrdinalIgnoreCase) &&
                    !text.StartsWith("Plugin GUID", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first description line loses its bracketed part. For example,
                    // "[Tag] Max count" becomes "Max count". A bracket with no "] " after it is
                    // kept whole.
                    if (desc.Count == 0 && text.StartsWith("[", StringComparison.Ordinal))
                    {
                        var close = text.IndexOf("] ", StringComparison.Ordinal);
                        if (close > 0) text = text[(close + 2)..];
                    }
                    desc.Add(text);
                }
            }
            else if (trimmed.StartsWith("#"))
            {
                var t = trimmed[1..].Trim();
                if (t.StartsWith("Setting type:", StringComparison.OrdinalIgnoreCase))
                    type = t["Setting type:".Length..].Trim();
                else if (t.StartsWith("Default value:", StringComparison.OrdinalIgnoreCase))
                    def = t["Default value:".Length..].Trim();
                else if (t.StartsWith("Acceptable value range:", StringComparison.OrdinalIgnoreCase))
                    ParseRange(t["Acceptable value range:".Length..].Trim(), ref min, ref max);
                else if (t.StartsWith("Acceptable values:", StringComparison.OrdinalIgnoreCase))
                    choices = t["Acceptable values:".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
            else if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                section = trimmed[1..^1].Trim();
                // Metadata comments written above a section header are thrown away, so they never
                // attach to that section's first key.
                ResetPending();
            }
            else
            {
                int eq = raw.IndexOf('=');
                // A line with no '=', or one that starts with '=', discards the pending metadata.
                if (eq <= 0) { ResetPending(); continue; }

                var e = new ConfigEntry
                {
                    Section = section,
                    Key = raw[..eq].Trim(),
                    Value = raw[(eq + 1)..].Trim(),
                    Description = string.Join(" ", desc),
                    TypeName = type,
                    DefaultValue = def,
                    Min = min, Max = max,
                    Choices = choices,
                    LineIndex = i,
                };
                e.OriginalValue = e.Value;
                entries.Add(e);
                ResetPending();
            }
        }
        return entries;
    }

    // BepInEx writes ranges as "From 0 to 60" for ints and floats alike.
    static void ParseRange(string text, ref double? min, ref double? max)
    {
        // The split is case-sensitive on "From" and "to". For example, "From -5 to 7.5" gives "-5"
        // and "7.5". Any other shape leaves both bounds null.
        var parts = text.Split(new[] { "From", "to" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return;
        // Invariant culture makes "0.5" parse the same whatever the system locale is.
        if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) min = a;
        if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) max = b;
    }

    /// <summary>
    /// Writes changed values into the file and returns how many were
    /// updated and how many were added.
    ///
    /// Only the changed lines are touched; every other line, comment and
    /// blank, is copied as it came in. Values missing from the file are
    /// added under their own section, each with its metadata comments.
    ///
    /// <paramref name="recordInLock"/> is cleared when known-good values are being
    /// put back rather than a choice being made: such a save is not recorded
    /// in the lock file.
    /// </summary>
    public (int updated, int added) Save(bool recordInLock = true)
    {
        // The file is read again from disk rather than from Lines, so edits made to it since Load
        // survive apart from the changed keys.
        var lines = File.Exists(Path) ? File.ReadAllLines(Path).ToList() : new List<string>();

        int updated = 0;
        int added = 0;

        // The list is taken before the loop resets OriginalValue, so the lock record gets exactly
        // the entries this save wrote.
        var changed = Entries.Where(x => x.Changed).ToList();

        foreach (var e in changed)
        {
            int idx = FindLine(lines, e.Section, e.Key);
            if (idx >= 0)
            {
                lines[idx] = $"{e.Key} = {e.Value}";
                updated++;
            }
            else
            {
                Append(lines, e);
                added++;
            }
            e.OriginalValue = e.Value;
        }

        var dir = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Keep what was there beside it, so there is something to restore
        // from if the saved file will not load.
        KeepACopy();

        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllLines(Path, lines, new UTF8Encoding(false));
        Lines = lines;
        // Added entries shift the lines below them, so every LineIndex is looked up again; a key
        // not found gets -1.
        Entries = Reindex(Entries, lines);
        // When recordInLock is false, the note is reset rather than left from an earlier save.
        LastLockNote = recordInLock
            ? SettingsLockFile.Record(Path, SettingsLockFile.Written(changed))
            : LockNote.None;

        return (updated, added);
    }

    // A backup that cannot be written does not stop the save.
    void KeepACopy()
    {
        try
        {
            if (File.Exists(Path)) File.Copy(Path, Path + ".launcher-backup", true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Locates a key by section, not by offset, and never matches a key on
    /// a line holding no '='.
    /// </summary>
    static int FindLine(List<string> lines, string section, string key)
    {
        var current = "";
        for (int i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                current = trimmed[1..^1].Trim();
                continue;
            }
            // Lines starting with '#' are skipped, so a commented-out "key = value" never matches.
            if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;

            var eq = lines[i].IndexOf('=');
            // Section and key must both match exactly, including case.
            if (eq > 0 &&
                string.Equals(current, section, StringComparison.Ordinal) &&
                string.Equals(lines[i][..eq].Trim(), key, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Puts a new setting into the section it belongs to rather than at
    /// the end of the file, starting the section if it is missing, and
    /// writes it with the metadata BepInEx itself would.
    /// </summary>
    static void Append(List<string> lines, ConfigEntry e)
    {
        int sectionStart = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith("[") && t.EndsWith("]") && string.Equals(t[1..^1].Trim(), e.Section, StringComparison.Ordinal))
            { sectionStart = i; break; }
        }

        var block = MetadataLines(e);
        block.Add($"{e.Key} = {e.Value}");
        block.Add("");

        if (sectionStart < 0)
        {
            // A blank separator is added only when the file does not already end with one.
            if (lines.Count > 0 && lines[^1].Trim().Length != 0) lines.Add("");
            lines.Add($"[{e.Section}]");
            lines.Add("");
            lines.AddRange(block);
            return;
        }

        // Insert before the section's trailing blanks so sections stay
        // separated rather than wedging new rows against the next header.
        int end = lines.Count;
        for (int i = sectionStart + 1; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith("[") && t.EndsWith("]")) { end = i; break; }
        }
        while (end > sectionStart + 1 && lines[end - 1].Trim().Length == 0) end--;

        // The leading blank separates the new block from the previous setting.
        block.Insert(0, "");
        lines.InsertRange(end, block);
    }

    /// <summary>
    /// The comment lines BepInEx writes above a setting: description, type,
    /// default, and the acceptable values or range.
    /// </summary>
    public static List<string> MetadataLines(ConfigEntry e)
    {
        var block = new List<string>();
        if (!string.IsNullOrWhiteSpace(e.Description)) block.Add("## " + e.Description);
        if (!string.IsNullOrWhiteSpace(e.TypeName)) block.Add("# Setting type: " + e.TypeName);
        // The default value line is always written, even when the default is empty.
        block.Add("# Default value: " + e.DefaultValue);
        // The choices take precedence over a range, and a range is written only when both bounds
        // are known.
        if (e.Choices.Count > 0) block.Add("# Acceptable values: " + string.Join(", ", e.Choices));
        else if (e.Min.HasValue && e.Max.HasValue)
            block.Add("# Acceptable value range: From " + e.Min.Value.ToString(CultureInfo.InvariantCulture) + " to " + e.Max.Value.ToString(CultureInfo.InvariantCulture));
        return block;
    }

    /// <summary>
    /// A fresh file: the header, then the entries grouped by section, each
    /// with its metadata lines.
    /// </summary>
    public static string Render(IEnumerable<ConfigEntry> entries, string header)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## " + header);
        // On loading, ParseEntries skips this line as part of the file's header, so it never
        // becomes a description.
        sb.AppendLine("## Plugin GUID: midgardplus");
        sb.AppendLine();
        // GroupBy keeps the sections in order of first appearance, and the entries in input order
        // within each.
        foreach (var group in entries.GroupBy(e => e.Section))
        {
            sb.AppendLine($"[{group.Key}]");
            sb.AppendLine();
            foreach (var e in group)
            {
                foreach (var meta in MetadataLines(e)) sb.AppendLine(meta);
                sb.AppendLine($"{e.Key} = {e.Value}");
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    static List<ConfigEntry> Reindex(List<ConfigEntry> entries, List<string> lines)
    {
        foreach (var e in entries)
            e.LineIndex = FindLine(lines, e.Section, e.Key);
        return entries;
    }
}
