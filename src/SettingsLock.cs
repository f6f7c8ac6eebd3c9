using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// One setting that differs between lock.json and the live value in the .cfg.
///
/// Section + Key are the identifying pair. Locked is the value lock.json has,
/// Now is the value in the .cfg.
/// </summary>
public sealed record LockedChange(string Section, string Key, string Locked, string Now);

/// <summary>The saved state of lock.json: the locked values, the mod version and when it was locked.</summary>
public sealed class SettingsLock
{
    /// <summary>Keyed section\Key, case-insensitive, because CFG section headers are.</summary>
    [JsonPropertyName("values")]
    public Dictionary<string, string> Values { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stays empty rather than null when modVersion is absent, because the initializer runs before
    /// the serializer sets anything.
    /// </summary>
    [JsonPropertyName("modVersion")]
    public string ModVersion { get; set; } = "";

    /// <summary>
    /// Keeps default(DateTime) when lockedAt is absent from the file.
    /// </summary>
    [JsonPropertyName("lockedAt")]
    public DateTime LockedAt { get; set; }
}
