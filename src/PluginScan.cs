using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MidgardPlusLauncher.Core;

/// <summary>A point-in-time read of `BepInEx/plugins` — the launcher's picture of what is there
/// right now.</summary>
public sealed class PluginScan
{
    public string Game { get; }
    public IReadOnlyList<InstalledPlugin> Plugins { get; }
    public bool HasBepInEx { get; }
    public bool HasJotunn { get; }
    public bool HasMidgardPlus { get; }

    private PluginScan(string game, IReadOnlyList<InstalledPlugin> plugins, bool bep, bool jot, bool mid)
    {
        Game = game;
        Plugins = plugins;
        HasBepInEx = bep;
        HasJotunn = jot;
        HasMidgardPlus = mid;
    }

    public InstalledPlugin? Find(string? fullName, string? name)
    {
        // The first match wins: folders come before loose DLLs, each group sorted by name.
        return Plugins.FirstOrDefault(p => p.Matches(fullName, name));
    }

    /// <summary>Scans `game`: every plugin folder, every loose DLL (enabled or disabled) directly in
    /// `plugins`, and whether Jotunn, BepInEx and MidgardPlus are installed.</summary>
    public static PluginScan Scan(string game)
    {
        var pluginsDir = Path.Combine(game, "BepInEx", "plugins");
        var list = new List<InstalledPlugin>();
        var jotOnDisk = false;
        if (Directory.Exists(pluginsDir))
        {
            foreach (var dir in Directory.GetDirectories(pluginsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                list.Add(ReadFolder(dir));
            // Some mods ship a bare DLL without a folder.
            foreach (var dll in Directory.GetFiles(pluginsDir)
                         .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || ModToggle.IsDisabledDll(f))
                         .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                // "X.dll.disabled" gives "X.dll", and so the stem "X".
                var bare = ModToggle.IsDisabledDll(dll)
                    ? Path.GetFileName(dll)[..^".disabled".Length]
                    : Path.GetFileName(dll);
                var stem = Path.GetFileNameWithoutExtension(bare);
                list.Add(new(dll, bare, false, null, null, "", new[] { stem }, false, stem.Equals("Jotunn", StringComparison.OrdinalIgnoreCase)));
            }
            // Recursive, so a Jotunn.dll nested in any mod folder counts. On an IO error the
            // locator decides instead.
            try { jotOnDisk = Directory.EnumerateFiles(pluginsDir, "Jotunn.dll", SearchOption.AllDirectories).Any(); }
            catch { jotOnDisk = ValheimLocator.JotunnInstalled(game); }
        }
        // MidgardPlus is detected by its installed version, not by the plugin list.
        return new(game, list, ValheimLocator.BepInExInstalled(game), jotOnDisk, ValheimLocator.InstalledModVersion(game) != null);
    }

    /// <summary>Name from manifest.json, else from the install marker's or the Thunderstore-shaped folder
    /// name (`Author-Name`), else the folder name. Version from the marker, then the manifest, then the DLL.
    /// Collects up to 20 distinct DLL names, disabled ones included.</summary>
    private static InstalledPlugin ReadFolder(string dir)
    {
        var folder = Path.GetFileName(dir);
        var marker = OtherModInstaller.ReadMarker(dir);
        string? manifestName = null, manifestVer = null, manifestDesc = null;
        try
        {
            var manifest = Path.Combine(dir, "manifest.json");
            if (File.Exists(manifest))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                var root = doc.RootElement;
                if (root.TryGetProperty("name", out var n)) manifestName = n.GetString();
                if (root.TryGetProperty("version_number", out var v)) manifestVer = v.GetString();
                if (root.TryGetProperty("description", out var d)) manifestDesc = d.GetString();
            }
        }
        catch { /* unreadable manifest — other sources carry on */ }

        List<string> dlls;
        try
        {
            dlls = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || ModToggle.IsDisabledDll(f))
                .Select(f => Path.GetFileNameWithoutExtension(ModToggle.IsDisabledDll(f) ? f[..^".disabled".Length] : f))
                .Where(n => n != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(20).ToList()!;
        }
        catch { dlls = new(); }
        // Needs at least one dash, so a plain "SomeMod" folder gets no full name.
        var thunderstore = Regex.IsMatch(folder, @"^[A-Za-z0-9_]+(-[A-Za-z0-9_]+)+$");

        var fullName = marker?.FullName ?? (thunderstore ? folder : null);
        // "Author-Some_Mod" without a manifest gives "Some_Mod", shown as "Some Mod".
        var name = manifestName
            ?? (fullName != null ? fullName[(fullName.LastIndexOf('-') + 1)..] : folder);
        var displayName = name.Replace('_', ' ');
        // A marker version counts only if it normalizes. The manifest version is then taken as it
        // stands, even if it would not normalize.
        var version = IsKnown(marker?.Version) ? marker!.Version : manifestVer ?? DllVersion(dir);
        return new(dir, displayName, true, fullName, version, manifestDesc ?? "", dlls, marker != null,
            folder.Equals("MidgardPlus", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsKnown(string? version) => Normalize(version) != null;

    /// <summary>Only a rooted version counts: "latest" and garbage are no version at all.</summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;
        var m = Regex.Match(raw, @"^\s*(\d+)\.(\d+)(?:\.(\d+))?");
        if (!m.Success) return null;
        var n = $"{m.Groups[1].Value}.{m.Groups[2].Value}." + (m.Groups[3].Success ? m.Groups[3].Value : "0");
        return n == "0.0.0" ? null : n;  // 0.0.0 is no version either
    }

    /// <summary>A mod without a manifest often has exactly one DLL whose assembly version carries the
    /// release. Several DLLs: no version from them (would be a gamble).</summary>
    public static string? DllVersion(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return null;
            // Two files are enough to tell whether there is more than one.
            var dlls = Directory.EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories).Take(2).ToList();
            if (dlls.Count != 1) return null;
            var info = FileVersionInfo.GetVersionInfo(dlls[0]);
            var v = Normalize(info.FileVersion) ?? Normalize(info.ProductVersion);
            return v == "1.0.0" ? null : v;   // "1.0.0" is the default placeholder, not a real release
        }
        catch { return null; }
    }

    /// <summary>Every flag an installed mod hits — by its names and its manifest text, one hit per rule.
    /// A core piece (MidgardPlus itself) hits none. Best first.</summary>
    public static IReadOnlyList<OverlapHit> Overlaps(InstalledPlugin p)
    {
        if (p.IsCore) return Array.Empty<OverlapHit>();
        return p.Names
            .SelectMany(n => Compatibility.FindOverlaps(new ModFacts(p.FullName, n, p.Description, Array.Empty<string>())))
            .GroupBy(h => h.Rule.Id).Select(g => g.OrderBy(h => h.Certainty).First()).OrderBy(h => h.Certainty).ToList();
    }
}
