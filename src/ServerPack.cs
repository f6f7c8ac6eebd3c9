using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>One mod a server asks for, by its full name and exact version.</summary>
public sealed class PackMod
{
    /// <summary>
    /// The JSON names are pinned here, so renaming a property leaves the file format unchanged.
    /// </summary>
    [JsonPropertyName("fullName")] public string FullName { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
}

/// <summary>
/// A server pack: the mod set one server's players are all meant to run, with exact versions,
/// an address and a <see cref="Settings"/> block, which may be empty.
/// </summary>
public sealed class ServerPack
{
    /// <summary>
    /// Stays 1 for a document with no "format", since missing properties keep their initial values.
    /// </summary>
    [JsonPropertyName("format")] public int Format { get; set; } = 1;
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("address")] public string Address { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("midgardPlusVersion")] public string MidgardPlusVersion { get; set; } = "";
    /// <summary>
    /// Null when the document has no export time.
    /// </summary>
    [JsonPropertyName("exported")] public DateTimeOffset? Exported { get; set; }
    /// <summary>
    /// A missing "mods" leaves an empty list rather than null.
    /// </summary>
    [JsonPropertyName("mods")] public List<PackMod> Mods { get; set; } = [];

    /// <summary>The setting values the pack carries, keyed by name; empty when it carries none.</summary>
    [JsonPropertyName("settings")] public Dictionary<string, string> Settings { get; set; } = [];
}

/// <summary>One remembered server.</summary>
public sealed class SavedServer
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("address")] public string Address { get; set; } = "";
    [JsonPropertyName("packUrl")] public string PackUrl { get; set; } = "";
}
