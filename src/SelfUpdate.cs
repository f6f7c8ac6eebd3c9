using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// <remarks>
/// <para>
/// The launcher feed is a JSON file on the project's site. Reading it and downloading a build are
/// kept apart.
/// </para>
/// <para>
/// What makes the download safe is a checksum: <see cref="Sha256Of"/> of the file has to match the
/// one the feed publishes, and the file has to come from an allowed host.
/// </para>
/// </remarks>
public static class SelfUpdate
{
    /// <summary>Where the feed lives, and the only place a check looks by default.</summary>
    public const string FeedUrl = "https://launcher-site.example/launcher.json";

    /// <summary>The page a failed self-update falls back to, for a build without a download.</summary>
    public const string DownloadPage = "https://launcher-site.example/#install";

    /// <summary>What a downloaded replacement is called, beside the exe it will replace.</summary>
    public const string NewName = "MidgardPlusLauncher.new.exe";

    /// <summary>What the old exe is renamed to while the new one takes its place.</summary>
    public const string OldName = "MidgardPlusLauncher.old.exe";

    /// <summary>An environment variable that points the check at another feed, for testing.</summary>
    public const string FeedOverrideVariable = "MIDGARDPLUS_LAUNCHER_FEED";

    /// <summary>The feed this launcher checks, the override when there is one.</summary>
    public static string Feed
    {
        get
        {
            string? overridden = Environment.GetEnvironmentVariable(FeedOverrideVariable);
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(overridden) ? FeedUrl : overridden;
        }
    }

    // Downloads over HTTPS from the site's own host are always allowed.
    private static readonly string SiteHost = new Uri("https://launcher-site.example").Host;

