using System.IO.Compression;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidgardPlusLauncher.Tests;

// Every test points the launcher's data folder (LocalApplicationData: XDG_DATA_HOME here) at a
// temporary folder, so nothing reads or writes the user's own files.
static class TestData
{
    /// <summary>
    /// The process id keeps two test runs on one machine apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "midgardplus-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs before any test in the assembly, so the launcher never sees the
    /// user's real folders.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    // A new empty folder of its own.
    public static string Folder(string name = "t")
    {
        // Eight GUID characters keep folders distinct, so tests that all use "state.json" never
        // share one.
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Writes a file, making its folders, and returns its path.
    public static string Write(string folder, string relative, string text = "")
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // Reports at once, in order, unlike Progress<T>.
    public sealed class Steps : IProgress<InstallStep>
    {
        public readonly List<InstallStep> All = new();
        public void Report(InstallStep value) => All.Add(value);
    }

    // A zip at the path holding each (name, text) entry.
    public static string Zip(string path, params (string Name, string Text)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Disposing the archive at method exit writes the zip's directory, so the file is complete
        // before callers read it.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var w = new StreamWriter(archive.CreateEntry(name).Open())) w.Write(text);
        return path;
    }

    // A Thunderstore package entry as the catalogue holds it.
    public static ThunderstorePackage Package(string fullName, string version, params string[] dependencies) =>
        new(fullName[..fullName.LastIndexOf('-')], fullName[(fullName.LastIndexOf('-') + 1)..], version, "", $"https://thunderstore.io/package/download/{fullName.Replace('-', '/')}/{version}/",
            "", 0, DateTimeOffset.UnixEpoch, false, [], dependencies);

    // The folder the stand-in for the launcher's web servers (stubs/Sites, started by tests/run.sh) serves.
    public static string Sites =>
        Environment.GetEnvironmentVariable("MIDGARDPLUS_SITES_FOLDER") is { Length: > 0 } folder && Environment.GetEnvironmentVariable(ModInstaller.ThunderstoreOverrideVariable) is { Length: > 0 }
            ? folder
            : throw new InvalidOperationException("The stand-in for the launcher's web servers is not running: run the tests with tests/run.sh.");

    // A package zip the stand-in serves, with its manifest.json, and nothing else of that package.
    public static void Publish(string fullName, string version, params (string Name, string Text)[] entries) => Publish(fullName, version, [], "", entries);

    // The same, its manifest naming its dependencies and a category ("Modpacks" makes it a modpack).
    public static void Publish(string fullName, string version, string[] dependencies, string category, params (string Name, string Text)[] entries)
    {
        // The name is the part after the last dash, e.g. "ValheimModding-Jotunn" gives "Jotunn".
        var name = fullName[(fullName.LastIndexOf('-') + 1)..];
        // Each dependency becomes a quoted JSON string; none gives an empty array.
        var deps = string.Join(",", dependencies.Select(d => $"\"{d}\""));
        var categories = category.Length > 0 ? $"\"{category}\"" : "";
        // The zip is named full name, dash, version, e.g. "ValheimModding-Jotunn-2.30.0.zip". With
        // $$, single braces stay literal JSON.
        Zip(Path.Combine(Sites, $"{fullName}-{version}.zip"),
            entries.Append(("manifest.json", $$"""{"name":"{{name}}","version_number":"{{version}}","description":"{{name}} for tests","dependencies":[{{deps}}],"categories":[{{categories}}]}""")).ToArray());
    }

    // Empties the stand-in's folder.
    public static void Unpublish()
    {
        foreach (var file in Directory.GetFiles(Sites)) File.Delete(file);
    }

    // BepInEx, Jotunn and the given MidgardPlus release, as Thunderstore serves them.
    public static void PublishModSetup(string version = "1.5.0")
    {
        // Packages published by earlier tests are removed first so they cannot be served here.
        Unpublish();
        Publish("denikson-BepInExPack_Valheim", "5.4.2350", ("BepInExPack_Valheim/winhttp.dll", "loader"),
            ("BepInExPack_Valheim/doorstop_config.ini", "[General]\nenabled = true\n"), ("BepInExPack_Valheim/BepInEx/core/BepInEx.dll", "core"));
        Publish("ValheimModding-Jotunn", "2.30.0", ("plugins/Jotunn.dll", "jotunn"));
        PublishMidgardPlus(version);
    }

    /// <summary>
    /// The version is written into the DLL text, the settings and the changelog, so tests can tell
    /// which release landed.
    /// </summary>
    public static void PublishMidgardPlus(string version) =>
        Publish("SoldeTo-MidgardPlus", version, ("plugins/MidgardPlus/MidgardPlus.dll", "mod " + version),
            ("plugins/MidgardPlus/midgardplus-settings.json", $$"""{"version":"{{version}}","settings":[{"section":"1 - A","key":"Speed multiplier","type":"Single","default":"2"},{"section":"1 - A","key":"Compass","type":"Boolean","default":"true","vanilla":"false"}]}"""),
            ("CHANGELOG.md", $"# Changelog\n## v{version}\n- Added `Compass`\n"));
}
