using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

public sealed class Supporter
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    [JsonPropertyName("note")] public string Note { get; set; } = "";

    [JsonPropertyName("since")] public string Since { get; set; } = "";
}

public sealed class SupportGoal
{
    /// <summary>
    /// Current and Target are plain numbers from the feed, with no unit implied here.
    /// </summary>
    [JsonPropertyName("current")] public double Current { get; set; }
    [JsonPropertyName("target")] public double Target { get; set; }

    [JsonPropertyName("text")] public string Text { get; set; } = "";
}

/// <summary>The public counters on the support page.</summary>
public sealed class SiteStats
{
    [JsonPropertyName("modDownloads")] public long ModDownloads { get; set; }

    [JsonPropertyName("launcherDownloads")] public long LauncherDownloads { get; set; }

    [JsonPropertyName("likes")] public long Likes { get; set; }

    [JsonPropertyName("latest")] public string Latest { get; set; } = "";
}

public sealed class SupportersFeed
{
    [JsonPropertyName("goal")] public SupportGoal? Goal { get; set; }
    [JsonPropertyName("supporters")] public List<Supporter> Supporters { get; set; } = [];
    [JsonPropertyName("updated")] public string Updated { get; set; } = "";
}

public static class Support
{
    public const string KofiUrl = "https://ko-fi.com/soldeto";
    public const string DiscordUrl = "https://discord.gg/example";
    public const string SiteUrl = "https://midgardplus.example";
    public const string SupportersUrl = SiteUrl + "/supporters.json";

    /// <summary>An environment variable that points the site's reads at another server, for testing,
    /// the way <see cref="SelfUpdate.FeedOverrideVariable"/> points the launcher feed elsewhere.</summary>
    public const string SiteOverrideVariable = "MIDGARDPLUS_SITE";

    /// <summary>An address on the site, on the override's server when there is one.</summary>
    public static string OnSite(string url)
    {
        string? overridden = Environment.GetEnvironmentVariable(SiteOverrideVariable);
        return string.IsNullOrEmpty(overridden) ? url : overridden.TrimEnd('/') + url[SiteUrl.Length..];
    }

    public const string ThunderstoreUrl = "https://thunderstore.io/c/valheim/p/SoldeTo/MidgardPlus/";

    /// <summary>The live download and like counts.</summary>
    public const string StatsUrl = SiteUrl + "/stats.php";

    public const string LikeLine = "Like what you see? Drop a like on Thunderstore, stop by Discord and say hi.";

    public const string Pitch = "No team and no agency. One person builds MidgardPlus and this launcher, pays for the server they update from, and answers when it breaks. If it saved you an evening, buy me a mead.";

    static string DataDir => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MidgardPlusLauncher");
    static string CacheFile => System.IO.Path.Combine(DataDir, "supporters.json");

    // One marker file per mod version, so the thank-you line shows once per version and not on every start.
    static string ThanksFile(string modVersion) => System.IO.Path.Combine(DataDir, "thanked-" + modVersion);

    public static bool ShouldThank(string modVersion)
    {
        // Placeholder versions are never thanked, so no marker file is written for them.
        if (string.IsNullOrWhiteSpace(modVersion) || modVersion is "latest" or "unknown") return false;
        return !File.Exists(ThanksFile(modVersion));
    }

    public static void MarkThanked(string modVersion)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(ThanksFile(modVersion), "The launcher showed its one thank-you line for MidgardPlus " + modVersion + ". Delete this file to see it again.");
        }
        catch { /* The line showing again on the next install costs nothing. */ }
    }

    public static string ThanksLine(string modVersion) =>
        "MidgardPlus " + modVersion + " is in. If it saves you an evening, buy me a mead: https://ko-fi.com/soldeto";

    /// <summary>The live feed from the site, the last cached copy when it cannot be fetched.</summary>
    public static async Task<SupportersFeed?> FetchSupportersAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MidgardPlusLauncher/" + AppRegistration.Version);
            // The timestamp makes each request a new address, so a cache along the way cannot
            // serve an old list.
            string url = OnSite(SupportersUrl) + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string json = await http.GetStringAsync(url, ct);
            var feed = JsonSerializer.Deserialize<SupportersFeed>(json);
            if (feed != null)
            {
                // The raw text is cached only after it parsed into a feed. A failed cache write
                // does not lose the fetched feed.
                try { Directory.CreateDirectory(DataDir); File.WriteAllText(CacheFile, json); }
                catch { }
            }
            return feed;
        }
        catch { return ReadCache(); /* No network is still fine, the last copy we have is enough. */ }
    }

    /// <summary>The download and like counters, null when the site is not reachable.</summary>
    public static async Task<SiteStats?> FetchStatsAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MidgardPlusLauncher/" + AppRegistration.Version);
            string json = await http.GetStringAsync(OnSite(StatsUrl) + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ct);
            // Stats are not cached, so without the site there are none.
            return JsonSerializer.Deserialize<SiteStats>(json);
        }
        catch { return null; }
    }

    public static SupportersFeed? ReadCache()
    {
        // A damaged cache reads as no cache.
        try { return File.Exists(CacheFile) ? JsonSerializer.Deserialize<SupportersFeed>(File.ReadAllText(CacheFile)) : null; }
        catch { return null; }
    }
}
