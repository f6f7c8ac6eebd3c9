using System.IO;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// The launcher's shortcuts live in several Windows places: a Start-menu entry, a desktop icon, a taskbar pin and a Start pin.
/// Windows copies a shortcut when you move it or when a name is taken, so "MidgardPlus Launcher - Shortcut (2).lnk" and
/// "MidgardPlusLauncher - Copy.lnk" turn up, and those copies are recognised as ours too.
/// </summary>
public static class Shortcuts
{
    // Windows adds these when a shortcut is copied or when its name is taken
    // (" - Shortcut", " - Shortcut (3)", " - Copy (2)", " (2)"), a user can type the same suffix.
    static readonly Regex OurLinkName = new("^MidgardPlus ?Launcher( \\(\\d+\\)| - (Shortcut|Copy))*\\.lnk$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Any exe whose name starts with MidgardPlusLauncher counts as a launcher.
    static readonly Regex LauncherExeName = new(@"^MidgardPlusLauncher[^\\/]*\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the file name is tested, so the folder never matters. "MidgardPlus Launcher.lnk",
    /// "MidgardPlusLauncher - Copy.lnk" and "MidgardPlus Launcher - Shortcut (2).lnk" all match,
    /// and the suffixes may repeat in any order.
    /// </summary>
    public static bool IsOurLinkName(string path) => OurLinkName.IsMatch(Path.GetFileName(path));

    /// <summary>
    /// A null or empty target is never a launcher. Otherwise only the file name counts, so a
    /// launcher exe in any folder qualifies.
    /// </summary>
    public static bool IsLauncherExe(string path) => !string.IsNullOrEmpty(path) && LauncherExeName.IsMatch(Path.GetFileName(path));

    /// <summary>
    /// Yes when the link carries our name and points at a launcher.
    /// </summary>
    public static bool IsOurs(string linkPath, string target) => IsOurLinkName(linkPath) && IsLauncherExe(target);

    public const string LinkName = "MidgardPlus Launcher.lnk";
    public const string Description = "Install, configure and launch MidgardPlus for Valheim";

    /// <summary>The four places, in the order they are checked.</summary>
    public static readonly ShortcutPlace[] AllPlaces =
        [ShortcutPlace.StartMenu, ShortcutPlace.Desktop, ShortcutPlace.Taskbar, ShortcutPlace.StartPins];

    /// <summary>
    /// Any value that is not StartMenu, Desktop or Taskbar lands in the Start pin folder. Both pin
    /// folders sit under the roaming AppData "User Pinned" folder.
    /// </summary>
    public static string Folder(ShortcutPlace place)
    {
        var pins = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var user = Path.Combine(pins, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned");
        return place switch
        {
            ShortcutPlace.StartMenu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
            ShortcutPlace.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ShortcutPlace.Taskbar => Path.Combine(user, "TaskBar"),
            _ => Path.Combine(user, "StartMenu"),
        };
    }

    /// <summary>
    /// This is always the name without suffixes. Copies are only ever found through OurLinkFiles.
    /// </summary>
    public static string PathFor(ShortcutPlace place) => Path.Combine(Folder(place), LinkName);

    /// <summary>The place's name in a sentence.</summary>
    public static string PlaceName(ShortcutPlace place) => place switch
    {
        ShortcutPlace.StartMenu => "Start menu",
        ShortcutPlace.Desktop => "desktop",
        ShortcutPlace.Taskbar => "taskbar",
        _ => "Start pin",
    };

    /// <summary>The installed launcher when it is there, else the running one.</summary>
    public static string PreferredTarget(string installedExe, bool installedExists, string currentExe) =>
        installedExists ? installedExe : currentExe;

    /// <summary>
    /// Paths are compared case-insensitively after both are made full, so relative paths resolve
    /// against the current directory. A path that cannot be resolved makes this false, so it counts
    /// as a different file.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Reads where a link points, or, when <paramref name="newTarget"/> is given, points the link at it and saves it.
    /// Needs Windows Script Host for the WScript.Shell object.
    /// </summary>
    static string? UseLink(string linkPath, string? newTarget)
    {
        // This throws before any COM object exists. TryRead turns the throw into null, while Write
        // and Add pass it on to their caller.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException(Lang.S("Windows Script Host is turned off on this PC, so the launcher can't make shortcuts."));
        object? shell = null, link = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            // A null shell or link comes back as a null target, which Read turns into an empty
            // one.
            if (shell == null) return null;
            // The object may come back as the shell's own class rather than the advertised interface,
            // InvokeMember on the Type reaches, and sets, every property of an object's real class.
            link = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
            if (link == null) return null;
            var linkType = link.GetType();
            if (newTarget != null)
            {
                // Target, working folder and icon all come from the one exe.
                linkType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { newTarget });
                // A target with no folder part gets an empty working folder.
                linkType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(newTarget) ?? "" });
                // ",0" picks the first icon inside the exe.
                linkType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { newTarget + ",0" });
                linkType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Description });
                // CreateShortcut only builds the object in memory. Nothing reaches the disk until
                // Save.
                linkType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
                return newTarget;
            }
            return linkType.InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null) as string;
        }
        finally
        {
            // This also runs when a call above throws, so both COM objects are released on every
            // path.
            if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
            if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }

    public static LinkInfo? TryRead(string linkPath)
    {
        try { return Read(linkPath); }
        catch { return null; } // An unreadable link is not ours to report on.
    }

    public static LinkInfo? Read(string linkPath)
    {
        // A missing link file gives null, not an exception.
        if (!File.Exists(linkPath)) return null;
        string target = UseLink(linkPath, null) ?? "";
        // An empty target is never looked up on disk and always reads as gone.
        bool exists = target.Length > 0 && File.Exists(target);
        string? version = null;
        // The version is best effort. It stays null when the exe has none or cannot be read.
        if (exists) try { version = System.Diagnostics.FileVersionInfo.GetVersionInfo(target).FileVersion; } catch { }
        return new LinkInfo(linkPath, target, exists, version);
    }

    public static void Write(string linkPath, string target)
    {
        string? folder = Path.GetDirectoryName(linkPath);
        // A bare file name has no folder part, so nothing is created for it.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        UseLink(linkPath, target);
    }

    /// <summary>
    /// Puts a shortcut in one place and repoints the other launcher links in that folder at the same target.
    /// </summary>
    public static void Add(ShortcutPlace place, string target)
    {
        // The link with our own name is rewritten even when it already points at the target.
        Write(PathFor(place), target);
        // The copies are left where they are and only repointed.
        foreach (var copy in OurLinkFiles(Folder(place)))
        {
            // Skip the link that was just written.
            if (SamePath(copy, PathFor(place))) continue;
            var info = TryRead(copy);
            // Only copies that point at some other launcher exe are repointed. Copies aimed at
            // anything else keep their target. A failed read is skipped, but a failed write throws
            // out of Add.
            if (info != null && IsLauncherExe(info.Target) && !SamePath(info.Target, target)) Write(copy, target);
        }
    }

    /// <summary>Removes the launcher's own shortcuts in the given places and any copies Windows made of them. Returns how many files went.</summary>
    public static int Remove(params ShortcutPlace[] places)
    {
        // Only files actually deleted are counted.
        int removed = 0;
        foreach (var place in places)
            foreach (var link in OurLinkFiles(Folder(place)))
                try
                {
                    // Read rather than TryRead, so any failure falls to the catch below and only
                    // this link is skipped.
                    var info = Read(link);
                    // A link with our name whose target is not a launcher exe is kept.
                    if (info != null && IsLauncherExe(info.Target)) { File.Delete(link); removed++; }
                }
                catch { /* Leave a link we cannot read alone. */ }
        return removed;
    }

    /// <summary>Our links in one folder, the one with our own name first.</summary>
    public static IEnumerable<string> OurLinkFiles(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return [];
            // OrderBy is stable, so the copies keep the enumeration order behind the link with our
            // own name. ToList runs the enumeration here, so a folder error is caught here and
            // never reaches the caller.
            return Directory.EnumerateFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly)
                .Where(IsOurLinkName)
                .OrderBy(p => Path.GetFileName(p).Equals(LinkName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// The first of our links in that place that points at a launcher, the one with our own name first, else any copy.
    /// </summary>
    public static LinkInfo? Find(ShortcutPlace place)
    {
        foreach (var link in OurLinkFiles(Folder(place)))
        {
            var info = TryRead(link);
            if (info != null && IsLauncherExe(info.Target)) return info;
        }
        return null;
    }

    /// <summary>
    /// Where one link stands next to <paramref name="preferred"/>: a copy with no version or an older one than
    /// <paramref name="currentVersion"/> is OldCopy, any other copy is OtherCopy.
    /// </summary>
    public static ShortcutState StateOf(LinkInfo link, string preferred, string currentVersion)
    {
        // Missing only comes from a null link. Read returns null for a link file that does not
        // exist.
        if (link == null) return ShortcutState.Missing;
        if (!link.TargetExists) return ShortcutState.TargetGone;
        if (SamePath(link.Target, preferred)) return ShortcutState.UpToDate;
        // A target with no version, or one older than the running version, counts as an old copy.
        return string.IsNullOrEmpty(link.TargetVersion) || VersionOrder.IsNewer(currentVersion, link.TargetVersion)
            ? ShortcutState.OldCopy : ShortcutState.OtherCopy;
    }

    /// <summary>
    /// The states that should be repaired, gone and old are always pulled back, a different copy only when the preferred file is the
    /// installed one.
    /// </summary>
    public static bool NeedsFix(ShortcutState state, bool preferredIsInstalled) => state switch
    {
        ShortcutState.TargetGone or ShortcutState.OldCopy => true,
        ShortcutState.OtherCopy => preferredIsInstalled,
        _ => false,
    };

    public static string StateText(ShortcutPlace place, ShortcutState state)
    {
        var what = PlaceName(place);
        // PlaceName never returns an empty string, so what[0] is safe. For example, "desktop"
        // becomes "Desktop shortcut: ".
        var sentence = char.ToUpperInvariant(what[0]) + what[1..] + " shortcut: ";
        return sentence + state switch
        {
            ShortcutState.Missing => "not added",
            ShortcutState.UpToDate => "up to date",
            ShortcutState.OldCopy => "points at an old copy, fix it",
            ShortcutState.OtherCopy => "points at another copy, fix it",
            _ => "points at a copy that is gone, fix it",
        };
    }

    /// <summary>
    /// Points the links in every place that need it at the preferred file, and rewrites the up-to-date ones too when
    /// <paramref name="refreshAll"/> is set. Returns the places that were changed.
    /// </summary>
    public static List<ShortcutPlace> FixAll(string preferred, bool preferredIsInstalled, string currentVersion, bool refreshAll, Action<string>? log = null)
    {
        var changed = new List<ShortcutPlace>();
        // Every copy in every place is checked, but a place is listed once however many of its
        // links were fixed.
        foreach (var place in AllPlaces)
            foreach (var link in OurLinkFiles(Folder(place)))
                try
                {
                    var info = Read(link);
                    if (info == null || !IsLauncherExe(info.Target)) continue;
                    var state = StateOf(info, preferred, currentVersion);
                    if (NeedsFix(state, preferredIsInstalled))
                    {
                        // A failed read or write is logged and the loop moves on to the next link.
                        Write(link, preferred);
                        log?.Invoke("shortcut " + link + " pointed at " + info.Target + " (" + state + "), now " + preferred);
                        if (!changed.Contains(place)) changed.Add(place);
                    }
                    else if (refreshAll && state == ShortcutState.UpToDate)
                    {
                        // Rewriting a correct link refreshes its icon and description.
                        Write(link, preferred);
                    }
                }
                catch (Exception ex) { log?.Invoke("shortcut " + link + " could not be checked: " + ex.Message); }
        return changed;
    }
}
