using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// <summary>The Thunderstore community catalogue for Valheim (<c>/c/valheim</c>).</summary>
/// <remarks>
/// The catalogue is read from Thunderstore's package-listing index when that lists at least a
/// thousand packages, otherwise from the full <c>v1</c> package list, and is then merged with the
/// hexium.gg mirror, keeping whichever source has the newer version of each mod. Every JSON page
/// is read one package object at a time. The result is cached on disk and reused while fresh.
///
/// <see cref="Search"/> ranks exact name matches first, then names containing the terms, then
/// matches elsewhere, always by downloads, and deprecated entries sink to the bottom rather than
/// vanishing.
/// </remarks>
public sealed class ThunderstoreCatalog
{
    /// <summary>The <c>v1</c> package list for the Valheim community.</summary>
    public const string ListUrl = "https://thunderstore.io/c/valheim/api/v1/package/";

    /// <summary>The index: a list of shard URLs for the community.</summary>
    public const string IndexUrl = "https://thunderstore.io/c/valheim/api/v1/package-listing-index/";

    /// <summary>An offline copy no older than this is used without asking the server at all.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(30);

    /// <summary>The hexium.gg mirror of the Thunderstore v1 package list.</summary>
    public const string HexiumListUrl = "https://valheim.hexium.gg/api/v1/package/";

    /// <summary>The hexium.gg mirror of the Thunderstore experimental package endpoint.</summary>
    private const string HexiumPackageUrl = "https://valheim.hexium.gg/api/experimental/package/";

    /// <summary>The newest released version of a mod, asked of Thunderstore and the mirror.</summary>
    public static async Task<ThunderstorePackage?> LatestAsync(
        ThunderstorePackage known,
        CancellationToken ct = default)
    {
        var best = known;
        var http = NewClient();
        try
        {
            // A single package lookup gets twenty seconds instead of NewClient's three minutes.
            http.Timeout = TimeSpan.FromSeconds(20);

            // The experimental API on Thunderstore first, then the mirror's copy, which wins only
            // when it names a newer version. The stamp keeps edge caches from answering.
            var tail = Uri.EscapeDataString(known.Namespace) + "/" +
                       Uri.EscapeDataString(known.Name)      + "/?fresh=" +
                       DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            try
            {
                var json = await http.GetStringAsync(ModInstaller.Resolve("https://thunderstore.io/api/experimental/package/" + tail), ct);
                // A reply without a version or download URL leaves best at known, and network and
                // JSON errors are swallowed the same way.
                best = ParseExperimental(json, known) ?? known;
            }
            catch { /* fall through to the Hexium check below */ }

            try
            {
                var hex = await http.GetStringAsync(HexiumPackageUrl + tail, ct);
                var hexVersion = ParseExperimental(hex, known);
                // Versions compare numerically, so "1.10.0" beats "1.9.2". A mirror version that
                // fails to parse never replaces the Thunderstore one.
                if (hexVersion is not null && Newer(hexVersion.Version, best.Version))
                    best = hexVersion;
            }
            catch { /* The mirror does not carry every package. */ }

            // Never null: best starts as known and is only replaced by a parsed package, so with
            // both sources down the caller gets known back.
            return best;
        }
        finally
        {
            http.Dispose();
        }
    }

    /// <summary>
    /// One package from the experimental endpoint, <c>null</c> without both a version and a
    /// download URL.
    /// </summary>
    public static ThunderstorePackage? ParseExperimental(string json, ThunderstorePackage known)
    {
        var package = JsonSerializer.Deserialize<ExperimentalPackage>(json);
        var latest = package?.Latest;

        if (package is null || latest is null ||
            string.IsNullOrWhiteSpace(latest.VersionNumber) ||
            string.IsNullOrWhiteSpace(latest.DownloadUrl))
            return null;

        // Fields the reply leaves empty keep the known values. Downloads take the larger of the
        // two counts, so the number never drops. IsDeprecated always comes from the reply and is
        // false when the field is absent.
        return known with
        {
            Version     = latest.VersionNumber,
            DownloadUrl = latest.DownloadUrl,
            Description = string.IsNullOrWhiteSpace(latest.Description)
                            ? known.Description : latest.Description.Trim(),
            Dependencies = latest.Dependencies ?? known.Dependencies,
            Updated      = package.DateUpdated ?? known.Updated,
            IsDeprecated = package.IsDeprecated,
            Downloads    = Math.Max(known.Downloads, package.TotalDownloads),
        };
    }

