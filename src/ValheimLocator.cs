using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// Finds the game install by scanning the Steam library folders from Steam's own manifest, falling
/// back to the known default install paths. Pure logic over injected path lookups so it is
/// unit-testable.
public static class ValheimLocator
{
    /// The folder names the game ships under, in priority order. WP-5A: a real dedicated-server
    /// install ships valheim_server.exe and NEVER valheim.exe, so either marker is recognised. An
    /// official install may have both side by side as separate Steam library folders.
    public static readonly string[] FolderNames = ["Valheim", "Valheim dedicated server", "valheim_server"];

    /// The Steam library roots, prioritised, then the known default install paths. The first
    /// client folder wins, else the first server folder.
    public static string? Find()
    {
        // Client folders are tried across every candidate before any server folder is considered.
        return Pick(Candidates(), IsClientFolder, IsServerFolder);
    }

    /// WP-5A: the auto-detect rule. A SERVER folder only counts when NO client markers exist
    /// anywhere in the scan — client companion files are the stronger signal, since a user who
    /// has one almost certainly wants it. Between two server folders the first scanned wins.
    public static string? Pick(IEnumerable<string> candidates, Func<string, bool> isClient, Func<string, bool> isServer)
    {
        // Materialised once because the list is walked twice, and Candidates is a lazy iterator
        // that hits the registry and disk.
        var all = candidates.ToList();
        foreach (var dir in all)
            if (isClient(dir)) return dir;
        foreach (var dir in all)
            if (isServer(dir)) return dir;
        return null;
    }

    public static bool IsValheimFolder(string dir) => IsClientFolder(dir) || IsServerFolder(dir);
    public static bool IsClientFolder(string dir) => !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "valheim.exe"));
    public static bool IsServerFolder(string dir) => !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "valheim_server.exe"));

    public static IEnumerable<string> Candidates()
    {
        var roots = new List<string>();
        var pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        // Added before the registry path, so it has the highest priority. A duplicate of SteamPath
        // is dropped by the seen set below.
        if (!string.IsNullOrEmpty(pf86)) roots.Add(Path.Combine(pf86, "Steam"));

        var steam = SteamPath();
        if (steam != null)
        {
            roots.Add(steam);
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf)) roots.AddRange(LibraryPaths(vdf));
        }

        // Candidates are only deduplicated here, never checked for existence; Pick does the
        // filtering.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            foreach (var name in FolderNames)
            {
                var candidate = Path.Combine(root, "steamapps", "common", name);
                if (seen.Add(candidate)) yield return candidate;
            }
        }
    }

    /// Library roots from Steam's libraryfolders.vdf (the "path" entries).
    private static IEnumerable<string> LibraryPaths(string vdf)
    {
        string[] lines;
        // An unreadable manifest yields no library roots rather than failing the whole scan.
        try { lines = File.ReadAllLines(vdf); } catch { yield break; }
        // Non-greedy, so only the first quoted value after "path" is captured.
        var pathRx = new Regex(@"""path""\s+""(.+?)""");
        foreach (var line in lines)
        {
            var m = pathRx.Match(line);
            // The manifest escapes backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary.
            if (m.Success) yield return m.Groups[1].Value.Replace(@"\\", @"\");
        }
    }

    private static string? SteamPath()
    {
        // The per-user key is tried first; the first non-blank SteamPath wins.
        foreach (var (root, subkey) in new[]
        {
            (Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam"),
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam")
        })
        {
            try
            {
                using var key = root.OpenSubKey(subkey);
                if (key?.GetValue("SteamPath") is string p && !string.IsNullOrWhiteSpace(p))
                    return p.Replace('/', '\\');
            }
            catch { }
        }
        return null;
    }

    public static string ConfigPath(string game) => Path.Combine(game, "BepInEx", "config", "midgardplus.cfg");
    public static string PluginDir(string game) => Path.Combine(game, "BepInEx", "plugins", "MidgardPlus");

    /// BepInEx is present when its preloader hook (winhttp.dll) sits next to the game exe AND the
    /// BepInEx runtime directory exists. Independent of whether the MidgardPlus mod is installed:
    /// the UI uses this to tell "BepInEx missing" apart from "mod missing".
    public static bool BepInExInstalled(string game)
        => File.Exists(Path.Combine(game, "winhttp.dll")) && Directory.Exists(Path.Combine(game, "BepInEx", "core"));

    /// Whether the Jotunn runtime (a dependency the launcher installs inside the same verified
    /// engine unit as the mod) is already in the plugins tree, whether the user placed it
    /// themselves or a previous version of this installer wrote it.
    public static bool JotunnInstalled(string game)
        => File.Exists(Path.Combine(game, "BepInEx", "plugins", "Jotunn.dll"));

    /// Where the installed engine version is recorded once a release with the version contract is
    /// applied. Lives inside the plugin folder so an uninstall sweeps it with everything else.
    public static string VersionMarker(string game) => Path.Combine(PluginDir(game), "installed-version.txt");

    /// What the local Midgard engine is, honestly (WC-17). The marker written at apply time wins;
    /// a dev-copied or pre-contract DLL falls back to its PE version resource; and a DLL that can
    /// prove neither answers "unknown" — never a placeholder scheme.
    public const string UnknownVersion = "unknown";

    public static string? InstalledModVersion(string game)
    {
        var dll = Path.Combine(PluginDir(game), "MidgardPlus.dll");
        // Null means no mod DLL at all, which is distinct from UnknownVersion for a DLL whose
        // version cannot be proven.
        if (!File.Exists(dll)) return null;
        try
        {
            var marker = VersionMarker(game);
            if (File.Exists(marker))
            {
                var v = File.ReadAllText(marker).Trim();
                // An empty marker falls through to the DLL's file version.
                if (v.Length > 0) return v;
            }
        }
        catch { }
        try
        {
            var fv = FileVersionInfo.GetVersionInfo(dll).FileVersion;
            if (!string.IsNullOrWhiteSpace(fv)) return fv.Trim();
        }
        catch { }
        return UnknownVersion;
    }
}
