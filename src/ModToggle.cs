namespace MidgardPlusLauncher.Core;

/// <summary>Whether a mod is switched on: BepInEx skips a DLL renamed to <c>.dll.disabled</c>.</summary>
public static class ModToggle
{
    public const string DisabledSuffix = ".dll.disabled";

    public static bool IsDisabledDll(string path) =>
        Path.GetFileName(path).EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>A loose DLL is on unless its file is a disabled one; a folder is off only when it
    /// holds disabled DLLs and no live one.</summary>
    public static bool IsEnabled(InstalledPlugin plugin)
    {
        if (!plugin.IsFolder) return !IsDisabledDll(plugin.Path);
        if (!Directory.Exists(plugin.Path)) return true;
        var files = Directory.EnumerateFiles(plugin.Path, "*", SearchOption.AllDirectories).ToList();
        return !files.Any(IsDisabledDll) || files.Any(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
    }
}
