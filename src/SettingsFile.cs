using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

// The sidecar file the bundled config plugin writes, listing every setting the settings page
// shows: section, key, type, default, description and the constraints the plugin could read.
public static class SettingsFile
{
    /// <summary>
    /// The sidecar sits in the plugin directory under this name; see PathFor.
    /// </summary>
    public const string FileName = "midgardplus-settings.json";

    // The range a description states in its own text: `new ConfigDescription("Y", new
    // AcceptableValueRange<float>(22f,30f))`. Read here for entries whose file gives no range
    // of its own.
    private static readonly Regex ValueRange = new(@"AcceptableValueRange<\w+>\(\s*(-?[0-9.]+)[fdm]?\s*,\s*(-?[0-9.]+)[fdm]?\s*\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // The description is its own first argument; what it is there is escaped the way a C# string
    // literal escapes its characters.
    private static readonly Regex Described = new(@"^new ConfigDescription\(""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// This captures what sits between the parentheses. Code then reads each quoted string in it as
    /// one choice.
    /// </summary>
    private static readonly Regex CodeList = new(@"AcceptableValueList<string>\(([^)]*)\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Code = new(@"""([^""]+)""", RegexOptions.Compiled);

    public static string PathFor(string game) => Path.Combine(ValheimLocator.PluginDir(game), FileName);

    public sealed record Loaded(string ModVersion, List<ConfigEntry> Entries);

    // Null when the file is missing, unreadable, or not what this reads: the page says so
    // rather than offering to let the player save nothing.
    public static Loaded? Load(string path)
    {
        try
        {
            // Any failure to read, including exceptions Parse lets through, comes back as null.
            return !File.Exists(path) ? null : Parse(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static Loaded? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Anything but an object holding a "settings" array is not this file.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("settings", out var items) ||
                items.ValueKind != JsonValueKind.Array)
                return null;
            // A missing or non-text version reads as "".
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

            var entries = new List<ConfigEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items.EnumerateArray())
            {
                var section = Text(item, "section");
                var key = Text(item, "key");
                var type = Text(item, "type");
                // Entries without a section or key are skipped. A repeat of the same section and
                // key, compared case-insensitively, is skipped too, so the first one wins. The
                // "\0" keeps "a"+"bc" apart from "ab"+"c".
                if (key.Length == 0 || section.Length == 0 || !seen.Add(section + "\0" + key))
                    continue;
                // Default, current and original all start as the same normalized text, so a fresh
                // load shows nothing changed.
                var value = Normalize(Text(item, "default"), type);
                var entry = new ConfigEntry
                {
                    Section = section,
                    Key = key,
                    TypeName = type,
                    DefaultValue = value,
                    Value = value,
                    OriginalValue = value,
                    Description = Text(item, "description"),
                    VanillaValue = Loose(item, "vanilla"),
                    Synced = Flag(item, "synced"),
                    Scope = Loose(item, "scope"),
                    Group = Loose(item, "group"),
                    Simple = Flag(item, "simple"),
                };
                // A min or max written as text is ignored.
                if (item.TryGetProperty("min", out var min) && min.ValueKind == JsonValueKind.Number) entry.Min = min.GetDouble();
                if (item.TryGetProperty("max", out var max) && max.ValueKind == JsonValueKind.Number) entry.Max = max.GetDouble();
                if (item.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
                    foreach (var choice in choices.EnumerateArray())
                        if (choice.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(choice.GetString()))
                            entry.Choices.Add(choice.GetString()!);
                // This runs after the file's own range and choices are read, so those take
                // precedence over what the description states.
                entry.Description = Readable(entry.Description, entry,
                    entry.Min is not null || entry.Max is not null, entry.Choices.Count > 0);
                entries.Add(entry);
            }
            // A file with no usable entries is treated like a missing one.
            return entries.Count == 0 ? null : new Loaded(version, entries);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The description with its own constraints read back out of it. Only ever fills what the
    // file left out: a range or choices the plugin supplied outlive everything this reads, and
    // a description that is not written as a `ConfigDescription` is shown as it is.
    private static string Readable(string description, ConfigEntry e, bool hadRange, bool hadChoices)
    {
        // A description that does not open as a ConfigDescription literal is returned unchanged,
        // and nothing is read from it.
        var shape = Described.Match(description);
        if (!shape.Success) return description;
        var range = ValueRange.Match(description);
        if (!hadRange && range.Success)
        {
            // "AcceptableValueRange<float>(22f,30f)" gives Min 22 and Max 30. Both bounds are
            // always set together.
            e.Min = double.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
            e.Max = double.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        var codes = CodeList.Match(description);
        if (!hadChoices && codes.Success)
            foreach (Match code in Code.Matches(codes.Groups[1].Value)) e.Choices.Add(code.Groups[1].Value);
        // Only the literal's text is shown, with escapes such as \n turned back into the
        // characters they stand for.
        return Regex.Unescape(shape.Groups[1].Value);
    }

    // A JSON value the launcher must not fail on whatever it is: the sidecar is written by one
    // plugin build and read by another, so a value can turn up as a string, a number, a bool,
    // or something else entirely. Anything but null or an empty text is kept as text; the
    // rest is "unknown", never an error.
    private static string? Loose(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value)) return null;
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
        // Whitespace-only text counts as missing, and what is kept is trimmed.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static bool? Flag(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.True) return true;
        if (value.ValueKind == JsonValueKind.False) return false;
        // A plugin build that wrote the flag as text has it read either way rather than
        // losing it to an unrecognised spelling.
        if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString()?.Trim(), out var flag)) return flag;
        return null;
    }

    private static string Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() ?? "").Trim()
            : "";

    // The value in one stable form per type, so the same value reads the same every time the
    // page is reopened: numbers lose their type suffix and are written invariantly, and a
    // boolean is `true` or `false`.
    public static string Normalize(string raw, string type)
    {
        // raw is never null from Parse, since Text returns "" for a missing value.
        var text = raw.Trim();
        switch (type)
        {
            case "Single" or "Double" or "Decimal":
                // "1.5f" becomes "1.5" and "2.50" becomes "2.5". Text that still does not parse is
                // kept as it is after trimming.
                text = text.TrimEnd('f', 'F', 'd', 'D', 'm', 'M');
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    ? number.ToString(CultureInfo.InvariantCulture)
                    : text;
            case "Int32" or "Int64" or "Byte":
                // "007" becomes "7". Text out of range for a long is kept as it was.
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)
                    ? integer.ToString(CultureInfo.InvariantCulture)
                    : text;
            case "Boolean":
                // Anything but "true", including empty text, reads as false.
                return text.Equals("true", StringComparison.OrdinalIgnoreCase) ? "true" : "false";
            default:
                return text;
        }
    }
}
