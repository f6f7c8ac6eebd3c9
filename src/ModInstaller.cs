using System.IO.Compression;
using System.Net.Http;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Installs MidgardPlus with BepInEx and Jotunn into a game or server folder on this PC, and
/// downloads the packages that every installer here needs. One instance per install.
/// </summary>
public sealed class ModInstaller
{
    public const string ThunderstoreUrl = "https://thunderstore.io";

    /// <summary>An environment variable that sends Thunderstore's addresses to another server, for
    /// testing, the way <see cref="SelfUpdate.FeedOverrideVariable"/> points the launcher feed elsewhere.</summary>
    public const string ThunderstoreOverrideVariable = "MIDGARDPLUS_THUNDERSTORE";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public ModInstaller() =>
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MidgardPlusLauncher/" + AppRegistration.Version);

    /// <summary>A Thunderstore address, sent to the override when one is set.</summary>
    internal static string Resolve(string url)
    {
        var overridden = Environment.GetEnvironmentVariable(ThunderstoreOverrideVariable);
        return !string.IsNullOrEmpty(overridden) && url.StartsWith(ThunderstoreUrl + "/", StringComparison.OrdinalIgnoreCase)
            ? overridden.TrimEnd('/') + url[ThunderstoreUrl.Length..]
            : url;
    }

    /// <summary>Downloads to the file and returns its path.</summary>
    public async Task<string> DownloadAsync(string url, string destination, CancellationToken ct = default)
    {
        var from = Resolve(url);
        try
        {
            using var response = await _http.GetAsync(from, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(Lang.S("The download of {0} failed: the server answered {1}.", from, (int)response.StatusCode));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            await using var file = File.Create(destination);
            await response.Content.CopyToAsync(file, ct);
            return destination;
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(Lang.S("The download of {0} failed: {1}", from, ex.Message), ex);
        }
    }

    /// <summary>The MidgardPlus version to install and its download: the held version when the
    /// player chose to stay on one, else the newest on Thunderstore.</summary>
    public async Task<(string Version, string Url)> LatestModAsync(CancellationToken ct = default)
    {
        var held = AppRegistration.HeldModVersion;
        if (held.Length > 0) return (held, $"{ThunderstoreUrl}/package/download/SoldeTo/MidgardPlus/{held}/");

        var known = new ThunderstorePackage("SoldeTo", "MidgardPlus", "", "", "", "", 0, default, false, [], []);
        var url = Resolve(ThunderstoreUrl + "/api/experimental/package/SoldeTo/MidgardPlus/");
        string json;
        try
        {
            using var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(Lang.S("Thunderstore has no MidgardPlus release to install (it answered {0}).", (int)response.StatusCode));
            json = await response.Content.ReadAsStringAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(Lang.S("Thunderstore could not be reached: {0}", ex.Message), ex);
        }
        var latest = ThunderstoreCatalog.ParseExperimental(json, known)
            ?? throw new InvalidOperationException(Lang.S("Thunderstore has no MidgardPlus release to install."));
        return (latest.Version, latest.DownloadUrl);
    }

    /// <summary>Unpacks the zip into the folder and returns it. An entry whose path would leave the
    /// folder is skipped.</summary>
    public static string Extract(string zip, string folder)
    {
        var root = Path.GetFullPath(folder);
        Directory.CreateDirectory(root);
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(dest); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
        return root;
    }

    public static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>The first file of that name, in any case, under root; null when there is none.</summary>
    public static string? FindFile(string root, string name) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes midgardplus.cfg with every setting at the game's value when there is none yet.
    /// An existing file is never touched.</summary>
    public static void SeedConfig(string root, IProgress<InstallStep> log)
    {
        var path = ValheimLocator.ConfigPath(root);
        if (File.Exists(path)) return;
        var entries = SettingsFile.Load(SettingsFile.PathFor(root))?.Entries ?? SettingSchema.Build();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, BepInExConfig.Render(SettingVanilla.AtVanilla(entries), "Settings file was created by MidgardPlus Launcher"));
        log.Report(new InstallStep(Lang.S("Writing the settings"), Lang.S("every setting at the game's value")));
    }

    /// <summary>Lays out in the game folder what <see cref="HostedInstaller.StageAsync"/> stages. A file
    /// under BepInEx/config is copied only when the game has none, so the player's settings stay.</summary>
    public async Task InstallAsync(string game, IProgress<InstallStep> log, CancellationToken ct = default)
    {
        var work = Path.Combine(Path.GetTempPath(), "midgardplus-install-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            var (staged, _) = await HostedInstaller.StageAsync(work, log, ct);
            log.Report(new InstallStep(Lang.S("Installing"), game));
            foreach (var file in Directory.GetFiles(staged, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(staged, file);
                var dest = Path.Combine(game, relative);
                if (HostedInstaller.KeepIfPresent(relative) && File.Exists(dest)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }
}
