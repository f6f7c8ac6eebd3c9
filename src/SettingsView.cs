using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MidgardPlusLauncher.Core;

// A small persisted view preference: the Features page remembers whether you had it set to
// mods, Midgard, or all, the same way the Settings page remembers its filter. These mean
// nothing to the game; they only decide what the launcher shows, so they live in a file of
// their own. One key per preference, written without disturbing the rest, and read
// defensively for the build where the file does not exist yet.
public static class SettingsView
{
    public const string ScopeKey = "settingsScopeFilter";
    // The Features page keeps its own: the two pages are used for different reasons, so a
    // choice made on one does not carry over to the other.
    public const string FeatureScopeKey = "featuresScopeFilter";

    public const string SimpleKey = "settingsSimpleView";
    // Whether "Your mods" is folded away: a one-line strip stands in for it and hands the space
    // back to Midgard's own pages. Saved like the others, so it stays put wherever you move.
    public const string ModsCollapsedKey = "yourModsCollapsed";

    // Where the choice is kept when no other store is given.
    public static string DefaultStore => TourState.DefaultStore;

    public static ScopeFilter LoadScope(string key, string? store = null)
    {
        // Read straight off the document rather than through POCO deserialization: an unknown
        // or missing value falls back to the default instead of failing the read.
        var document = Load(store ?? DefaultStore);
        // A number stored as text, such as "7", passes Enum.TryParse, so IsDefined is what rejects
        // it. A value that is not text at all falls to All as well.
        return document[key] is JsonValue value &&
               value.TryGetValue(out string? name) &&
               Enum.TryParse(name, ignoreCase: true, out ScopeFilter scope) &&
               Enum.IsDefined(scope)
            ? scope
            : ScopeFilter.All;
    }

    /// <summary>
    /// Stored by name, so the saved choice does not depend on the enum's numbering.
    /// </summary>
    public static void SaveScope(string key, ScopeFilter filter, string? store = null)
        => Write(store ?? DefaultStore, key, JsonValue.Create(filter.ToString()));

    public static bool LoadSimple(string? store = null)
    {
        var document = Load(store ?? DefaultStore);
        // A missing key or a non-boolean value reads as false.
        return document[SimpleKey] is JsonValue value &&
               value.TryGetValue(out bool simple) && simple;
    }

    public static void SaveSimple(bool simple, string? store = null)
        => Write(store ?? DefaultStore, SimpleKey, JsonValue.Create(simple));

    public static bool LoadModsCollapsed(string? store = null)
    {
        var document = Load(store ?? DefaultStore);
        return document[ModsCollapsedKey] is JsonValue value &&
               value.TryGetValue(out bool collapsed) && collapsed;
    }

    public static void SaveModsCollapsed(bool collapsed, string? store = null)
        => Write(store ?? DefaultStore, ModsCollapsedKey, JsonValue.Create(collapsed));

    private static void Write(string path, string key, JsonNode value)
    {
        // Read, change one key, write back, so the other keys survive. A store that is not a JSON
        // object is replaced by one holding only this key.
        var document = Load(path);
        document[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
        }
        catch
        {
            // A failed save only costs the next launch the default; it never costs anything here.
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            // An unreadable or non-object file reads as empty, so every Load* method returns its
            // default.
            if (File.Exists(path) &&
                JsonNode.Parse(File.ReadAllText(path)) is JsonObject document)
                return document;
        }
        catch
        {
        }
        return new JsonObject();
    }
}