    /// <summary>
    /// A download must come over HTTPS from the site's host or, with an overridden feed, from the
    /// feed's host. Plain HTTP is allowed only for a loopback host, which is how a test server runs.
    /// </summary>
    public static bool IsAllowedDownload(string? url, string feed)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? target))
        {
            return false;
        }

        if (target.Scheme == Uri.UriSchemeHttps &&
            target.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // With the default feed, or an override equal to it, only the site's host passes. Hosts
        // are compared, ports are not.
        return feed != FeedUrl
            && Uri.TryCreate(feed, UriKind.Absolute, out Uri? feedUri)
            && target.Host.Equals(feedUri.Host, StringComparison.OrdinalIgnoreCase)
            && (target.Scheme == Uri.UriSchemeHttps || (target.Scheme == Uri.UriSchemeHttp && target.IsLoopback));
    }

    /// <summary>Reads a feed document, or null when it isn't one this launcher can act on.</summary>
    public static LauncherRelease? Parse(string json, string feed)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            string Text(string name)
            {
                // A missing or non-string property reads as empty; strings are trimmed.
                return root.TryGetProperty(name, out JsonElement node) && node.ValueKind == JsonValueKind.String
                    ? (node.GetString() ?? "").Trim()
                    : "";
            }

            // TryGetProperty throws on a non-object root, so this check has to come before any
            // Text call.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            string version = Text("version");
            // Lower-cased to match Sha256Of's output; 64 hex digits make one SHA-256 digest.
            string sha = Text("sha256").ToLowerInvariant();
            string url = Text("url");
            // Version.TryParse needs at least major.minor, so a bare "1" is rejected.
            if (!Version.TryParse(version, out _) || sha.Length != 64 || !sha.All(Uri.IsHexDigit) ||
                !IsAllowedDownload(url, feed))
            {
                return null;
            }

            // A missing or unreadable date leaves published null, and a date without an offset is
            // read as UTC.
            DateTimeOffset? published = DateTimeOffset.TryParse(Text("published"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset stamp) ? stamp : null;
            return new LauncherRelease(version, sha, url, Text("notes"), published);
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null here.
            return null;
        }
    }

    private static HttpClient NewClient(TimeSpan timeout)
    {
        HttpClient http = new() { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MidgardPlusLauncher/" + AppRegistration.Version);
        // A launch has to notice a fresh release rather than an hour-old copy of the feed.
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return http;
    }

    /// <summary>Reads the feed once, or null when the document isn't one this launcher can act on.</summary>
    public static async Task<LauncherRelease?> CheckAsync(CancellationToken ct = default)
    {
        string feed = Feed;
        using HttpClient http = NewClient(TimeSpan.FromSeconds(20));
        // The timestamp gives each check a distinct URL so no cache can answer it. It follows &
        // when the feed already has a query, and Parse still gets the feed without it.
        string url = feed + (feed.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A network failure or error status throws rather than returning null.
        string json = await http.GetStringAsync(url, ct);
        return Parse(json, feed);
    }

    /// <summary>
    /// Whether the exe's own folder can take the two extra files an update needs beside it, a
    /// download and the renamed copy of the current one. Checked directly by writing a probe file.
    /// </summary>
    public static bool CanWriteBeside(string exe)
    {
        try
        {
            string? folder = Path.GetDirectoryName(exe);
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            // The random suffix keeps two probes from colliding. Any failure, including a missing
            // folder, reads as not writable.
            string probe = Path.Combine(folder, ".midgardplus-write-test-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the release beside the current exe and checks its SHA-256 against the feed's,
    /// deleting whatever it wrote and throwing when they differ. The new file keeps its own exe
    /// suffix so Windows reads it as an application.
    /// </summary>
    public static async Task<string> DownloadAsync(LauncherRelease release, string dir,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // File.Create below truncates any file already at this name.
        string dest = Path.Combine(dir, NewName);
        try
        {
            using HttpClient http = NewClient(TimeSpan.FromMinutes(15));
            // After a dropped connection the next attempt asks only for the bytes it's missing.
            // The checksum below is the part that decides whether any of the file can be trusted.
            await using FileStream file = File.Create(dest);
            long got = 0;
            long total = 0;
            byte[] buffer = new byte[81920];

            // There are five attempts in all. Failures on attempts 1 to 4 wait 2, 4, 6 and 8
            // seconds. A fifth failure, a cancellation or any other exception type goes to the
            // outer catch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using HttpRequestMessage request = new(HttpMethod.Get, release.Url);
                    // This is an open-ended range starting at the first missing byte.
                    if (got > 0)
                    {
                        request.Headers.Range = new RangeHeaderValue(got, null);
                    }

                    using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    // A refused range or any other error status throws HttpRequestException, which
                    // is retried like a dropped connection.
                    response.EnsureSuccessStatusCode();

                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        // A 206 body's length is only what remains: 3 MB already written plus 7 MB
                        // remaining gives a total of 10 MB. A total learned earlier is kept.
                        total = total > 0 ? total : got + (response.Content.Headers.ContentLength ?? 0);
                    }
                    else
                    {
                        // A host that ignores Range answers 200 and sends the whole file, from byte
                        // zero, so what was written on a previous attempt comes out of it.
                        got = 0;
                        file.SetLength(0);
                        file.Position = 0;
                        total = response.Content.Headers.ContentLength ?? 0;
                    }

                    await using Stream net = await response.Content.ReadAsStreamAsync(ct);
                    int read;
                    while ((read = await net.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        got += read;
                        if (total > 0)
                        {
                            progress?.Report((double)got / total);
                        }
                    }

                    // A stream that ends short only says something when there was a length to
                    // compare against. Without one the hash below decides it instead.
                    if (total > 0 && got < total)
                    {
                        // Thrown as IOException so that a short stream is retried with a range.
                        throw new IOException(Lang.S("The connection ended before the whole launcher arrived."));
                    }
                    break;
                }
                catch (Exception ex) when (attempt < 5 && !ct.IsCancellationRequested &&
                                           (ex is IOException or HttpRequestException))
                {
                    Log("download of " + release.Version + " interrupted at " + got + " bytes, attempt " +
                        attempt + ": " + ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
                }
            }
        }
        catch
        {
            // The file stream is disposed on leaving the try block, before this runs, so the
            // partial file can be deleted.
            TryDelete(dest);
            throw;
        }

        // The file is hashed only after its stream is closed, so every written byte is counted.
        if (!Sha256Of(dest).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(dest);
            throw new InvalidDataException(Lang.S(
                "The download does not match the checksum published with it, so it was deleted. It may have been cut short. Try again in a minute."));
        }

        return dest;
    }

    public static string Sha256Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lower-case hex, the same form Parse stores.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Puts <paramref name="downloaded"/> where <paramref name="current"/> is. Windows will not
    /// overwrite a running exe but it will let a locked one be renamed, so the old file steps aside
    /// first and <see cref="CleanUpAsync"/> deletes it once it is no longer held.
    /// </summary>
    public static void Swap(string current, string downloaded)
    {
        string folder = Path.GetDirectoryName(current) ?? throw new InvalidOperationException(Lang.S("Could not work out the launcher's folder."));
        string old = Path.Combine(folder, OldName);
        // A copy left by an earlier update is removed first; if it survives, something still holds
        // it open.
        TryDelete(old);
        if (File.Exists(old))
        {
            // A second instance is still running an old copy from an earlier update.
            throw new IOException(Lang.S("{0} from the last update is still open. Close any other launcher window and try again.", OldName));
        }

        // The current exe has to give up its name before the download can take it.
        File.Move(current, old);
        try
        {
            // If the new file can't move in, the old one is moved back where possible and the
            // original error is rethrown.
            File.Move(downloaded, current);
        }
        catch
        {
            try
            {
                File.Move(old, current);
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Copies a launcher to <paramref name="target"/>. <paramref name="source"/> is left exactly as
    /// it is, so a copy already running from it keeps working, and an existing file at
    /// <paramref name="target"/> is swapped out the same way an update swaps its own exe rather
    /// than simply written over.
    /// </summary>
    public static void InstallCopy(string source, string target)
    {
        string folder = Path.GetDirectoryName(target)
            ?? throw new InvalidOperationException(Lang.S("Could not work out the launcher's folder."));
        Directory.CreateDirectory(folder);

        string staged = Path.Combine(folder, NewName);
        TryDelete(staged);
        // Copy rather than move, so the current launcher isn't the file that gets locked by its own swap.
        File.Copy(source, staged, overwrite: true);
        try
        {
            // The staged copy is checked against its source before anything at the target is
            // touched.
            if (!Sha256Of(staged).Equals(Sha256Of(source), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(Lang.S("The copy did not come out the same as the launcher it was copied from."));
            }

            // With nothing at the target there is nothing to step aside, so a plain move is
            // enough.
            if (!File.Exists(target))
            {
                File.Move(staged, target);
                return;
            }

            Swap(target, staged);
        }
        catch
        {
            // The staged copy is removed on any failure, including a refused swap.
            TryDelete(staged);
            throw;
        }
    }

    /// <summary>
    /// Applies a downloaded build. Renames in place when the folder allows it; otherwise finishes
    /// the swap with a script once this process has exited.
    /// </summary>
    public static bool InstallAndRestart(string current, string downloaded, string fromVersion, bool restart = true)
    {
        try
        {
            Swap(current, downloaded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("rename refused (" + ex.Message + "), finishing the swap after exit");
            // The script waits for this process to end, so after a false return the caller has to
            // exit for the swap to happen.
            SwapAfterExit(current, downloaded, fromVersion, restart);
            return false;
        }

        if (restart)
        {
            Process.Start(new ProcessStartInfo(current)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(current),
                ArgumentList = { "--updated-from", fromVersion },
            });
        }

        return true;
    }

    private static void SwapAfterExit(string current, string downloaded, string fromVersion, bool restart)
    {
        int pid = Environment.ProcessId;
        string script = Path.Combine(Path.GetTempPath(), "midgardplus-launcher-update-" + pid + ".cmd");
        string q = "\"";
        // A batch file expands %...% even inside quotes, so percent signs in values are doubled.
        string Batch(string value) => value.Replace("%", "%%");
        // The loop polls about once a second (ping -n 2) until this PID leaves tasklist. The
        // spaces around the PID in find keep it from matching a longer PID that contains it. start
        // reads its first quoted argument as a window title, hence the empty pair. %~f0 lets the
        // script delete itself.
        string[] lines =
        [
            "@echo off",
            ":wait",
            "tasklist /FI " + q + "PID eq " + pid + q + " 2>NUL | find " + q + " " + pid + " " + q + " >NUL && (ping -n 2 127.0.0.1 >NUL & goto wait)",
            "move /Y " + q + Batch(downloaded) + q + " " + q + Batch(current) + q + " >NUL",
            restart ? "start " + q + q + " " + q + Batch(current) + q + " --updated-from " + Batch(fromVersion) : "",
            "del " + q + "%~f0" + q,
        ];
        File.WriteAllText(script, string.Join("\r\n", lines) + "\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + q + script + q)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>
    /// Removes what a completed update left behind. Retried for a while, because on the run right
    /// after one the file is still open; a cleanup that didn't happen is treated as harmless.
    /// </summary>
    public static async Task CleanUpAsync(string current)
    {
        string? folder = Path.GetDirectoryName(current);
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        foreach (string leftover in (string[])[OldName, NewName])
        {
            string path = Path.Combine(folder, leftover);
            // Skipped when the launcher itself runs under one of these names, so it never deletes
            // its own file.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Up to 20 tries 500 ms apart, about ten seconds, before giving up silently.
            for (int i = 0; i < 20; i++)
            {
                if (!File.Exists(path) || TryDelete(path))
                {
                    break;
                }

                await Task.Delay(500);
            }
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // A file that is already gone counts as deleted.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>One timestamped line appended to the update log in the user's local app data.</summary>
    public static void Log(string line)
    {
        // Logging failures are swallowed so that they never break an update.
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MidgardPlusLauncher");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "update.log"),
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                "  " + AppRegistration.Version + "  " + line + Environment.NewLine);
        }
        catch
        {
        }
    }
}
