using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Remembers what the person has already been through, in the launcher's own state file
/// beside its settings rather than anywhere inside Valheim.
/// </summary>
public static class TourState
{
    /// <summary>The version whose tour the person has been shown, written as x.y.z.</summary>
    public const string SeenKey = "tourSeenVersion";

    public static string DefaultStore => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidgardPlusLauncher", "launcher-state.json");

    /// <summary>
    /// The marker as written, or null when there isn't one. Null is what gets a new install
    /// the walkthrough properly; TourSteps.Plan reads it as "never been through one".
    /// </summary>
    public static string? SeenVersion(string? store = null)
    {
        // Anything but a non-blank string under the key reads as null, including a number, a
        // missing file or one that doesn't parse.
        return Load(store ?? DefaultStore)[SeenKey] is JsonValue v
            && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)
            ? s : null;
    }

    /// <summary>Remembers that this version's tour has been shown. Best effort: a locked state file is no reason to fail.</summary>
    public static void MarkSeen(string version, string? store = null)
    {
        string path = store ?? DefaultStore;
        // The whole file is loaded and written back, so other keys in the shared state file
        // survive.
        var root = Load(path);
        root[SeenKey] = version;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }
        catch { }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch { }
        // A missing, unreadable or non-object file starts from an empty object, so a write after
        // this holds only the marker.
        return [];
    }
}
