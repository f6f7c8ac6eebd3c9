using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidgardPlusLauncher.Tests;

// Every test points the launcher's data folder (LocalApplicationData: XDG_DATA_HOME here) at a
// temporary folder, so nothing reads or writes the user's own files.
static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "midgardplus-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    // A new empty folder of its own.
    public static string Folder(string name = "t")
    {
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
}
