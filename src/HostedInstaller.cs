using System.IO;
using System.Threading.Tasks;
using FluentFTP;
using Renci.SshNet;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Installs the same layout <see cref="ModInstaller"/> writes on your own PC, but into a
/// folder on someone else's server over plain file access.
///
/// Two protocols are supported, SFTP and FTP (optionally FTPS), both behind one
/// <see cref="IRemoteFiles"/> interface, so nothing else in here knows or cares which
/// protocol answered.
/// </summary>
public static class HostedInstaller
{
    public const string Sftp = "SFTP";
    public const string Ftp = "FTP";
    public const string Ftps = "FTPS";

    public const string WindowsServer = "valheim_server.exe";
    public const string LinuxServer = "valheim_server.x86_64";

    /// <summary>The folders worth looking at before insisting the user already knows theirs.</summary>
    private static readonly string[] CommonFolders =
        { "/", "/home/container", "/valheim", "/server", "/serverfiles", "/game" };

    /// <summary>
    /// Any protocol other than the exact SFTP string gets 21, so FTPS shares the FTP port and a
    /// lower-case "sftp" would too.
    /// </summary>
    public static int DefaultPort(string protocol) => protocol == Sftp ? 22 : 21;

    /// <summary>Backslashes to slashes, one leading slash, no trailing one, "/" for the home folder.</summary>
    public static string Normalize(string folder)
    {
        // Example: " folder\sub//" becomes "/folder/sub". A bare "/" trims to empty and gets its
        // slash back, so the home folder stays "/".
        string f = (folder ?? "").Trim().Replace('\\', '/');
        while (f.Contains("//")) f = f.Replace("//", "/");
        f = f.TrimEnd('/');
        if (!f.StartsWith("/", System.StringComparison.Ordinal)) f = "/" + f;
        return f.Length == 0 ? "/" : f;
    }

    /// <summary>
    /// Example: root "/" with "BepInEx/core" gives "/BepInEx/core", and root "/valheim" gives
    /// "/valheim/BepInEx/core".
    /// </summary>
    public static string Join(string root, string relative)
    {
        string rel = relative.Replace('\\', '/').TrimStart('/');
        return root == "/" ? "/" + rel : root + "/" + rel;
    }

    /// <summary>
    /// Reads <c>sftp://host:2022</c>, a bare <c>host:port</c> paste or plain <c>host</c>, and
    /// returns whatever named a protocol so the caller knows which radio button to light.
    /// </summary>
    public static (string? Protocol, string Host, int? Port) ParseAddress(string? input)
    {
        string t = (input ?? "").Trim();
        string? proto = null;

        // An unknown scheme still has its prefix stripped, but the protocol stays null so the
        // caller's choice is left alone.
        int scheme = t.IndexOf("://", System.StringComparison.Ordinal);
        if (scheme > 0)
        {
            proto = t[..scheme].ToLowerInvariant() switch
            {
                "sftp" => Sftp,
                "ftp" => Ftp,
                "ftps" => Ftps,
                _ => null
            };
            t = t[(scheme + 3)..];
        }

        // The path goes before the '@' and ':' checks, so neither character in a path can be taken
        // for a user or a port.
        int slash = t.IndexOf('/');
        if (slash >= 0) t = t[..slash];

        // The user part goes before the port is read, so "user:pass@host" never yields "pass@host"
        // as a port candidate.
        int at = t.IndexOf('@');
        if (at >= 0) t = t[(at + 1)..];

        int? port = null;
        int colon = t.LastIndexOf(':');
        if (colon > 0
            && int.TryParse(t[(colon + 1)..], out int p) && p > 0 && p <= 65535)
        {
            port = p;
            t = t[..colon];
        }

        return (proto, t.Trim(), port);
    }

    /// <summary>
    /// Tells a Linux box from a Windows one by the name the dedicated server gives its
    /// executable, matched case-insensitively. Null when neither is in the folder.
    /// </summary>
    public static string? ServerKind(IEnumerable<string> names)
    {
        var set = new HashSet<string>(names, System.StringComparer.OrdinalIgnoreCase);
        // Linux is checked first, so a folder holding both executables counts as Linux.
        if (set.Contains(LinuxServer)) return "Linux";
        if (set.Contains(WindowsServer)) return "Windows";
        return null;
    }

