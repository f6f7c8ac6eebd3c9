using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Installs and uninstalls Thunderstore mods that aren't the launcher's own bundle.
///
/// The path inside the zip is the rule: <c>plugins/</c> goes to <c>BepInEx/plugins/</c>,
/// <c>patchers/</c> goes to <c>BepInEx/patchers/</c>, <c>config/</c>, <c>core/</c> and
/// <c>monomod/</c> are skipped, and anything else lands in the mod's plugin folder.
/// Everything a mod installs is recorded in a marker file and undone on uninstall.
/// </summary>
public static class OtherModInstaller
{
    /// <summary>Where each of a zip entry's top-level directories goes.</summary>
    public enum FileTarget { Plugins, Patchers, Skip }

    /// <summary>What the launcher records about a mod it installed.</summary>
    public sealed record Marker(string FullName, string Version, DateTimeOffset InstalledAt, bool HasPatchers,
        int SkippedFiles, string? Pack = null, IReadOnlyList<string>? PackMods = null);

    /// <summary>
    /// Its presence is the launcher's proof of ownership; a folder without a file of exactly this
    /// name is treated as the player's own.
    /// </summary>
    public const string MarkerName = "installed-by-MidgardPlusLauncher.json";

    /// <summary>Where this mod's folder under plugins\, or null if the name can't be trusted.</summary>
    public static string? PluginFolderFor(string game, string fullName)
        => SafeChild(Path.Combine(game, "BepInEx", "plugins"), fullName);

    public static string? PatcherFolderFor(string game, string fullName)
        => SafeChild(Path.Combine(game, "BepInEx", "patchers"), fullName);

    // The one installer that writes from a name it doesn't control — Thunderstore's, and a
    // malicious fork's — so it's also the one that has to refuse "..".
    private static readonly Regex FullNameRx = new("^[A-Za-z0-9_]+(-[A-Za-z0-9_]+)+$");

    private static string? SafeChild(string parent, string fullName)
    {
        // The name needs at least one hyphen and only letters, digits and underscores, e.g.
        // "Team-Mod" passes while "Mod" and ".." fail.
        if (string.IsNullOrWhiteSpace(fullName) || !FullNameRx.IsMatch(fullName)) return null;

        // The part after the last hyphen, e.g. "Someone-MidgardPlus" gives "MidgardPlus"; that
        // name, a BepInExPack name, and the two exact packages are refused whatever the author
        // part is.
        var seg = fullName[(fullName.LastIndexOf('-') + 1)..];
        if (fullName.Equals(Compatibility.MidgardPlusFullName, StringComparison.OrdinalIgnoreCase)
            || fullName.Equals(Compatibility.JotunnFullName, StringComparison.OrdinalIgnoreCase)
            || seg.Equals("MidgardPlus", StringComparison.OrdinalIgnoreCase)
            || seg.StartsWith("BepInExPack", StringComparison.OrdinalIgnoreCase)) return null;

        // Second check after the regex: the resolved child must sit directly under the parent, one
        // segment deep, or null is returned.
        var root = Path.GetFullPath(parent);
        var child = Path.GetFullPath(Path.Combine(root, fullName));
        return string.Equals(Path.GetDirectoryName(child), root, StringComparison.OrdinalIgnoreCase)
            ? child : null;
    }

    /// <summary>
    /// Where one zip entry belongs, after an optional leading <c>BepInEx/</c>: the contents of
    /// <c>plugins/</c> and <c>patchers/</c> go to their folders, <c>config/</c>, <c>core/</c>
    /// and <c>monomod/</c> are skipped, and anything else goes to the plugin folder as it stands.
    /// </summary>
    public static (FileTarget Target, string Rel) Route(string entryPath)
    {
        // Backslashes become slashes and leading or trailing slashes are dropped before routing.
        var rel = entryPath.Replace('\\', '/').Trim('/');
        // "BepInEx/" is 8 characters; an entry with or without that prefix routes the same way.
        if (rel.StartsWith("BepInEx/", StringComparison.OrdinalIgnoreCase)) rel = rel[8..];
        if (rel.Length == 0) return (FileTarget.Skip, "");

        var slash = rel.IndexOf('/');
        var head = slash < 0 ? rel : rel[..slash];
        var rest = slash < 0 ? "" : rel[(slash + 1)..];

        if (slash >= 0)
        {
            switch (head.ToLowerInvariant())
            {
                // E.g. "BepInEx/plugins/Foo/Foo.dll" gives (Plugins, "Foo/Foo.dll"), the prefix
                // dropped.
                case "plugins":  if (rest.Length > 0) return (FileTarget.Plugins, rest); break;
                case "patchers": if (rest.Length > 0) return (FileTarget.Patchers, rest); break;
                // config, core and monomod are never copied into the mod's folders.
                case "config" or "core" or "monomod": return (FileTarget.Skip, rel);
                // Unknown top-level folders keep their whole path, e.g. "assets/x.png" lands at
                // "assets/x.png" in the mod's folder.
                default: return (FileTarget.Plugins, rel);
            }
            return (FileTarget.Skip, "");
        }

        // A file at the very top of the zip: a README, a changelog, the license.
        return (FileTarget.Plugins, rel);
    }

