using System.IO;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Tidying up the spare copies of the launcher that older builds left behind.
///
/// The running copy and the stable copy are never deleted.
/// </summary>
public static class LauncherCopies
{
    /// <summary>The user's Downloads folder.</summary>
    public static string DownloadsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>The launcher's own folder in %LOCALAPPDATA%.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidgardPlusLauncher");

    /// <summary>The folders that are swept for leftover copies.</summary>
    public static string[] OwnFolders => [AppRegistration.InstallDir, DataDir];

    /// <summary>
    /// For example, "MidgardPlusLauncher-1.2.3-beta.exe" matches, while "MidgardPlusLauncher-1.exe"
    /// does not, because a version needs two to four numeric parts.
    /// </summary>
    private static readonly Regex OldCopyName = new(
        // Versioned copies ("-1.2.3", optionally followed by a tag), Windows'
        // " (1)" names for a clash, and ".old" / ".new" / ".bak" leftovers.
        @"^MidgardPlusLauncher(-\d+(\.\d+){1,3}(-[A-Za-z0-9]+)?| \(\d+\)|\.old|\.new|\.bak)\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // The staging folders: "update", "updates" and "launcher-<version>".
    private static readonly Regex UpdateFolderName = new(
        @"^(update|updates|launcher-\d+(\.\d+){1,3})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsOldCopyName(string fileName) =>
        OldCopyName.IsMatch(Path.GetFileName(fileName));

    /// <summary>
    /// Without the trim, a path ending in a separator would give an empty name and never match.
    /// </summary>
    public static bool IsUpdateFolderName(string name) =>
        UpdateFolderName.IsMatch(Path.GetFileName(name.TrimEnd('\\', '/')));

    /// <summary>
    /// Whether a file's version info says it is this launcher. A name alone
    /// does not identify a copy, so that is how a match is confirmed.
    /// </summary>
    public static bool IsOurProduct(ExeInfo info) =>
        info is not null &&
        (info.ProductName.Trim().Equals("MidgardPlus Launcher", StringComparison.OrdinalIgnoreCase) ||
         info.CompanyName.Trim().Equals("SoldeTo", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether this copy should be deleted when leftovers are cleaned up: it
    /// has an old copy's name, is neither the running nor the stable copy, is
    /// this launcher and is not newer than the running build.
    /// </summary>
    public static bool ShouldDelete(
        string path,
        ExeInfo? info,
        string? runningExe,
        string? stableExe,
        string currentVersion) =>
        IsOldCopyName(path) &&
        !Shortcuts.SamePath(path, runningExe) &&
        !Shortcuts.SamePath(path, stableExe) &&
        IsOurProduct(info!) &&
        !VersionOrder.IsNewer(info!.FileVersion, currentVersion);

    /// <summary>
    /// Which files in the given folders, and in their staging folders, carry
    /// an old copy's name. A folder that cannot be read is skipped.
    /// </summary>
    public static List<string> Candidates(IEnumerable<string> folders)
    {
        var found = new List<string>();
        foreach (var folder in folders)
            try
            {
                if (!Directory.Exists(folder)) continue;
                // The wildcard only narrows the listing, and the regex makes the real decision.
                // The plain "MidgardPlusLauncher.exe" never matches the regex, so it is never a
                // candidate.
                found.AddRange(Directory.EnumerateFiles(folder, "MidgardPlusLauncher*.exe").Where(IsOldCopyName));
                // Only one level of staging folders is searched, and nested folders inside them
                // are not.
                foreach (var sub in Directory.EnumerateDirectories(folder).Where(IsUpdateFolderName))
                    found.AddRange(Directory.EnumerateFiles(sub, "MidgardPlusLauncher*.exe").Where(IsOldCopyName));
            }
            catch { }

        return found;
    }

    /// <summary>
    /// Deletes old launcher copies and empty staging folders, and returns the
    /// copies it removed.
    ///
    /// Failures are swallowed: a file that is in use stays until the next launch.
    /// </summary>
    public static List<string> Clean(
        IEnumerable<string> folders,
        string? runningExe,
        string? stableExe,
        string currentVersion,
        Func<string, ExeInfo?>? read = null)
    {
        read ??= ReadInfo;
        // The folders are walked twice, so they are materialised once to keep a one-shot sequence
        // from being used up.
        var list = folders.ToList();
        var removed = new List<string>();
        foreach (var path in Candidates(list))
        {
            // A file whose version info cannot be read gets null here, which IsOurProduct rejects,
            // so the file is kept rather than deleted on its name alone.
            if (!ShouldDelete(path, read(path), runningExe, stableExe, currentVersion)) continue;
            try { File.Delete(path); removed.Add(path); } catch { /* and try again next time */ }
        }

        // This runs after the deletions, so a staging folder emptied by this pass is removed in
        // the same launch. Directory.Delete without recursion throws on a non-empty folder, and
        // the catch keeps it.
        foreach (var folder in list.Where(Directory.Exists))
            try
            {
                // ToList finishes the listing before any folder is deleted from it.
                foreach (var sub in Directory.EnumerateDirectories(folder).Where(IsUpdateFolderName).ToList())
                    if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
            }
            catch { }

        return removed;
    }

    public static ExeInfo? ReadInfo(string path)
    {
        try
        {
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // Missing fields become empty strings, so IsOurProduct can trim them without null
            // checks.
            return new(v.ProductName ?? "", v.CompanyName ?? "", v.FileVersion ?? "");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a launcher file should be deleted after it has been moved: only
    /// when it sits directly in the Downloads folder.
    /// </summary>
    public static bool DeleteAfterMove(string exe, string downloadsDir) =>
        Shortcuts.IsLauncherExe(exe) && Path.GetDirectoryName(exe) is { } dir && Shortcuts.SamePath(dir, downloadsDir);

    /// <summary>
    /// A one-sentence summary of the clean-up and the shortcut repair, in the
    /// user's language. Placeholders rather than concatenated fragments, so a
    /// language can put them where it needs them.
    /// </summary>
    public static string Summary(int copiesRemoved, IReadOnlyList<ShortcutPlace> fixedPlaces)
    {
        // Zero gives an empty clause, so only the shortcut part, if any, is used.
        var copies = copiesRemoved switch
        {
            0 => "",
            1 => Lang.Count(1, "cleaned up {0} old launcher copy", "cleaned up {0} old launcher copies"),
            _ => Lang.Count(copiesRemoved, "cleaned up {0} old launcher copy", "cleaned up {0} old launcher copies"),
        };

        var fixedHere = "";
        if (fixedPlaces.Count > 0)
        {
            var names = fixedPlaces.Select(p => Lang.T("shortcut.place." + p)).ToList();
            // Three places come out as "A, B and C", with the connective taken from the language
            // table.
            var joined = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + Lang.S(" and ") + names[^1];
            fixedHere = names.Count == 1
                ? Lang.S("fixed your {0} shortcut", joined)
                : Lang.S("fixed your {0} shortcuts", joined);
        }

        var joinedSummary = copies.Length > 0 && fixedHere.Length > 0 ? copies + Lang.S(" and ") + fixedHere : copies + fixedHere;
        // The result is capitalised and ends with a full stop. When nothing was removed or fixed,
        // it is an empty string.
        return joinedSummary.Length == 0 ? "" : char.ToUpperInvariant(joinedSummary[0]) + joinedSummary[1..] + ".";
    }

    /// <summary>How the running copy compares with the installed one.</summary>
    public static CopyPlan Plan(
        string? currentExe,
        string? installedExe,
        string? installedVersion,
        string currentVersion)
    {
        // The path check comes first, so running the installed copy wins whatever the versions
        // say.
        if (Shortcuts.SamePath(currentExe, installedExe)) return CopyPlan.RunningInstalled;
        if (installedVersion is null) return CopyPlan.NotInstalled;
        if (VersionOrder.IsNewer(currentVersion, installedVersion)) return CopyPlan.InstalledIsOlder;
        if (VersionOrder.IsNewer(installedVersion, currentVersion)) return CopyPlan.InstalledIsNewer;
        // Neither version is newer than the other, so they count as the same.
        return CopyPlan.InstalledIsSame;
    }
}

/// <summary>
/// One published launcher release.
/// </summary>
public sealed record LauncherRelease(
    string Version,
    string Sha256,
    string Url,
    string? Notes,
    DateTimeOffset? Published);

/// <summary>
/// The few facts about a mod, taken once from its catalogue entry and then
/// used as plain values.
/// </summary>
public sealed record ModFacts(
    string FullName,
    string Name,
    string Description,
    IReadOnlyList<string> Categories)
{
    public static ModFacts From(ThunderstorePackage p) =>
        new(p.FullName, p.Name, p.Description, p.Categories);
}
