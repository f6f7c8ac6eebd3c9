/*
 * Describes one package entry and adds computed properties, marked JsonIgnore so serialization
 * skips them, for a qualified name, readable name and category flags.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// One package entry from the Thunderstore package index.
/// </summary>
public sealed record ThunderstorePackage(
    string Namespace,
    string Name,
    string Version,
    string Description,
    string DownloadUrl,
    string PackageUrl,
    long Downloads,
    DateTimeOffset Updated,
    bool IsDeprecated,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Dependencies)
{
    /// <summary>
    /// Joins namespace and name with a hyphen, so "Foo" and "Bar" give "Foo-Bar".
    /// </summary>
    [JsonIgnore] public string FullName
        => $"{Namespace}-{Name}";

    /// <summary>
    /// "Better_Chat" displays as "Better Chat".
    /// </summary>
    [JsonIgnore] public string DisplayName
        => Name.Replace('_', ' ');

    /// <summary>
    /// Case-insensitive, so "modpacks" also matches.
    /// </summary>
    [JsonIgnore] public bool IsModpack
        => Categories.Any(c => c.Equals("Modpacks", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checked separately from IsModpack, so a package can be both.
    /// </summary>
    [JsonIgnore] public bool IsLibrary
        => Categories.Any(c => c.Equals("Libraries", StringComparison.OrdinalIgnoreCase));
}