    /// <summary><c>thunderstore.io</c> and <c>hexium.gg</c>, exact host or a subdomain.</summary>
    public static bool TrustedHost(string host) =>
        new[] { "thunderstore.io", "hexium.gg" }.Any(h =>
            string.Equals(host, h, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    private static void CheckDownloadUrl(ThunderstorePackage p)
    {
        // Only an absolute https link on a trusted host passes; the host check matches
        // "cdn.thunderstore.io" but not "xthunderstore.io".
        if (!Uri.TryCreate(p.DownloadUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || !TrustedHost(uri.Host))
            throw new InvalidOperationException(
                Lang.S("{0} does not have a Thunderstore or Hexium download link.", p.FullName));
    }

    /// <summary>Downloads each package and installs it.</summary>
    public static async Task InstallAsync(string game, IReadOnlyList<ThunderstorePackage> order,
        IProgress<InstallStep> log, CancellationToken ct = default)
    {
        if (!ValheimLocator.BepInExInstalled(game))
            throw new InvalidOperationException(Lang.S(
                "BepInEx is not installed. Press Install MidgardPlus first."));

        var work = Path.Combine(Path.GetTempPath(), "midgardplus-mods-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        var downloader = new ModInstaller();
        try
        {
            foreach (var p in order)
            {
                // Checked per package, so a bad link here stops the loop after earlier packages
                // were already installed.
                CheckDownloadUrl(p);
                log.Report(new InstallStep(Lang.S("Downloading {0}", p.DisplayName), p.Version));
                var zip = await downloader.DownloadAsync(p.DownloadUrl, Path.Combine(work, p.FullName + ".zip"), ct);

                log.Report(new InstallStep(Lang.S("Installing {0}", p.DisplayName),
                    Lang.S("into BepInEx\\plugins\\{0}", p.FullName)));
                InstallFromZip(game, p.FullName, p.Version, zip);
            }
            log.Report(new InstallStep(Lang.S("Done"), Lang.Count(order.Count, "{0} mod installed", "{0} mods installed")));
        }
        finally
        {
            // A cleanup failure is swallowed so it can't hide the exception from the install
            // itself.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// Installs a Thunderstore modpack: the pack's own zip, then each of <paramref name="mods"/>
    /// marked as belonging to the pack, then the configs the pack ships.
    /// </summary>
    /// <param name="packMods">The mods the pack lists, recorded on the pack's marker; a marker
    /// with that list is what <see cref="UninstallPack"/> treats as a modpack.</param>
    public static async Task<PackInstallResult> InstallPackAsync(string game, ThunderstorePackage pack,
        IReadOnlyList<ThunderstorePackage> mods, IReadOnlyList<string> packMods,
        IProgress<InstallStep> log, CancellationToken ct = default)
    {
        if (!ValheimLocator.BepInExInstalled(game))
            throw new InvalidOperationException(Lang.S(
                "BepInEx isn't installed yet. Press Install MidgardPlus first."));

        // Every link is checked before anything is downloaded, so one bad link stops the pack
        // before any file is written.
        CheckDownloadUrl(pack);
        foreach (var m in mods) CheckDownloadUrl(m);

        var work = Path.Combine(Path.GetTempPath(), "midgardplus-pack-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        var downloader = new ModInstaller();
        try
        {
            log.Report(new InstallStep(Lang.S("Downloading {0}", pack.DisplayName), pack.Version));
            var packZip = await downloader.DownloadAsync(pack.DownloadUrl, Path.Combine(work, pack.FullName + ".zip"), ct);
            // The pack is installed with no pack of its own but with the list of its mods; that
            // list is what marks its marker as a modpack's.
            InstallFromZip(game, pack.FullName, pack.Version, packZip, pack: null, packMods);

            var installed = new List<string>();
            var n = 0;
            foreach (var m in mods)
            {
                n++;
                // Shown as e.g. "(2 of 5)" after the version.
                log.Report(new InstallStep(Lang.S("Downloading {0}", m.DisplayName), m.Version + Lang.S("   ({0} of {1})", n, mods.Count)));
                var zip = await downloader.DownloadAsync(m.DownloadUrl, Path.Combine(work, m.FullName + ".zip"), ct);

                log.Report(new InstallStep(Lang.S("Installing {0}", m.DisplayName),
                    Lang.S("into BepInEx\\plugins\\{0}", m.FullName)));
                // Each mod's marker names the pack, which is how PackMembers finds it for
                // UninstallPack.
                InstallFromZip(game, m.FullName, m.Version, zip, pack: pack.FullName);
                installed.Add(m.FullName);
            }

            log.Report(new InstallStep(Lang.S("Copying the pack's configs"), pack.DisplayName));
            // ModInstaller's extractor, not InstallFromZip's: that one routes config/ away.
            var packDir = ModInstaller.Extract(packZip, Path.Combine(work, "pack"));
            // The current time names the backup folder for configs this pack replaces.
            var config = CopyPackConfigs(game, pack.FullName, packDir, DateTime.Now);

            log.Report(new InstallStep(Lang.S("Done"), Lang.Count(installed.Count, "{0} mod installed", "{0} mods installed")));
            return new PackInstallResult(installed, config);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// The folder inside <c>BepInEx/config/</c> that holds the configs a pack replaced.
    /// <para>The pack's name is sanitised because it becomes part of a folder name.</para>
    /// </summary>
    public static string PackBackupFolderName(string packFullName, DateTime when) =>
        "_backup-"
        + new string(packFullName.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray())
        + "-" + when.ToString("yyyyMMdd-HHmmss");

    /// <summary>
    /// Whether a config file belongs to MidgardPlus. An existing one is never overwritten by a
    /// pack's config.
    /// </summary>
    public static bool IsMidgardPlusConfig(string fileName) =>
        Path.GetFileName(fileName).Contains("MidgardPlus", StringComparison.OrdinalIgnoreCase);

    /// <summary><paramref name="extractedRoot"/> is <see cref="ModInstaller.Extract"/>'s output.</summary>
    /// <remarks>Copies every file under the pack's <c>config/</c> (or <c>BepInEx/config/</c>) into
    /// <c>BepInEx/config/</c>. A file it replaces is first copied to a backup folder; identical
    /// files and existing MidgardPlus configs are left as they are.</remarks>
    public static PackConfigResult CopyPackConfigs(string game, string packFullName, string extractedRoot, DateTime when)
    {
        var configDir = Path.GetFullPath(Path.Combine(game, "BepInEx", "config"));
        var incoming = new List<(string Src, string Rel, string Dest)>();
        var skipped = new List<string>();
        var unchanged = 0;
        foreach (var src in Directory.GetFiles(extractedRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(extractedRoot, src).Replace('\\', '/');
            if (rel.StartsWith("BepInEx/", StringComparison.OrdinalIgnoreCase)) rel = rel[8..];
            // "config/" is 7 characters, so this keeps only entries with something after it;
            // rel[7..] below is then the path inside config.
            if (!rel.StartsWith("config/", StringComparison.OrdinalIgnoreCase) || rel.Length <= 7) continue;

            var sub = rel[7..].Replace('/', Path.DirectorySeparatorChar);
            var dest = Path.GetFullPath(Path.Combine(configDir, sub));
            // Same containment rule as plugin files; a config entry that resolves outside
            // BepInEx/config is silently ignored.
            if (!dest.StartsWith(configDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;

            if (File.Exists(dest))
            {
                // Only an existing MidgardPlus config is protected; one that doesn't exist yet is
                // copied like any other.
                if (IsMidgardPlusConfig(dest)) { skipped.Add(sub); continue; }
                // An identical existing file is counted as unchanged and neither backed up nor
                // rewritten.
                if (SameBytes(src, dest)) { unchanged++; continue; }
            }
            incoming.Add((src, sub, dest));
        }

        string? backup = null;
        // Built before the copy loop below and fully backed up first, because once the new files
        // are copied every destination exists and the replaced files could no longer be told apart
        // from new ones.
        var toBackUp = incoming.Where(x => File.Exists(x.Dest)).ToList();
        if (toBackUp.Count > 0)
        {
            // The backup folder sits inside BepInEx/config; its name has one-second resolution, so
            // two runs in the same second share it and later copies overwrite earlier ones.
            backup = Path.Combine(configDir, PackBackupFolderName(packFullName, when));
            foreach (var (_, sub, dest) in toBackUp)
            {
                var back = Path.Combine(backup, sub);
                Directory.CreateDirectory(Path.GetDirectoryName(back)!);
                File.Copy(dest, back, overwrite: true);
            }
        }
        foreach (var (src, _, dest) in incoming)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(src, dest, overwrite: true);
        }
        // New files are the incoming ones that had nothing to replace, e.g. 5 incoming with 2
        // backed up gives 3 new.
        return new PackConfigResult(incoming.Count - toBackUp.Count, toBackUp.Count, unchanged, backup, skipped);
    }

    private static bool SameBytes(string a, string b)
    {
        try
        {
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            // Sizes are compared first so files of different length are never read; any read error
            // counts as different, so the file is backed up and replaced.
            return fa.Length == fb.Length
                && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return false; }
    }

    /// <summary>
    /// Installs one mod from a zip, writes its marker, and returns that marker.
    /// </summary>
    /// <remarks>
    /// If <c>BepInEx/plugins/&lt;fullName&gt;</c> already exists it must carry the launcher's
    /// marker; it is then uninstalled first, and its pack and pack list carry over unless new
    /// ones are given. A folder without a marker is the player's own and is left untouched.
    /// </remarks>
    /// <param name="pack">The modpack this mod was installed with, or null.</param>
    /// <param name="packMods">The mods listed by the modpack this zip is, or null.</param>
    public static Marker InstallFromZip(string game, string fullName, string version,
        string zipPath, string? pack = null, IReadOnlyList<string>? packMods = null)
    {
        var root = PluginFolderFor(game, fullName)
            ?? throw new InvalidOperationException(Lang.S("{0} cannot be installed safely.", fullName));
        var patchersRoot = PatcherFolderFor(game, fullName);

        if (Directory.Exists(root))
        {
            var existing = ReadMarker(root)
                ?? throw new InvalidOperationException(Lang.S(
                    "BepInEx\\plugins\\{0} already exists and was not installed by the launcher, so it was left alone.", fullName));
            // Read before Uninstall deletes the old marker, so reinstalling or updating a mod
            // keeps its pack and pack list unless the caller passes new ones.
            pack ??= existing.Pack;
            packMods ??= existing.PackMods;
            Uninstall(game, root);
        }

        var extract = Path.Combine(Path.GetTempPath(), "midgardplus-mod-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            var dir = ModInstaller.Extract(zipPath, extract);
            var skipped = 0;
            var hasPatchers = false;

            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                var (target, rel) = Route(Path.GetRelativePath(dir, f));
                var outRoot = target switch
                {
                    FileTarget.Plugins => root,
                    FileTarget.Patchers => patchersRoot,
                    _ => null
                };
                if (outRoot is null) { skipped++; continue; }

                // Entry names are untrusted: a Thunderstore file can be named ..\..\something.
                var dest = Path.GetFullPath(Path.Combine(outRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator keeps a sibling such as "Foo-BarX" from passing as inside
                // "Foo-Bar"; entries that escape are counted as skipped, not copied.
                if (!dest.StartsWith(outRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                { skipped++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Two entries that route to the same path, e.g. "a.dll" and "plugins/a.dll",
                // overwrite each other; the one copied last wins.
                File.Copy(f, dest, overwrite: true);
                // Set only when a file was actually copied to patchers; Uninstall removes the
                // patcher folder only when this is recorded.
                hasPatchers |= target == FileTarget.Patchers;
            }

            // Created even when no file was routed to plugins, because the marker in this folder
            // is what later proves the launcher owns it.
            Directory.CreateDirectory(root);
            var marker = new Marker(fullName, version, DateTimeOffset.Now, hasPatchers, skipped, pack, packMods);
            File.WriteAllText(Path.Combine(root, MarkerName),
                JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
            return marker;
        }
        finally
        {
            try { Directory.Delete(extract, true); } catch { }
        }
    }

    public static Marker? ReadMarker(string folder)
    {
        try
        {
            var file = Path.Combine(folder, MarkerName);
            // Any read or parse failure gives null, which every caller treats as "not installed by
            // the launcher", so a damaged marker leaves that folder untouchable.
            return File.Exists(file) ? JsonSerializer.Deserialize<Marker>(File.ReadAllText(file)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Stamps an already-installed mod's marker with <paramref name="pack"/>, and says whether
    /// it did.
    ///
    /// Only fills in a mod that doesn't already have a pack. False if the mod isn't there, its
    /// marker is missing or unreadable, it already names a pack, or the marker can't be written.
    /// </summary>
    public static bool AdoptIntoPack(string game, string fullName, string pack)
    {
        var root = PluginFolderFor(game, fullName);
        if (root is null || !Directory.Exists(root)) return false;
        var m = ReadMarker(root);
        // Never replaces a pack a mod already belongs to, so a mod belongs to at most one pack.
        if (m is null || m.Pack is not null) return false;
        try
        {
            File.WriteAllText(Path.Combine(root, MarkerName),
                JsonSerializer.Serialize(m with { Pack = pack }, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch { return false; }
    }

    /// <summary>True when <paramref name="latest"/> is a newer release of the same mod.</summary>
    public static bool IsUpdate(InstalledPlugin p, ThunderstorePackage? latest) =>
        latest != null && p.InstalledByLauncher
        && PluginScan.IsKnown(p.Version) && p.FullName != null
        && string.Equals(p.FullName, latest.FullName, StringComparison.OrdinalIgnoreCase)
        && VersionOrder.IsNewer(latest.Version, p.Version);

    /// <summary>
    /// Removes a mod's folder — and its patcher folder, if its marker records one.
    ///
    /// Only ever removes folders the launcher wrote: the mod's own plugin folder and its own
    /// patcher folder. Nothing here checks what depends on the mod.
    /// </summary>
    public static void Uninstall(string game, string folder)
    {
        var marker = ReadMarker(folder)
            ?? throw new InvalidOperationException(Lang.S(
                "That folder was not installed by the launcher, so it was left alone."));

        // A marker could name anyone's folder: only the mod's own slot is ever removed.
        var owned = PluginFolderFor(game, marker.FullName);
        // PluginFolderFor returns a full path, so both sides are normalised; a marker copied into
        // some other folder fails here because its name points at a different slot.
        if (owned == null || !string.Equals(Path.GetFullPath(folder), owned, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Lang.S(
                "That folder is not where the launcher installs mods, so it was left alone."));

        if (marker.HasPatchers)
        {
            var ours = PatcherFolderFor(game, marker.FullName);
            if (ours != null && Directory.Exists(ours))
                Directory.Delete(ours, true);
        }
        Directory.Delete(owned, true);
    }

    /// <summary>Installed mods that came in with the pack <paramref name="packFullName"/>.</summary>
    public static IReadOnlyList<(string Folder, Marker Marker)> PackMembers(string game, string packFullName)
    {
        var plugins = Path.Combine(game, "BepInEx", "plugins");
        var list = new List<(string, Marker)>();
        if (!Directory.Exists(plugins)) return list;

        foreach (var sub in Directory.GetDirectories(plugins))
        {
            var m = ReadMarker(sub);
            // A mod with no pack has a null Pack and never matches; folders without a readable
            // marker are passed over.
            if (m is not null && string.Equals(m.Pack, packFullName, StringComparison.OrdinalIgnoreCase))
                list.Add((sub, m));
        }
        return list;
    }

    /// <summary>
    /// Removes a modpack and every mod whose marker names it as its pack, then the pack
    /// itself. Returns the removed mods' names, so the caller can say what went.
    /// </summary>
    public static IReadOnlyList<string> UninstallPack(string game, string packFolder)
    {
        var m = ReadMarker(packFolder)
            ?? throw new InvalidOperationException(Lang.S(
                "That folder was not installed by the launcher, so it was left alone."));

        // Only a modpack's marker carries the list of its mods.
        if (m.PackMods == null)
            throw new InvalidOperationException(Lang.S("{0} isn't a modpack.", m.FullName));

        var removed = new List<string>();
        // Members go before the pack; if one Uninstall throws, the remaining members and the pack
        // itself stay installed.
        foreach (var (folder, mm) in PackMembers(game, m.FullName))
        {
            Uninstall(game, folder);
            removed.Add(mm.FullName);
        }
        Uninstall(game, packFolder);
        return removed;
    }
}