    /// <summary>The experimental API's view of one package: its download count and its newest version.</summary>
    private sealed class ExperimentalPackage
    {
        [JsonPropertyName("date_updated")]  public DateTimeOffset? DateUpdated  { get; set; }
        [JsonPropertyName("is_deprecated")] public bool            IsDeprecated { get; set; }
        [JsonPropertyName("total_downloads")] public long          TotalDownloads { get; set; }
        [JsonPropertyName("latest")]        public ExperimentalVersion? Latest  { get; set; }
    }

    private sealed class ExperimentalVersion
    {
        [JsonPropertyName("version_number")] public string?   VersionNumber { get; set; }
        [JsonPropertyName("description")]    public string?   Description  { get; set; }
        [JsonPropertyName("download_url")]   public string?   DownloadUrl   { get; set; }
        [JsonPropertyName("dependencies")]   public List<string>? Dependencies { get; set; }
    }

    /// <summary>True when <paramref name="candidate"/> is a later version than <paramref name="current"/>.</summary>
    public static bool Newer(string candidate, string current) =>
        Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;

    /// <summary>An HTTP client in the launcher's own name, decompressing every content encoding.</summary>
    private static HttpClient NewClient()
    {
        var http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All });
        http.Timeout = TimeSpan.FromMinutes(3);
        var version = typeof(ThunderstoreCatalog).Assembly.GetName().Version?.ToString(3) ?? "1";
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MidgardPlusLauncher/" + version);
        return http;
    }

    public static string CacheFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MidgardPlusLauncher", "thunderstore-valheim.json");

    private readonly Dictionary<string, ThunderstorePackage> _byFullName;

    public ThunderstoreCatalog(IReadOnlyList<ThunderstorePackage> packages, DateTimeOffset fetchedAt, bool isOfflineCopy = false)
    {
        Packages      = packages;
        FetchedAt     = fetchedAt;
        IsOfflineCopy = isOfflineCopy;
        _byFullName = new Dictionary<string, ThunderstorePackage>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first package when FullNames differ only in case; Packages still holds
        // every entry.
        foreach (var p in packages) _byFullName.TryAdd(p.FullName, p);
    }

    public IReadOnlyList<ThunderstorePackage> Packages { get; }
    public DateTimeOffset FetchedAt { get; }
    public bool IsOfflineCopy { get; }

    public ThunderstorePackage? Find(string fullName) =>
        _byFullName.TryGetValue(fullName, out var p) ? p : null;

    /// <summary>Best <paramref name="max"/> packages for a search string — or the most downloaded if there is none.</summary>
    public IReadOnlyList<ThunderstorePackage> Search(string query, int max = 25)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // With no words, deprecated packages, modpacks, libraries and names caught by NotAMod are
        // left out entirely, unlike in a real search.
        if (words.Length == 0)
            return Packages
                .Where(p => !p.IsDeprecated && !p.IsModpack && !p.IsLibrary && !NotAMod.IsMatch(p.Name))
                .OrderByDescending(p => p.Downloads)
                .Take(max)
                .ToList();

        // "back move" must rank "BackMove" first. Squash keeps letters and digits, drops the rest, lower-cases.
        var q        = string.Join(" ", words);
        // "back move" squashes to "backmove", which equals Squash("BackMove") and ranks 3. A query
        // of punctuation alone squashes to empty, which every name contains, so each match then
        // ranks at least 2.
        var qSquashed = Squash(q);

        static int Rank(ThunderstorePackage p, string[] words, string qSquashed)
        {
            // Every word must appear somewhere, but each word may match a different field.
            if (!words.All(w =>
                p.DisplayName.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                p.Name       .Contains(w, StringComparison.OrdinalIgnoreCase) ||
                p.Namespace  .Contains(w, StringComparison.OrdinalIgnoreCase) ||
                p.Description.Contains(w, StringComparison.OrdinalIgnoreCase)))
                return 0;

            var n = Squash(p.Name);
            return n == qSquashed             ? 3
                 : n.Contains(qSquashed, StringComparison.Ordinal) ? 2
                 : 1;                     // matched, but only somewhere else
        }

        // false sorts before true, so within one rank live packages come before deprecated ones.
        return Packages
            .Where(p => Rank(p, words, qSquashed) > 0)
            .OrderByDescending(p => Rank(p, words, qSquashed))
            .ThenBy      (p => p.IsDeprecated)        // demote, never hide
            .ThenByDescending(p => p.Downloads)
            .Take(max)
            .ToList();
    }

    public static string Squash(string s) =>
        new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<ThunderstoreCatalog> LoadAsync(bool refresh = false, CancellationToken ct = default)
    {
        // Only one load runs at a time. Unless refresh is set, a caller waiting here finds the
        // catalogue the previous caller just stored and returns it without downloading again.
        // WaitAsync sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await Gate.WaitAsync(ct);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The in-memory catalogue is reused only while younger than FreshFor and only if it is
            // not an offline copy. After a failed download, every later call tries the network
            // again.
            if (!refresh && _session is { IsOfflineCopy: false } live && now - _session.FetchedAt < FreshFor)
                return _session;

            var saved = TryReadCache(CacheFile);
            if (!refresh && saved is not null && now - saved.FetchedAt < FreshFor)
                return _session = saved;

            try
            {
                var fresh = await DownloadAsync(ct);
                TryWriteCache(fresh, CacheFile);
                return _session = fresh;
            }
            catch (Exception) when (!ct.IsCancellationRequested && (saved ?? _session) is { } previous)
            {
                // This is marked offline with its original FetchedAt, so the reuse check above
                // skips it and its age is not reset.
                return _session = new ThunderstoreCatalog(previous.Packages, previous.FetchedAt, isOfflineCopy: true);
            }
        }
        finally { Gate.Release(); }
    }

    private static ThunderstoreCatalog? _session;

    private static async Task<ThunderstoreCatalog> DownloadAsync(CancellationToken ct)
    {
        // Thunderstore's own index first, used only when it lists at least a thousand
        // packages; otherwise the full v1 package list.
        using var http = NewClient();
        List<ThunderstorePackage>? chosen = null;
        try
        {
            var thunderstore = await DownloadIndexAsync(http, ct);
            // An index listing fewer than a thousand packages is dropped, as is any failure while
            // reading the index or one of its shards.
            chosen = thunderstore.Count >= 1000 ? thunderstore : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { /* the index is best-effort */ }

        // Reached when the index was short or failed. An error here is not caught and ends the
        // download.
        chosen ??= await DownloadFullListAsync(http, ModInstaller.Resolve(ListUrl), ct);

        // The mirror second, only where its copy is newer.
        try
        {
            var hexium = await DownloadFullListAsync(http, HexiumListUrl, ct);
            // Mirror errors, including a non-success status, leave the official list as it is.
            chosen = Newest(chosen, hexium);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { /* the mirror is optional */ }

        return new ThunderstoreCatalog(chosen, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// One catalogue from two: each mod keeps whichever source has the newer version for it.
    /// Official first, then the mirror — a mod that exists on only one site comes from that
    /// site alone.
    /// </summary>
    public static List<ThunderstorePackage> Newest(
        IReadOnlyList<ThunderstorePackage> thunderstore,
        IReadOnlyList<ThunderstorePackage> hexium)
    {
        var byKey = new List<ThunderstorePackage>(thunderstore);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // Keys are the squashed namespace and name, so "Some_Team/Back-Move" and
        // "someteam/backmove" count as one mod. If the official list repeats a key, the index
        // points at the last copy.
        for (var i = 0; i < byKey.Count; i++)
            index[Squash(byKey[i].Namespace) + "/" + Squash(byKey[i].Name)] = i;

        foreach (var hex in hexium)
        {
            var key = Squash(hex.Namespace) + "/" + Squash(hex.Name);
            // Only version-related fields come from the mirror; namespace, name, package URL,
            // downloads and deprecation stay official. A version that Version.TryParse rejects
            // never replaces another.
            if (!index.TryGetValue(key, out var at))
            {
                // Mirror-only mods are indexed too, so a later mirror duplicate merges with them
                // instead of being added twice.
                index[key] = byKey.Count;
                byKey.Add(hex);
            }
            else if (Newer(hex.Version, byKey[at].Version))
                byKey[at] = byKey[at] with
                {
                    Version      = hex.Version,
                    DownloadUrl  = hex.DownloadUrl,
                    Description  = string.IsNullOrWhiteSpace(hex.Description) ? byKey[at].Description : hex.Description,
                    Dependencies = hex.Dependencies,
                    Updated      = hex.Updated > byKey[at].Updated ? hex.Updated : byKey[at].Updated,
                };
        }
        return byKey;
    }

    /// <summary>
    /// The index is a JSON array of shard URLs, each shard a JSON array of packages,
    /// either of them possibly gzipped.
    /// </summary>
    private static async Task<List<ThunderstorePackage>> DownloadIndexAsync(HttpClient http, CancellationToken ct)
    {
        // The index body and each shard are checked for gzip by magic bytes, and ParseIndex keeps
        // only https URLs. Shards are fetched in order, and any failure abandons the whole index.
        var entries = ParseIndex(Gunzip(await http.GetByteArrayAsync(ModInstaller.Resolve(IndexUrl), ct)));
        var packages = new List<ThunderstorePackage>();

        foreach (var url in entries)
        {
            // gzip is sniffed, not assumed.
            var bytes = await http.GetByteArrayAsync(url, ct);
            Stream content = IsGzip(bytes) ? new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)
                                           : new MemoryStream(bytes);

            // This is declared inside the loop body, so each shard's stream is closed before the
            // next is fetched.
            await using var _ = content;
            // Reads the top-level array one element at a time; entries FromV1 rejects are skipped.
            await foreach (var package in JsonSerializer.DeserializeAsyncEnumerable<V1Package>(content, cancellationToken: ct))
                if (package is not null && FromV1(package) is { } found) packages.Add(found);
        }

        return packages;
    }


    /// <summary>A full v1 package list — one array, streamed.</summary>
    private static async Task<List<ThunderstorePackage>> DownloadFullListAsync(HttpClient http, string url, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body be parsed as it arrives instead of being buffered
        // whole. A non-success status throws before any parsing.
        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using var stream = await res.Content.ReadAsStreamAsync(ct);

        var packages = new List<ThunderstorePackage>();
        await foreach (var package in JsonSerializer.DeserializeAsyncEnumerable<V1Package>(stream, cancellationToken: ct))
            if (package is not null && FromV1(package) is { } found) packages.Add(found);
        return packages;
    }

    /// <summary>A gzip payload, by its magic bytes.</summary>
    private static bool IsGzip(byte[] bytes) => bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B;

    /// <summary>Decompress bytes that may or may not be gzipped.</summary>
    public static string Gunzip(byte[] bytes)
    {
        // Gzip needs at least three bytes starting 1F 8B; anything else is decoded as UTF-8 text.
        if (!IsGzip(bytes))
            return Encoding.UTF8.GetString(bytes);

        using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        return reader.ReadToEnd();
    }

    public static IReadOnlyList<string> ParseIndex(string json) =>
        (JsonSerializer.Deserialize<List<string>>(json) ?? [])
            .Where(u => u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            .ToList();

    public static IReadOnlyList<ThunderstorePackage> ParseV1(string json)
    {
        var list = JsonSerializer.Deserialize<List<V1Package>>(json) ?? [];
        return list.Select(FromV1).Where(p => p is not null).Select(p => p!).ToList();
    }

    private static ThunderstorePackage? FromV1(V1Package p)
    {
        // Packages without an owner, a name or any version are dropped rather than producing an
        // entry with empty keys.
        if (string.IsNullOrWhiteSpace(p.Owner) || string.IsNullOrWhiteSpace(p.Name)) return null;
        if (p.Versions is null || p.Versions.Count == 0) return null;

        // The newest version by creation date.
        var latest = p.Versions.OrderByDescending(v => v.DateCreated).First();
        // latest is the most recently created version, not the highest number, and ties keep list
        // order. A missing version number becomes "", which Newer never ranks above or below
        // anything.
        return new ThunderstorePackage(
            Namespace:    p.Owner,
            Name:         p.Name,
            Version:      latest.VersionNumber ?? "",
            Description:  (latest.Description ?? "").Trim(),
            DownloadUrl:  latest.DownloadUrl ?? "",
            PackageUrl:   p.PackageUrl ?? "",
            Downloads:    p.Versions.Sum(v => v.Downloads),    // all releases, as the site counts
            Updated:      p.DateUpdated,
            IsDeprecated: p.IsDeprecated,
            Categories:   p.Categories ?? [],
            Dependencies: latest.Dependencies ?? []);
    }

    public static ThunderstoreCatalog? TryReadCache(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var f = File.OpenRead(path);
            var body = JsonSerializer.Deserialize<CacheFileBody>(f);
            // An empty list counts as no cache, so the next load downloads instead of serving
            // nothing.
            if (body?.Packages is null or { Count: 0 }) return null;
            // Not an offline copy, so LoadAsync applies the FreshFor check to it just as to a
            // download.
            return new ThunderstoreCatalog(body.Packages, body.FetchedAt, isOfflineCopy: false);
        }
        catch { return null; }
    }

    public static void TryWriteCache(ThunderstoreCatalog catalog, string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The body is written to a side file and moved over the cache only once complete, so a
            // failed write leaves the previous cache in place.
            var tmp = path + ".tmp";
            using (var f = File.Create(tmp))
                JsonSerializer.Serialize(f, new CacheFileBody(catalog.FetchedAt, [.. catalog.Packages]));
            File.Move(tmp, path, true);
        }
        catch { /* no cache is not an error */ }
    }

    private sealed record CacheFileBody(DateTimeOffset FetchedAt, List<ThunderstorePackage> Packages);

    private sealed class V1Package
    {
        [JsonPropertyName("name")]         public string? Name { get; set; }
        [JsonPropertyName("owner")]        public string? Owner { get; set; }
        [JsonPropertyName("package_url")]  public string? PackageUrl { get; set; }
        [JsonPropertyName("date_updated")] public DateTimeOffset DateUpdated { get; set; }
        [JsonPropertyName("is_deprecated")] public bool IsDeprecated { get; set; }
        [JsonPropertyName("categories")]   public List<string>? Categories { get; set; }
        [JsonPropertyName("versions")]     public List<V1Version>? Versions { get; set; }
    }

    private sealed class V1Version
    {
        [JsonPropertyName("version_number")] public string? VersionNumber { get; set; }
        [JsonPropertyName("description")]    public string? Description  { get; set; }
        [JsonPropertyName("download_url")]   public string? DownloadUrl   { get; set; }
        [JsonPropertyName("downloads")]      public long Downloads { get; set; }
        [JsonPropertyName("date_created")]   public DateTimeOffset DateCreated { get; set; }
        [JsonPropertyName("dependencies")]   public List<string>? Dependencies { get; set; }
    }

    /// <summary>
    /// Matches names that start with bepinexpack, contain r2modman or modmanager anywhere, or are
    /// exactly jotunn, ignoring case.
    /// </summary>
    private static readonly Regex NotAMod = new("^bepinexpack|r2modman|modmanager|^jotunn$", RegexOptions.IgnoreCase);
}