    /// <summary>
    /// Files under BepInEx/config are written once and left alone afterwards.
    /// </summary>
    public static bool KeepIfPresent(string relative)
    {
        string r = Clean(relative);
        return r.StartsWith("BepInEx/config/", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for the loader's own files, i.e. anything outside BepInEx/plugins and
    /// BepInEx/config. These are skipped on a server that already has BepInEx.
    /// </summary>
    public static bool IsPackFile(string relative)
    {
        string r = Clean(relative);
        return !r.StartsWith("BepInEx/plugins/", System.StringComparison.OrdinalIgnoreCase)
            && !r.StartsWith("BepInEx/config/", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder to start from. Checks the one given first, then the handful of places
    /// hosted installs usually live.
    /// </summary>
    public static IEnumerable<string> Candidates(string folder)
    {
        // The given folder always comes first, and a common folder equal to it is not listed
        // twice.
        var list = new List<string> { Normalize(folder) };
        foreach (string c in CommonFolders)
            if (!list.Contains(c)) list.Add(c);
        return list;
    }

    /// <summary>
    /// Finds the server rather than trusting that the user pointed at it precisely.
    ///
    /// Candidates cover the given folder first and then the places hosted installs usually
    /// live. Nothing is created by probing, so a wrong folder fails here and writes nothing.
    /// </summary>
    public static HostedProbe Probe(IRemoteFiles remote, string folder)
    {
        string asGiven = Normalize(folder);

        foreach (string candidate in Candidates(folder))
        {
            // Candidates are tried in order and the first one holding a server executable wins,
            // even if a later one fits better.
            if (!SafeDirectoryExists(remote, candidate)) continue;
            string? platform = ServerKind(SafeList(remote, candidate));
            if (platform is null) continue;
            bool hasBepInEx = SafeDirectoryExists(remote, Join(candidate, "BepInEx/core"));
            string? version = remote.ReadText(Join(candidate, "BepInEx/plugins/MidgardPlus/installed-version.txt"))?.Trim();
            // A missing or blank version marker reports as null rather than an empty version.
            return new HostedProbe(candidate, platform, hasBepInEx, string.IsNullOrWhiteSpace(version) ? null : version);
        }

        // Only the first 12 entries of the given folder are named, to keep the message readable.
        var nearby = SafeDirectoryExists(remote, asGiven) ? SafeList(remote, asGiven) : System.Array.Empty<string>();
        var sb = new System.Text.StringBuilder();
        sb.Append(Lang.S("No Valheim server was found in {0} or in the usual places hosts use, so nothing was uploaded. The launcher looks for {1} or {2}.",
            asGiven, WindowsServer, LinuxServer));
        if (nearby.Count > 0)
            sb.Append(Lang.S(" {0} holds: {1}.", asGiven,
                string.Join(", ", nearby.Take(12)) + (nearby.Count > 12 ? ", ..." : "")));
        sb.Append(Lang.S(" Open your host's file manager, find the folder that holds valheim_server, and put that folder in Server folder."));
        throw new System.InvalidOperationException(sb.ToString());
    }

    public static async Task<HostedProbe> ProbeAsync(HostedTarget target, CancellationToken ct = default)
    {
        // The token only stops the work before it starts. A probe already running finishes, and
        // its connection is disposed either way.
        return await Task.Run(() =>
        {
            using var remote = Connect(target);
            return Probe(remote, target.Folder);
        }, ct);
    }

    /// <summary>
    /// Downloads the newest release, builds exactly what the launcher installs for a client,
    /// then makes the remote install match it.
    ///
    /// Everything is staged locally first, so the uploads start only once there is a
    /// complete folder to copy from.
    /// </summary>
    public static async Task<HostedResult> InstallAsync(HostedTarget target,
        IProgress<InstallStep> log, CancellationToken ct = default)
    {
        // Each run gets its own temp folder, named with 8 hex characters of a GUID, so parallel
        // runs cannot share files.
        string work = Path.Combine(Path.GetTempPath(), "midgardplus-hosted-" + System.Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            log.Report(new InstallStep(Lang.S("Connecting"), Lang.S("{0} to {1}:{2}", target.Protocol, target.Host, target.Port)));
            // The server is located before anything is downloaded, so a wrong folder fails without
            // fetching anything.
            var probe = await ProbeAsync(target, ct);
            log.Report(new InstallStep(Lang.S("Found the server"),
                Lang.S("{0} server in {1}", probe.Platform, probe.Folder) + (probe.HasBepInEx ? Lang.S(", BepInEx already there") : "")));

            var (staged, version) = await StageAsync(work, log, ct);

            return await Task.Run(() =>
            {
                // This is a fresh connection, because the probe's was closed when ProbeAsync
                // returned.
                using var remote = Connect(target);
                var result = Upload(staged, remote, probe.Folder, log);
                return result with { ModVersion = version };
            }, ct);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the install's own result or
            // exception.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// Builds locally exactly what <see cref="InstallAsync"/> uploads, without a connection –
    /// the same pack the launcher lays out on its own PC, seeded config included.
    /// </summary>
    public static async Task<(string Staged, string Version)> StageAsync(string work,
        IProgress<InstallStep> log, CancellationToken ct = default)
    {
        var installer = new ModInstaller();
        string staged = Path.Combine(work, "staged");
        Directory.CreateDirectory(staged);

        log.Report(new InstallStep(Lang.S("Checking Thunderstore"), Lang.S("resolving the newest MidgardPlus")));
        var (version, modUrl) = await installer.LatestModAsync(ct);
        log.Report(new InstallStep(Lang.S("Downloading BepInEx"), "5.4.2350"));
        string bep = await installer.DownloadAsync("https://thunderstore.io/package/download/denikson/BepInExPack_Valheim/5.4.2350/", Path.Combine(work, "bepinex.zip"), ct);
        log.Report(new InstallStep(Lang.S("Downloading Jotunn"), "2.30.0"));
        string jot = await installer.DownloadAsync("https://thunderstore.io/package/download/ValheimModding/Jotunn/2.30.0/", Path.Combine(work, "jotunn.zip"), ct);
        log.Report(new InstallStep(Lang.S("Downloading MidgardPlus"), version));
        string mid = await installer.DownloadAsync(modUrl, Path.Combine(work, "midgardplus.zip"), ct);

        log.Report(new InstallStep(Lang.S("Preparing the files"),
            Lang.S("the same layout the launcher installs on your own PC")));

        string bepRoot = ModInstaller.Extract(bep, Path.Combine(work, "bep"));
        string bepSrc = Path.Combine(bepRoot, "BepInExPack_Valheim");
        // Falls back to the archive root when the pack has no BepInExPack_Valheim folder inside
        // it.
        ModInstaller.CopyTree(Directory.Exists(bepSrc) ? bepSrc : bepRoot, staged);

        string plugins = Path.Combine(staged, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        string jotDll = ModInstaller.FindFile(ModInstaller.Extract(jot, Path.Combine(work, "jot")), "Jotunn.dll")
            ?? throw new System.InvalidOperationException(Lang.S("Jotunn.dll was not in the download."));
        File.Copy(jotDll, Path.Combine(plugins, "Jotunn.dll"), overwrite: true);

        string midRoot = ModInstaller.Extract(mid, Path.Combine(work, "mid"));
        string dll = ModInstaller.FindFile(midRoot, "MidgardPlus.dll")
            ?? throw new System.InvalidOperationException(Lang.S("MidgardPlus.dll was not in the download."));
        string dir = ValheimLocator.PluginDir(staged);
        Directory.CreateDirectory(dir);
        File.Copy(dll, Path.Combine(dir, "MidgardPlus.dll"), overwrite: true);
        if (ModInstaller.FindFile(midRoot, "midgardplus-settings.json") is { } settings)
            File.Copy(settings, Path.Combine(dir, "midgardplus-settings.json"), overwrite: true);
        if (ModInstaller.FindFile(midRoot, WhatsNew.ChangelogName) is { } changelog)
            File.Copy(changelog, Path.Combine(dir, WhatsNew.ChangelogName), overwrite: true);
        // No marker is written when the version is "latest", since that names no real version.
        if (version != "latest") File.WriteAllText(ValheimLocator.VersionMarker(staged), version);

        // The layout is the same one the launcher gives a home install, so the same defaults
        // belong in it.
        ModInstaller.SeedConfig(staged, log);

        return (staged, version);
    }

    /// <summary>
    /// Opens whichever protocol the target asks for.
    /// </summary>
    public static IRemoteFiles Connect(HostedTarget target)
    {
        if (string.IsNullOrWhiteSpace(target.Host))
            throw new System.InvalidOperationException(Lang.S("Enter the server address your host gives you for file access."));

        try
        {
            // Any protocol other than exactly SFTP connects over FTP, and only the exact FTPS
            // string turns encryption on.
            return target.Protocol == Sftp ? new SftpFiles(target) : new FtpFiles(target, secure: target.Protocol == Ftps);
        }
        catch (System.InvalidOperationException) { throw; }
        catch (System.Exception ex)
        {
            throw new System.InvalidOperationException(Lang.S("Could not connect to {0}:{1} over {2}. Check the address, port, username and password against your host's panel, and that the connection type matches what it lists. The server said: {3}", target.Host, target.Port, target.Protocol, ex.Message), ex);
        }
    }

    /// <summary>
    /// Pushes a staged install to the remote folder.
    ///
    /// Overwrites rather than removing first. The MidgardPlus files are the few that must go:
    /// loose in the plugins folder or inside another plugin's folder, or the mod loads twice.
    /// </summary>
    public static HostedResult Upload(string staged, IRemoteFiles remote, string folder, IProgress<InstallStep> log)
    {
        // Probes again on this connection, so Upload also works when called alone and always
        // targets a confirmed server folder.
        var probe = Probe(remote, folder);
        string root = probe.Folder;

        // Strays are removed before any upload, so no duplicate MidgardPlus can be loaded next to
        // the new copy.
        List<string> removed = RemoveStrays(remote, root);
        bool nested = JotunnInSubfolder(remote, root);

        // Ordinal sorting keeps the upload order, and so the progress lines, the same from run to
        // run.
        string[] files = Directory.GetFiles(staged, "*", SearchOption.AllDirectories)
            .OrderBy(f => f, System.StringComparer.Ordinal)
            .ToArray();

        var made = new HashSet<string>(System.StringComparer.Ordinal);
        int uploaded = 0, kept = 0, done = 0;

        foreach (string local in files)
        {
            string rel = Clean(Path.GetRelativePath(staged, local));
            string dest = Join(root, rel);
            // This counts skipped and kept files too, so the "n of total" progress matches the
            // staged file count.
            done++;

            // The server already has BepInEx, so the loader's own files stay as they are.
            if (probe.HasBepInEx && IsPackFile(rel)) continue;

            // A plugin folder already carries its own Jotunn.dll, so no second copy goes up.
            if (nested && rel.Equals("BepInEx/plugins/Jotunn.dll", System.StringComparison.OrdinalIgnoreCase))
                continue;

            // A config file is kept only if it already exists remotely. A missing one is still
            // uploaded as the seed.
            if (KeepIfPresent(rel) && remote.FileExists(dest))
            {
                kept++;
                continue;
            }

            // The made set is shared across the whole loop, so each folder is checked at most once
            // per upload.
            EnsureFolders(remote, root, rel, made);
            using (var src = File.OpenRead(local))
                remote.Upload(src, dest);
            uploaded++;
            log.Report(new InstallStep(Lang.S("Uploading"), Lang.S("{0} of {1}", done, files.Length) + ": " + rel));
        }

        string starter = probe.Platform == "Linux" ? "start_server_bepinex.sh" : "start_server_bepinex.bat";
        // The script is only made executable when the loader files were uploaded this time,
        // because with BepInEx present they were skipped.
        if (probe.Platform == "Linux" && !probe.HasBepInEx)
        {
            string sh = Join(root, starter);
            if (remote.FileExists(sh))
            {
                // Not every server lets the mode be changed; the file then stays as it was.
                try { remote.MakeExecutable(sh); } catch { }
            }
        }

        return new HostedResult(uploaded, kept, probe.HasBepInEx, removed, probe.Platform, starter, root, "");
    }

    private static List<string> RemoveStrays(IRemoteFiles remote, string root)
    {
        var removed = new List<string>();
        string plugins = Join(root, "BepInEx/plugins");

        // Without a plugins folder there is nothing to clean up.
        if (!SafeDirectoryExists(remote, plugins)) return removed;

        foreach (string name in SafeList(remote, plugins))
        {
            string loose = Join(plugins, name);

            // Loose copies are deleted only if they are files. A folder with one of these names is
            // left alone.
            if (name.Equals("MidgardPlus.dll", System.StringComparison.OrdinalIgnoreCase)
                || name.Equals("midgardplus-settings.json", System.StringComparison.OrdinalIgnoreCase))
            {
                if (remote.FileExists(loose)) { remote.DeleteFile(loose); removed.Add(loose); }
                continue;
            }

            // Our own MidgardPlus folder is skipped here because the upload overwrites it anyway.
            if (name.Equals("MidgardPlus", System.StringComparison.OrdinalIgnoreCase)
                || !SafeDirectoryExists(remote, loose))
                continue;

            // Another plugin's folder can hold other mods, so only our files are taken out.
            foreach (string stray in new[] { "MidgardPlus.dll", "midgardplus-settings.json" })
            {
                string p = Join(loose, stray);
                if (remote.FileExists(p)) { remote.DeleteFile(p); removed.Add(p); }
            }
        }
        return removed;
    }

    /// <summary>
    /// True when some plugin folder holds its own Jotunn.dll.
    /// </summary>
    private static bool JotunnInSubfolder(IRemoteFiles remote, string root)
    {
        string plugins = Join(root, "BepInEx/plugins");
        if (!SafeDirectoryExists(remote, plugins)) return false;

        foreach (string name in SafeList(remote, plugins))
        {
            string folder = Join(plugins, name);
            // Entries ending in .dll are skipped without asking the server whether they are
            // directories, which saves a round trip each.
            if (name.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase)
                || !SafeDirectoryExists(remote, folder))
                continue;
            if (remote.FileExists(Join(folder, "Jotunn.dll"))) return true;
        }
        return false;
    }

    /// <summary>SFTP and FTP disagree about whether missing parents are your problem.</summary>
    private static void EnsureFolders(IRemoteFiles remote, string root, string relative, HashSet<string> made)
    {
        string[] parts = relative.Split('/');
        string acc = "";
        // The last part is the file name, so only its parent folders are made. Example:
        // "BepInEx/plugins/MidgardPlus/MidgardPlus.dll" checks "BepInEx", "BepInEx/plugins" and
        // "BepInEx/plugins/MidgardPlus".
        for (int i = 0; i < parts.Length - 1; i++)
        {
            acc = acc.Length == 0 ? parts[i] : acc + "/" + parts[i];
            if (!made.Add(acc)) continue;
            string full = Join(root, acc);
            if (!remote.DirectoryExists(full)) remote.CreateDirectory(full);
        }
    }

    /// <summary>
    /// Unlike Normalize, this makes a relative path with no leading slash, ready for Join.
    /// </summary>
    private static string Clean(string relative) => relative.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Probing is allowed to guess at folders, which means it must also be allowed to be wrong
    /// about permissions. A folder the account cannot see is simply not a candidate.
    /// </summary>
    private static bool SafeDirectoryExists(IRemoteFiles remote, string path)
    {
        try { return remote.DirectoryExists(path); }
        catch { return false; }
    }

    private static IReadOnlyList<string> SafeList(IRemoteFiles remote, string path)
    {
        try { return remote.List(path); }
        catch { return System.Array.Empty<string>(); }
    }

    /// <summary>The host keys and certificates the servers showed the first time, by protocol, host and port.</summary>
    public static string KnownHostsPath => Path.Combine(SideStore.DataDir, "known-hosts.json");

    // The first connection to a host remembers the key it shows, and later ones must show the same;
    // a certificate the system trusts is taken as it is and remembered in place of the old one.
    private static bool Trusted(HostedTarget target, string fingerprint, bool systemTrusted = false)
    {
        // The key looks like "SFTP host:22". The host is trimmed and lower-cased, so one server
        // typed two ways shares an entry, while each protocol and port keeps its own.
        string id = target.Protocol + " " + target.Host.Trim().ToLowerInvariant() + ":" + target.Port;
        var known = File.Exists(KnownHostsPath)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(KnownHostsPath)) ?? new()
            : new Dictionary<string, string>();
        // A remembered fingerprint decides alone unless the system also trusts the certificate.
        if (known.TryGetValue(id, out var seen) && !systemTrusted) return seen == fingerprint;
        // A first sighting, or a system-trusted certificate that differs, is stored and accepted.
        // A match needs no rewrite of the file.
        if (seen == fingerprint) return true;
        known[id] = fingerprint;
        Directory.CreateDirectory(SideStore.DataDir);
        File.WriteAllText(KnownHostsPath, System.Text.Json.JsonSerializer.Serialize(known, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    private static System.InvalidOperationException Changed(HostedTarget target) =>
        new(Lang.S("{0} answered with another key or certificate than the first time the launcher connected to it, so nothing was sent. If your host says it changed, delete {1} and connect again.", target.Host.Trim(), KnownHostsPath));

    // ------------------------------------------------------------------
    // The two transports.
    // ------------------------------------------------------------------

    private sealed class SftpFiles : IRemoteFiles
    {
        private readonly SftpClient _client;

        public SftpFiles(HostedTarget target)
        {
            _client = new SftpClient(target.Host.Trim(), target.Port, target.User.Trim(), target.Password);
            // Without a timeout, an unreachable host would hold the background task until the
            // library's default gives up.
            _client.ConnectionInfo.Timeout = System.TimeSpan.FromSeconds(30);
            bool refused = false;
            // The refused flag lets a key mismatch be reported as Changed instead of the library's
            // generic connect failure.
            _client.HostKeyReceived += (_, e) => { e.CanTrust = Trusted(target, e.FingerPrintSHA256); refused = !e.CanTrust; };
            try { _client.Connect(); }
            catch { _client.Dispose(); if (refused) throw Changed(target); throw; }
        }

        /// <summary>
        /// Two round trips per check: one to see the path exists and one to read its type.
        /// </summary>
        public bool FileExists(string path) => _client.Exists(path) && !_client.Get(path).IsDirectory;
        public bool DirectoryExists(string path) => _client.Exists(path) && _client.Get(path).IsDirectory;
        public void CreateDirectory(string path) => _client.CreateDirectory(path);

        public void Upload(Stream content, string path) => _client.UploadFile(content, path, canOverride: true);

        public IReadOnlyList<string> List(string path) =>
            _client.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..").Select(f => f.Name).ToList();

        public void MakeExecutable(string path) => _client.ChangePermissions(path, 755);

        public string? ReadText(string path)
        {
            try { return _client.Exists(path) ? _client.ReadAllText(path) : null; }
            catch { return null; }
        }

        public void DeleteFile(string path) => _client.DeleteFile(path);

        public void Dispose()
        {
            if (_client.IsConnected) _client.Disconnect();
            _client.Dispose();
        }
    }

    private sealed class FtpFiles : IRemoteFiles
    {
        private readonly FtpClient _client;

        public FtpFiles(HostedTarget target, bool secure)
        {
            _client = new FtpClient(target.Host.Trim(), target.User.Trim(), target.Password, target.Port);
            _client.Config.ConnectTimeout = 30000;
            bool refused = false;
            if (secure)
            {
                // A host's certificate often does not match the address given for file access,
                // so one the system does not trust is taken the first time and then only as long
                // as it stays the same.
                _client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                _client.ValidateCertificate += (_, e) =>
                {
                    // The system's verdict is passed on, so a certificate with no policy errors
                    // replaces a remembered one instead of being refused.
                    e.Accept = Trusted(target, e.Certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256), e.PolicyErrors == System.Net.Security.SslPolicyErrors.None);
                    refused = !e.Accept;
                };
            }
            try { _client.Connect(); }
            catch { _client.Dispose(); if (refused) throw Changed(target); throw; }
        }

        public bool FileExists(string path) => _client.FileExists(path);
        /// <summary>
        /// "/" always counts as existing, so the home folder is never checked against the server.
        /// </summary>
        public bool DirectoryExists(string path) => path == "/" || _client.DirectoryExists(path);
        public void CreateDirectory(string path) => _client.CreateDirectory(path, force: true);

        public void Upload(Stream content, string path)
        {
            var status = _client.UploadStream(content, path, FtpRemoteExists.Overwrite, createRemoteDir: true);
            // A failed status is turned into an exception, so a refused file stops the upload
            // instead of being counted as uploaded.
            if (status == FtpStatus.Failed)
                throw new System.IO.IOException(Lang.S("The server refused {0}.", path));
        }

        public IReadOnlyList<string> List(string path) =>
            _client.GetListing(path).Select(i => i.Name).ToList();

        public void MakeExecutable(string path) => _client.Chmod(path, 755);

        public string? ReadText(string path)
        {
            try
            {
                if (!_client.FileExists(path)) return null;
                return _client.DownloadBytes(out var bytes, path) ? System.Text.Encoding.UTF8.GetString(bytes) : null;
            }
            catch { return null; }
        }

        public void DeleteFile(string path) => _client.DeleteFile(path);

        public void Dispose() => _client.Dispose();
    }
}
