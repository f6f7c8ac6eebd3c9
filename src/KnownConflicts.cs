using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// One known collision: two plugins that fight over the same thing when both are on.
/// A and B are matched against a mod's full name; either may use * as a wildcard
/// (*-ValheimPlus*, or a mod's own namespace). We list pairs we have seen, not a claim of a
/// measured mess rate, because the honest number is unknown.
/// </summary>
public sealed class ConflictRule
{
    [JsonPropertyName("a")] public string A { get; set; } = "";
    [JsonPropertyName("b")] public string B { get; set; } = "";
    [JsonPropertyName("why")] public string Why { get; set; } = "";
    [JsonPropertyName("fix")] public string Fix { get; set; } = "";
}

public sealed class ConflictFeed
{
    [JsonPropertyName("rules")] public List<ConflictRule> Rules { get; set; } = [];
}

/// <summary>
/// Two installed plugins that match a known collision rule. First is the plugin matched by
/// the rule's A side, Second the one matched by its B side.
/// </summary>
public sealed record ConflictHit(ConflictRule Rule, InstalledPlugin First, InstalledPlugin Second);

public static class KnownConflicts
{
    public const string FeedUrl = "https://midgardplus.example/conflicts.json";

    /// <summary>
    /// The pairs we have ourselves seen fight. Shipped inside the app, so the in-app checker works
    /// with no internet and no feed to go stale; the published file can only ADD to these, never
    /// hide one. Keep entries strict (full names or a long unique prefix) to avoid false alarms.
    /// </summary>
    public static readonly IReadOnlyList<ConflictRule> BuiltIn =
    [
        new() { A = "*-ValheimPlus*", B = "Azumatt-AzuCraftyBoxes",
                Why = "Both pull crafting stuff from nearby chests.",
                Fix = "Turn off [CraftFromChest] in valheim_plus.cfg, or drop AzuCraftyBoxes." },
        new() { A = "*-ValheimPlus*", B = "OdinPlus-OdinsQOL",
                Why = "Two big tweak suites patching the same game code.",
                Fix = "Pick one and remove the other." },
        new() { A = "Azumatt-AzuCraftyBoxes", B = "aedenthorn_mods-CraftFromContainers",
                Why = "Same feature twice. Materials can get counted or taken twice.",
                Fix = "Keep one, remove the other." },
        new() { A = "mtnewton-ItemStacks", B = "shudnal-ItemStacksItemWeights",
                Why = "Both set stack sizes, and whichever loads last wins.",
                Fix = "Keep one, remove the other." },
    ];

    /// <summary>
    /// Null until a fetch or a cache read succeeds. Until then Rules is only BuiltIn.
    /// </summary>
    static List<ConflictRule>? _fetched;

    static string CacheFile => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "MidgardPlusLauncher", "conflicts.json");

    /// <summary>
    /// The full rule set: what this version ships plus anything published since. Adding a rule
    /// to the published conflicts.json puts it in front of everyone without shipping an update;
    /// the built-in set means a feed that cannot be read never leaves us checking nothing.
    /// </summary>
    public static IReadOnlyList<ConflictRule> Rules =>
        _fetched is null ? BuiltIn : BuiltIn.Concat(_fetched).ToList();

    public static async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "MidgardPlusLauncher/" + AppRegistration.Version);

            // The timestamp makes each request URL unique, so an HTTP cache cannot hand back an
            // older copy of the feed.
            var url = Support.OnSite(FeedUrl) + "?t=" + System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var text = await http.GetStringAsync(url, ct);
            var feed = JsonSerializer.Deserialize<ConflictFeed>(text);
            // A feed that reads as JSON null keeps whatever was fetched before.
            if (feed is null) return;

            // Rules missing either side are dropped.
            _fetched = feed.Rules.Where(r => r.A.Length > 0 && r.B.Length > 0).ToList();

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
                // This runs only after the text parsed, so unreadable JSON never replaces a good
                // cached copy.
                File.WriteAllText(CacheFile, text);
            }
            catch { /* caching is a nicety */ }
        }
        catch
        {
            // No network: fall back to the last copy fetched on a previous run.
            if (_fetched is null)
            {
                // The cache is read only when nothing has been loaded yet. A failed refresh after
                // a good one keeps the list already in memory.
                try
                {
                    if (File.Exists(CacheFile))
                        _fetched = JsonSerializer.Deserialize<ConflictFeed>(File.ReadAllText(CacheFile))?.Rules;
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// True if the pattern (exact name, or one containing * at either end) matches the mod's
    /// full name, which is "author-name" from its manifest.
    /// </summary>
    public static bool Matches(string pattern, string fullName)
    {
        // An empty full name never matches, not even a bare "*".
        if (string.IsNullOrEmpty(fullName)) return false;

        bool starts = pattern.StartsWith("*");
        bool ends = pattern.EndsWith("*");
        // Trim removes every leading and trailing star. A bare "*" leaves an empty core, and
        // Contains("") then matches every mod.
        var core = pattern.Trim('*');

        // For example, "*-ValheimPlus*" matches any full name that contains "-ValheimPlus", in any
        // case.
        if (starts && ends) return fullName.Contains(core, System.StringComparison.OrdinalIgnoreCase);
        if (starts) return fullName.EndsWith(core, System.StringComparison.OrdinalIgnoreCase);
        if (ends) return fullName.StartsWith(core, System.StringComparison.OrdinalIgnoreCase);
        return string.Equals(fullName, pattern, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds collisions among the mods you actually have enabled. Returns the distinct pairs
    /// (a rule can match more than one mod, but the same pair only shows once).
    /// </summary>
    public static IReadOnlyList<ConflictHit> Find(PluginScan scan)
    {
        var hits = new List<ConflictHit>();
        // Only mods you have switched on can actually collide, so a mod you have turned off
        // in the launcher is ignored here.
        var plugins = scan.Plugins.Where(p => !p.IsCore && p.FullName is not null && ModToggle.IsEnabled(p)).ToList();

        // BuiltIn comes first in Rules. When a feed rule repeats a built-in pair, the built-in
        // wording is the one shown.
        foreach (var rule in Rules)
        {
            foreach (var a in plugins.Where(p => Matches(rule.A, p.FullName!)))
            {
                // A plugin is never paired with itself, even when both patterns match it.
                foreach (var b in plugins.Where(p => p != a && Matches(rule.B, p.FullName!)))
                {
                    // Skip the same pair shown twice when the rule can match either orientation.
                    if (hits.Any(h => (h.First == a && h.Second == b) || (h.First == b && h.Second == a)))
                        continue;
                    hits.Add(new ConflictHit(rule, a, b));
                }
            }
        }
        return hits;
    }
}
