// Puts the launcher in the Windows "Installed apps" list and, when asked,
// on the Start menu and a desktop. Everything works per user, so none of
// it needs an administrator.
//
// Installing copies the .exe to %LocalAppData%\Programs\MidgardPlusLauncher
// and points the uninstall entry and the shortcuts at that copy, not at
// wherever it happened to be run from. Plain Install adds no shortcuts.
using System.Diagnostics;
using Microsoft.Win32;

namespace MidgardPlusLauncher.Core;

public static class AppRegistration
{
    public const string AppName = "MidgardPlus Launcher";
    public const string Publisher = "SoldeTo";
    public const string SiteUrl = "https://midgardplus.example";

    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MidgardPlusLauncher";
    const string ExeName = "MidgardPlusLauncher.exe";

    // What the user chose, kept apart from the Windows uninstall entry.
    const string PrefsKey = @"Software\SoldeTo\MidgardPlusLauncher";

    public static string InstallDir =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "MidgardPlusLauncher");

    public static string InstalledExe => System.IO.Path.Combine(InstallDir, ExeName);

    /// <summary>
    /// Where the Start menu shortcut lives.
    /// </summary>
    public static string ShortcutPath => Shortcuts.PathFor(ShortcutPlace.StartMenu);

    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// The file this copy of the launcher was started from. Install copies
    /// this file, not whatever is sitting in the installed folder.
    /// </summary>
    public static string CurrentExe
    {
        get
        {
            // The path the process was started from, and the main module's
            // file when that is not known.
            var viaSystem = Environment.ProcessPath;
            // ProcessPath can be null. The final fallback of "" is what Install checks for before
            // copying.
            if (!string.IsNullOrEmpty(viaSystem)) return viaSystem;

            return Process.GetCurrentProcess().MainModule?.FileName ?? "";
        }
    }

    /// <summary>
    /// The version the installed .exe is carrying, or null when there is no
    /// installed copy or what is there is not this product.
    /// </summary>
    public static string? InstalledVersion
    {
        get
        {
            if (!File.Exists(InstalledExe)) return null;
            var info = LauncherCopies.ReadInfo(InstalledExe);
            return LauncherCopies.IsOurProduct(info) ? info.FileVersion : null;
        }
    }

    /// <summary>
    /// What a pinned icon should run, chosen from the installed copy and
    /// this one.
    /// </summary>
    public static string PreferredShortcutTarget =>
        Shortcuts.PreferredTarget(InstalledExe, InstalledVersion is not null, CurrentExe);

    /// <summary>
    /// Whether the first-launch offer has been answered, whether it was
    /// taken or declined. A declined offer has to stay declined.
    /// </summary>
    public static bool HasBeenOffered => PrefValue("OfferedInstall") is not null;

    public static void MarkOffered() => SetPref("OfferedInstall", 1, RegistryValueKind.DWord);

    /// <summary>
    /// Whether the one-time move has been offered for this copy. Kept per
    /// path so a copy somewhere else asks too.
    /// </summary>
    public static bool MoveOfferedFor(string exe) =>
        PrefValue("OfferedMoveFrom") is string offered && Shortcuts.SamePath(offered, exe);

    public static void MarkMoveOffered(string exe) =>
        SetPref("OfferedMoveFrom", exe, RegistryValueKind.String);

    /// <summary>
    /// Whether the window's "Installed mods" section is folded shut.
    /// Remembered, so a user who keeps it out of the way only has to do it
    /// once.
    /// </summary>
    public static bool InstalledModsFolded() =>
        (PrefValue("InstalledModsFolded") as int?) == 1;

    public static void FoldInstalledMods(bool folded) =>
        SetPref("InstalledModsFolded", folded ? 1 : 0, RegistryValueKind.DWord);

    /// <summary>
    /// The mod version the user has chosen to keep: empty when the newest
    /// is what they want.
    /// </summary>
    public static string HeldModVersion =>
        (PrefValue("HoldModVersion") as string ?? "").Trim();

    public static void HoldModVersion(string version) =>
        SetPref("HoldModVersion", (version ?? "").Trim(), RegistryValueKind.String);

    static object? PrefValue(string name)
    {
        // Any registry failure reads as an unset value, the same as never answered.
        try { using var k = Registry.CurrentUser.OpenSubKey(PrefsKey); return k?.GetValue(name); }
        catch { return null; }
    }

    static void SetPref(string name, object value, RegistryValueKind kind)
    {
        try { using var k = Registry.CurrentUser.CreateSubKey(PrefsKey); k?.SetValue(name, value, kind); }
        catch { /* an unwritable registry costs a question the next time through */ }
    }

    /// <summary>True when the Windows uninstall entry exists.</summary>
    public static bool IsRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKey);
            return key is not null;
        }
        catch { return false; }
    }

    public static bool RunningInstalled() =>
        Shortcuts.SamePath(CurrentExe, InstalledExe);

    /// <summary>
    /// Copies this launcher into the install folder, unless the installed
    /// copy is newer, and writes the Windows uninstall entry for it.
    /// Returns the installed .exe.
    /// </summary>
    public static string Install()
    {
        var here = CurrentExe;
        if (string.IsNullOrEmpty(here) || !File.Exists(here))
            throw new InvalidOperationException(Lang.S("Could not work out where this launcher is running from."));

        Directory.CreateDirectory(InstallDir);

        // An installed copy that is newer than this one is left as it is, so
        // opening an old download again does not downgrade it.
        if (!RunningInstalled() &&
            (InstalledVersion is null || !VersionOrder.IsNewer(InstalledVersion, Version)))
        {
            SelfUpdate.InstallCopy(here, InstalledExe);
        }

        long sizeKb = 0;
        // If the size cannot be read it stays 0, and EstimatedSize is then not written.
        try { sizeKb = new FileInfo(InstalledExe).Length / 1024; } catch { }

        // This is outside any try, so a registry failure here reaches the caller after the .exe
        // has already been copied.
        using var key = Registry.CurrentUser.CreateSubKey(RegKey);
        if (key is not null)
        {
            key.SetValue("DisplayName", AppName);
            // When the newer installed copy was left in place above, the entry shows that copy's
            // version, not this one's. InstalledVersion reads the file each time, so after a copy
            // it reports the new file.
            key.SetValue("DisplayVersion", InstalledVersion is { } installed && VersionOrder.IsNewer(installed, Version) ? installed : Version);
            key.SetValue("Publisher", Publisher);
            key.SetValue("DisplayIcon", $"{InstalledExe},0");
            key.SetValue("InstallLocation", InstallDir);
            // The path is quoted because the profile folder name may contain spaces.
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall-app");
            key.SetValue("QuietUninstallString", $"\"{InstalledExe}\" --uninstall-app --quiet");
            key.SetValue("URLInfoAbout", SiteUrl);
            key.SetValue("HelpLink", SiteUrl);
            // These DWORDs hide the Modify and Repair buttons in the Windows entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes and stored as a DWORD.
            if (sizeKb > 0) key.SetValue("EstimatedSize", (int)sizeKb, RegistryValueKind.DWord);
        }

        return InstalledExe;
    }

    /// <summary>
    /// Installs and adds a Start menu shortcut to the installed copy.
    /// Returns the installed .exe.
    /// </summary>
    public static string Register()
    {
        // Install always runs first, so the shortcut points at the installed copy, not at this
        // file.
        var exe = Install();
        Shortcuts.Add(ShortcutPlace.StartMenu, exe);
        return exe;
    }

    public static string AddShortcut(ShortcutPlace place)
    {
        var exe = Install();
        Shortcuts.Add(place, exe);
        return exe;
    }

    /// <summary>
    /// Replaces an older installed copy with this one, when this is not the
    /// installed copy, and updates the uninstall entry's version. The
    /// shortcuts are left as they are.
    ///
    /// The version that was replaced is returned, or null when nothing
    /// changed.
    /// </summary>
    public static string? UpgradeInstalledCopy()
    {
        try
        {
            // Nothing is replaced while an update feed is set.
            var feed = Environment.GetEnvironmentVariable(SelfUpdate.FeedOverrideVariable);
            if (!string.IsNullOrEmpty(feed)) return null;

            var was = InstalledVersion;
            // This only ever replaces an installed copy older than this one; it never creates one
            // where there is none.
            if (was is null || RunningInstalled() || !VersionOrder.IsNewer(Version, was)) return null;

            SelfUpdate.InstallCopy(CurrentExe, InstalledExe);
            SelfUpdate.Log($"installed copy was {was}, replaced with {Version} from {CurrentExe}");

            // When the entry is absent, key is null and no entry is created here.
            using var key = Registry.CurrentUser.OpenSubKey(RegKey, true);
            key?.SetValue("DisplayVersion", Version);

            // The old version in three parts, as the rest of this app writes one.
            return System.Version.TryParse(was, out var v) ? v.ToString(3) : was;
        }
        catch (Exception ex)
        {
            SelfUpdate.Log("could not bring the installed copy up to date: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Keeps the DisplayVersion on the same track as the exe: without this,
    /// a SelfUpdate leaves the Installed apps entry saying the old number.
    ///
    /// Only for the installed copy.
    /// </summary>
    public static void RefreshDisplayVersion()
    {
        try
        {
            // A copy run from anywhere else leaves the entry's version alone.
            if (!RunningInstalled()) return;
            using var key = Registry.CurrentUser.OpenSubKey(RegKey, true);
            if (key is not null && key.GetValue("DisplayVersion") as string != Version)
                key.SetValue("DisplayVersion", Version);
        }
        catch { /* purely cosmetic */ }
    }

    /// <summary>
    /// Removes the Windows entry and the Start menu and desktop shortcuts,
    /// and the installed copy when this is not it: a running copy cannot
    /// delete itself.
    /// </summary>
    public static void Unregister()
    {
        // Each removal has its own try, so one failure does not stop the rest. A missing entry is
        // not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, throwOnMissingSubKey: false); } catch { }

        try { Shortcuts.Remove(ShortcutPlace.StartMenu, ShortcutPlace.Desktop); } catch { }

        try
        {
            if (!RunningInstalled() && File.Exists(InstalledExe)) File.Delete(InstalledExe);
        }
        catch { /* in use, cannot be deleted */ }
    }
}
