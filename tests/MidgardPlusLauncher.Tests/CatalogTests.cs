/*
 * Covers the mod catalogue. ParseV1 reduces a package listing to one entry per package at its
 * newest version. Newest merges a mirror listing into the main one. Search ranks matches and
 * leaves some packages out of an empty query. LoadAsync answers from the network or from the
 * cached copy on disk, and flags when it had to fall back.
 */
namespace MidgardPlusLauncher.Tests;

public class CatalogTests
{
    /// <summary>
    /// Builds a package with a download address in the site's pattern and no dependencies. Only the
    /// fields the tests vary are parameters.
    /// </summary>
    static ThunderstorePackage P(string ns, string name, string version, long downloads = 0, string description = "", bool deprecated = false, params string[] categories) =>
        new(ns, name, version, description, $"https://thunderstore.io/package/download/{ns}/{name}/{version}/", "", downloads,
            DateTimeOffset.UnixEpoch, deprecated, categories, []);

    [Fact]
    public void ParseV1_takes_the_newest_release_and_sums_the_downloads()
    {
        // The second package has an empty name and no versions, so the parse must drop it.
        var json = """
            [{"name":"Mod","owner":"Me","package_url":"u","date_updated":"2026-01-01T00:00:00Z","is_deprecated":false,"categories":["Tweaks"],
              "versions":[{"version_number":"1.0.0","downloads":5,"date_created":"2025-01-01T00:00:00Z","download_url":"a"},
                          {"version_number":"1.1.0","description":" New ","downloads":7,"date_created":"2025-06-01T00:00:00Z","download_url":"b","dependencies":["X-Y-1.0"]}]},
             {"name":"","owner":"Nobody","versions":[]}]
            """;
        var p = Assert.Single(ThunderstoreCatalog.ParseV1(json));
        // Downloads are summed over both versions (5 + 7 = 12). The description, address and
        // dependencies come from 1.1.0 alone, and the description is trimmed.
        Assert.Equal(("Me-Mod", "1.1.0", "New", "b", 12L), (p.FullName, p.Version, p.Description, p.DownloadUrl, p.Downloads));
        Assert.Equal(new[] { "X-Y-1.0" }, p.Dependencies);
    }

    [Fact]
    public void Newest_takes_a_newer_mirror_release_and_adds_what_only_the_mirror_has()
    {
        // Names match regardless of case, so the mirror's me-mod 1.2.0 wins over Me-Mod 1.0.0. The
        // mirror's older Me-Old is ignored, and Hex-Only is appended after the main entries.
        var merged = ThunderstoreCatalog.Newest(new[] { P("Me", "Mod", "1.0.0"), P("Me", "Old", "2.0.0") },
            new[] { P("me", "mod", "1.2.0"), P("Me", "Old", "1.0.0"), P("Hex", "Only", "0.1.0") });
        Assert.Equal(new[] { "Me-Mod 1.2.0", "Me-Old 2.0.0", "Hex-Only 0.1.0" }, merged.Select(p => p.FullName + " " + p.Version));
    }

    [Fact]
    public void Search_ranks_an_exact_name_over_a_partial_one_over_a_description_and_lists_mods_by_downloads_when_empty()
    {
        var catalog = new ThunderstoreCatalog(new[]
        {
            P("A", "Plant_Everything_Plus", "1", downloads: 900),
            P("B", "PlantEverything", "1", downloads: 10),
            P("C", "Farming", "1", downloads: 5000, description: "plant everything you like"),
            P("D", "Unrelated", "1", downloads: 99999),
            P("E", "Modpack", "1", downloads: 100000, categories: "Modpacks"),
            P("denikson", "BepInExPack_Valheim", "1", downloads: 100000),
        }, DateTimeOffset.UtcNow);

        // PlantEverything counts as the exact name match and ranks ahead of the partial
        // Plant_Everything_Plus despite fewer downloads. Farming matches only through its
        // description, so it comes last despite the most downloads.
        Assert.Equal(new[] { "B", "A", "C" }, catalog.Search("plant everything").Select(p => p.Namespace));
        // A blank query lists by downloads but leaves out the Modpacks package and
        // BepInExPack_Valheim, though those two have the highest counts.
        Assert.Equal(new[] { "D", "C", "A", "B" }, catalog.Search("  ").Select(p => p.Namespace));
        // Find takes the dashed full name in any case.
        Assert.Equal("PlantEverything", catalog.Find("b-planteverything")!.Name);
    }

    [Fact]
    public async Task LoadAsync_falls_back_to_the_offline_copy_and_answers_from_a_fresh_cache_without_the_network()
    {
        var saved = new ThunderstoreCatalog(new[] { P("Me", "Cached", "1.0.0") }, DateTimeOffset.UtcNow);
        // This writes the shared cache file that both LoadAsync calls below read.
        ThunderstoreCatalog.TryWriteCache(saved, ThunderstoreCatalog.CacheFile);
        Assert.Equal("Me-Cached", ThunderstoreCatalog.TryReadCache(ThunderstoreCatalog.CacheFile)!.Packages[0].FullName);
        var site = Environment.GetEnvironmentVariable(ModInstaller.ThunderstoreOverrideVariable);
        // With the site pointed at a closed local port the refresh fails, so the result must come
        // from the saved copy and be flagged as offline.
        Environment.SetEnvironmentVariable(ModInstaller.ThunderstoreOverrideVariable, "http://127.0.0.1:1");
        try { Assert.True((await ThunderstoreCatalog.LoadAsync(refresh: true)).IsOfflineCopy); }
        finally { Environment.SetEnvironmentVariable(ModInstaller.ThunderstoreOverrideVariable, site); }

        // Without refresh the fresh cache answers directly, so the result is not marked offline
        // even though no request is made.
        var loaded = await ThunderstoreCatalog.LoadAsync();

        Assert.Equal("Me-Cached", Assert.Single(loaded.Packages).FullName);
        Assert.False(loaded.IsOfflineCopy);
        // A missing cache file gives null rather than an exception.
        Assert.Null(ThunderstoreCatalog.TryReadCache(Path.Combine(TestData.Folder(), "none.json")));
    }
}
