using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

public sealed record StopResult(ValheimProcess Target, StopOutcome Outcome, string Detail);

/// <summary>
/// Finds, closes and backs up running copies of Valheim: the game, its
/// dedicated server, the server's script window and leftover Unity crash
/// helpers. The classification takes its process list and file check as
/// parameters, so it can be tested without Valheim running.
/// </summary>
public static class ValheimProcesses
{
    // ---- naming ----------------------------------------------------
    /// <summary>
    /// The lowercase name a process is tested by: the name Windows knows
    /// it by, without the ".exe". Windows matches process names without
    /// case, so "Valheim.exe" and "valheim.exe" are the same copy.
    /// </summary>
    public static string NormalName(string name)
    {
        // Example: " Valheim.EXE " becomes "valheim".
        var trimmed = name.Trim();
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];
        return trimmed.ToLowerInvariant();
    }

    // ---- enumeration ------------------------------------------------
    /// <summary>
    /// Every Valheim process currently running, as the kind of thing each
    /// one is. The source is passed in so a test can say what is running
    /// instead of looking at the machine; Find() is the live version.
    /// </summary>
    public static List<ValheimProcess> Find(IProcessSource source, Func<string, bool> fileExists)
    {
        var found = new List<ValheimProcess>();
        foreach (var p in source.Snapshot())
        {
            var classified = Classify(p, fileExists);
            if (classified is not null) found.Add(classified);
        }
        // Ordered by kind, then by id, so a listing reads in a steady order.
        return found.OrderBy(v => v.Kind).ThenBy(v => v.Id).ToList();
    }

    /// <summary>
    /// What one process in the snapshot is, or null when it is not part of
    /// Valheim. The game and the server count only when their exe runs
    /// under its own name from its own folder; a crash helper counts beside
    /// either exe; a cmd counts when the script it runs sits beside
    /// valheim_server.exe.
    /// </summary>
    public static ValheimProcess? Classify(ProcessSnapshot p, Func<string, bool> fileExists)
    {
        var normal = NormalName(p.Name);
        var folder = p.Path is null ? null : System.IO.Path.GetDirectoryName(p.Path);
        switch (normal)
        {
            // The when guard turns away a process named valheim whose file is named something
            // else. With no readable path the name alone decides; with a path, the exe must still
            // be in that folder.
            case "valheim" when p.Path is null || System.IO.Path.GetFileName(p.Path).Equals("valheim.exe", StringComparison.OrdinalIgnoreCase):
                if (p.Path is null || Has(folder, "valheim.exe", fileExists))
                    return new(p.Id, ValheimProcessKind.Game, normal, p.Path, p.CommandLine);
                return null;
            case "valheim_server" when p.Path is null || System.IO.Path.GetFileName(p.Path).Equals("valheim_server.exe", StringComparison.OrdinalIgnoreCase):
                if (p.Path is null || Has(folder, "valheim_server.exe", fileExists))
                    return new(p.Id, ValheimProcessKind.Server, normal, p.Path, p.CommandLine, true);
                return null;
            case "unitycrashhandler64":
            case "unitycrashhandler32":
                // A folder holding both exes counts as the game's. Its crash helper is marked as
                // the server's only when the server exe stands alone.
                bool besideServer = Has(folder, "valheim_server.exe", fileExists);
                bool besideGame = Has(folder, "valheim.exe", fileExists);
                if (!besideServer && !besideGame) return null;
                return new(p.Id, ValheimProcessKind.CrashHandler, normal, p.Path, p.CommandLine, besideServer && !besideGame);
            case "cmd":
                var script = ScriptPath(p.CommandLine);
                // The script's path is stored rather than cmd.exe's, so later folder comparisons
                // use the script's folder.
                if (script is not null && fileExists(script) && Has(Path.GetDirectoryName(script), "valheim_server.exe", fileExists))
                    return new(p.Id, ValheimProcessKind.ServerScript, normal, script, p.CommandLine, true);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// The first .bat or .cmd file named in a command line with a full
    /// path (a drive letter or \\), quoted or not; null when there is none.
    /// </summary>
    public static string? ScriptPath(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        // The quoted form is tried first and may contain spaces. The unquoted form must end at
        // whitespace, a quote or the end of the line. Example: cmd /c "C:\srv\start server.bat"
        // gives C:\srv\start server.bat.
        foreach (Match m in Regex.Matches(commandLine, """
            "([^"]+?\.(?:bat|cmd))"|([^\s"]+?\.(?:bat|cmd))(?=[\s"]|$)
            """, RegexOptions.IgnoreCase))
        {
            var path = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
            // Relative names such as start.bat are passed over, and the search moves on to the
            // next match.
            if (Regex.IsMatch(path, @"^[A-Za-z]:\\") || path.StartsWith(@"\\", StringComparison.Ordinal)) return path;
        }
        return null;
    }

    /// <summary>
    /// A blank folder gives false without calling fileExists, which would otherwise be handed a
    /// bare file name.
    /// </summary>
    static bool Has(string? folder, string file, Func<string, bool> fileExists)
        => !string.IsNullOrWhiteSpace(folder) && fileExists(Path.Combine(folder, file));

    /// <summary>The live version: read the real process table.</summary>
    public static List<ValheimProcess> Find() => Find(new LiveProcessSource(), File.Exists);

    /// <summary>
    /// The helpers worth closing: crash handlers and server script
    /// windows, narrowed to the server's or the game's when asked, and
    /// only those in a folder where no game or server still runs. A main
    /// process whose folder is unknown keeps every helper.
    /// </summary>
    public static List<ValheimProcess> LeftoverHelpers(IReadOnlyList<ValheimProcess> found, bool? forServer)
    {
        var mains = found.Where(v => v.Kind is ValheimProcessKind.Game or ValheimProcessKind.Server).ToList();
        return found
            .Where(v => v.Kind is ValheimProcessKind.CrashHandler or ValheimProcessKind.ServerScript)
            .Where(v => forServer is null || v.ForServer == forServer.Value)
            .Where(v => !mains.Any(m => m.Folder is null ||
                   v.Folder is not null && string.Equals(Path.GetFullPath(m.Folder), Path.GetFullPath(v.Folder), StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>One line naming what is running, for the message boxes.</summary>
    public static string Describe(IReadOnlyList<ValheimProcess> found)
    {
        var game = found.Any(v => v.Kind == ValheimProcessKind.Game);
        var servers = found.Where(v => v.Kind == ValheimProcessKind.Server).ToList();
        string? serverText = null;
        if (servers.Count > 0)
        {
            var worlds = servers.Select(s => s.World).Where(w => w is not null).Select(w => w!).ToList();
            // Example: two servers hosting A and B read "2 Valheim servers are running (worlds A,
            // B)". Servers with no world are left out of the list.
            var suffix = worlds.Count == 0 ? "" : " (" + (worlds.Count == 1 ? "world " : "worlds ") + string.Join(", ", worlds) + ")";
            serverText = (servers.Count == 1 ? "a Valheim server is running" : servers.Count + " Valheim servers are running") + suffix;
        }
        if (game && serverText is not null) return "Valheim is running, and " + serverText;
        if (game) return "Valheim is running";
        if (serverText is not null) return char.ToUpperInvariant(serverText[0]) + serverText[1..];
        // A non-empty list with no game or server holds only helpers.
        return found.Count == 0 ? "Nothing running" : "Nothing running, just a leftover Valheim helper";
    }

    // ---- the world a server hosts ------------------------------------
    /// <summary>The world a server runs with no -world flag, the game's default.</summary>
    public const string DefaultWorld = "Dedicated";

    /// <summary>
    /// A command line split into its arguments: a quote starts or ends a
    /// quoted stretch, quotes are not part of the value, and any
    /// whitespace outside one ends the argument.
    /// </summary>
    public static List<string> SplitCommandLine(string commandLine)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        var started = false;
        foreach (var c in commandLine)
        {
            // A quote marks the argument as started, so "" on its own gives an empty argument.
            // Example: -world "My World" -port 2456 gives four arguments, the second being My
            // World.
            if (c == '"') { quoted = !quoted; started = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (started) args.Add(current.ToString());
                current.Clear();
                started = false;
                continue;
            }
            current.Append(c);
            started = true;
        }
        if (started) args.Add(current.ToString());
        return args;
    }

    /// <summary>
    /// The world a server command line hosts and where its saves go, from
    /// -world and -savedir. Either is null when the line leaves it out,
    /// or when the value after the flag is another flag: a dash that is
    /// not followed by a digit.
    /// </summary>
    public static (string? World, string? SaveDir) ParseServerArgs(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return (null, null);
        var args = SplitCommandLine(commandLine);
        string? world = null, saveDir = null;
        // The loop stops one short because each flag needs a value after it. A trailing -world
        // with nothing after it leaves World null.
        for (var i = 0; i < args.Count - 1; i++)
        {
            var value = args[i + 1];
            // "-5" still counts as a value, "-port" does not, and "-" alone does. A flag given
            // twice keeps the later value.
            if (value.StartsWith("-", StringComparison.Ordinal) && value.Length > 1 && !char.IsDigit(value[1])) continue;
            if (args[i].Equals("-world", StringComparison.OrdinalIgnoreCase) && value.Trim().Length > 0)
                world = value.Trim();
            else if (args[i].Equals("-savedir", StringComparison.OrdinalIgnoreCase) && value.Trim().Length > 0)
                saveDir = value.Trim();
        }
        return (world, saveDir);
    }

    /// <summary>
    /// The folder BackupWorld makes inside the world folder:
    /// WORLD_backup-yyyyMMdd-HHmmss.
    /// </summary>
    public static string BackupFolderName(string world, DateTime when)
        => world + "_backup-" + when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Where a Valheim save folder lives when no -savedir names one:
    /// %USERPROFILE%\AppData\LocalLow\IronGate\Valheim. The profile is a
    /// parameter so the string work can be tested against a folder that is
    /// not the user's.
    /// </summary>
    public static string DefaultSaveDir(string userProfile)
        => Path.Combine(userProfile, "AppData", "LocalLow", "IronGate", "Valheim");

    /// <summary>
    /// The save folder a server uses: the default one when no -savedir is
    /// given, the -savedir taken from the server folder when it is
    /// relative, and the -savedir as written otherwise.
    /// </summary>
    public static string SaveDirFor(string? saveDirArg, string? serverFolder, string userProfile)
    {
        if (string.IsNullOrWhiteSpace(saveDirArg)) return DefaultSaveDir(userProfile);
        // Example: "saves" with server folder C:\srv gives C:\srv\saves. A relative value with no
        // server folder is returned as written.
        if (!Path.IsPathRooted(saveDirArg) && serverFolder is not null)
            return Path.GetFullPath(Path.Combine(serverFolder, saveDirArg));
        return saveDirArg;
    }

    /// <summary>
    /// Where one world lives in a save folder: worlds_local, unless only
    /// the plain worlds folder holds its files.
    /// </summary>
    public static string WorldsFolder(string saveDir, string world)
    {
        var local = Path.Combine(saveDir, "worlds_local");
        var plain = Path.Combine(saveDir, "worlds");
        // worlds_local wins when both folders or neither hold the world. With neither, BackupWorld
        // then throws.
        return !HasWorldFiles(local, world) && HasWorldFiles(plain, world) ? plain : local;
    }

    static bool HasWorldFiles(string dir, string world)
        => File.Exists(Path.Combine(dir, world + ".db")) || File.Exists(Path.Combine(dir, world + ".fwl"));

    /// <summary>
    /// Copy every file of one world (<c>WORLD.*</c>) into a
    /// WORLD_backup-yyyyMMdd-HHmmss folder inside its own world folder.
    /// Returns the folder made and how many files it took.
    /// </summary>
    public static (string Folder, int Files) BackupWorld(string worldsFolder, string world, DateTime when)
    {
        // Files are matched on the "WORLD." prefix, ignoring case, so every extension comes along,
        // including suffixes such as .db.old.
        var files = Directory.Exists(worldsFolder)
            ? Directory.GetFiles(worldsFolder).Where(f => Path.GetFileName(f).StartsWith(world + ".", StringComparison.OrdinalIgnoreCase)).ToList()
            : new List<string>();
        if (files.Count == 0) throw new FileNotFoundException(Lang.S("No files for the world {0} in {1}.", world, worldsFolder));
        // Two backups in the same second share a folder, and FileMode.Create overwrites the
        // earlier copies.
        var folder = Path.Combine(worldsFolder, BackupFolderName(world, when));
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            // Share everything, so the copy still goes through while the
            // server has the files open.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var copy = new FileStream(Path.Combine(folder, Path.GetFileName(file)), FileMode.Create, FileAccess.Write))
                stream.CopyTo(copy);
        }
        return (folder, files.Count);
    }

    /// <summary>
    /// Copy the world a running server hosts, into its own world folder.
    /// </summary>
    public static (string Folder, int Files) BackupServerWorld(ValheimProcess server, DateTime when)
    {
        var (named, saveDirArg) = ParseServerArgs(server.CommandLine);
        var world = named ?? DefaultWorld;
        // Without a readable command line the world and its save folder
        // would only be a guess.
        if (server.CommandLine is null) throw new InvalidOperationException(Lang.S("Windows would not show the server's command line, so the launcher can't tell which world it runs."));
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return BackupWorld(WorldsFolder(SaveDirFor(saveDirArg, server.Folder, profile), world), world, when);
    }

    // ---- closing ----------------------------------------------------
    static bool IsGone(ValheimProcess v)
    {
        try
        {
            using var now = Process.GetProcessById(v.Id);
            // Process ids get reused. If the id now runs a different exe, the one recorded is
            // counted as gone.
            return !NormalName(now.ProcessName).Equals(v.Name, StringComparison.OrdinalIgnoreCase) || now.HasExited;
        }
        catch (ArgumentException) { return true; }   // no process with that id any more
        catch { return false; }                      // can't read it: treat as still there
    }

    static async Task<bool> WaitGone(ValheimProcess v, TimeSpan wait)
    {
        // The check runs every 250 ms, and a zero wait still checks once.
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            if (IsGone(v)) return true;
            if (DateTime.UtcNow >= until) return false;
            await Task.Delay(250);
        }
    }

    static string Label(ValheimProcess v) => v.Name + ".exe (pid " + v.Id + ")";

    /// <summary>
    /// Ask the game to close the way a window closes: its title-bar X,
    /// which lets it save the character and the worlds. A few seconds is
    /// given for that, then it is stopped.
    /// </summary>
    public static async Task<StopResult> CloseGameAsync(ValheimProcess game, TimeSpan wait)
    {
        if (IsGone(game)) return new(game, StopOutcome.Gone, Lang.S("{0} was already closed", Label(game)));
        // CloseMainWindow only posts the close request and returns without waiting.
        try { using var g = Process.GetProcessById(game.Id); g.CloseMainWindow(); }
        catch { /* no window yet, or gone: the wait below decides */ }
        if (await WaitGone(game, wait))
            return new(game, StopOutcome.ClosedNicely, Lang.S("{0} closed on its own", Label(game)));
        return await ForceStopAsync(game);
    }

    /// <summary>
    /// End a process, once its id is checked to still name the same exe.
    /// Says when Windows will not let it act.
    /// </summary>
    public static async Task<StopResult> ForceStopAsync(ValheimProcess v)
    {
        try
        {
            // The handle is taken before the name check, so the check and
            // the kill are about the same process. The game and the server
            // are ended with their whole process tree, a helper on its own.
            using var now = Process.GetProcessById(v.Id);
            if (!NormalName(now.ProcessName).Equals(v.Name, StringComparison.OrdinalIgnoreCase))
                return new(v, StopOutcome.Gone, Lang.S("{0} was already closed", Label(v)));
            // Passing true ends the whole process tree.
            now.Kill((v.Kind == ValheimProcessKind.Game) || (v.Kind == ValheimProcessKind.Server));
        }
        catch (ArgumentException) { return new(v, StopOutcome.Gone, Lang.S("{0} was already closed", Label(v))); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // The process ended between the check and the kill, which Kill treats as an error.
            if (IsGone(v)) return new(v, StopOutcome.Gone, Lang.S("{0} was already closed", Label(v)));
            return new(v, StopOutcome.Denied,
                Lang.S("Windows wouldn't let the launcher stop {0}. It probably runs as admin. {1}", Label(v), ex.Message));
        }
        // After a kill, the process gets five seconds to disappear before it is reported as still
        // running.
        return await WaitGone(v, TimeSpan.FromSeconds(5))
            ? new(v, StopOutcome.Forced, Lang.S("{0} was force stopped", Label(v)))
            : new(v, StopOutcome.StillRunning, Lang.S("{0} is still there after a force stop", Label(v)));
    }

    /// <summary>
    /// Stop a server so it saves first: Ctrl+C in its own console, which
    /// the server answers by saving and quitting. No console to reach
    /// means there is no safe way, and that is said rather than killed
    /// silently.
    /// </summary>
    public static async Task<StopResult> StopServerSafelyAsync(ValheimProcess server, TimeSpan wait)
    {
        if (IsGone(server)) return new(server, StopOutcome.Gone, Lang.S("{0} was already stopped", Label(server)));
        // SendCtrlC blocks for over two seconds under a lock, so it runs off the caller's thread.
        var refusal = await Task.Run(() => SendCtrlC(server.Id));
        if (refusal is not null) return new(server, StopOutcome.NoSafeWay, refusal);
        if (await WaitGone(server, wait))
            return new(server, StopOutcome.ClosedNicely, Lang.S("{0} saved and stopped after Ctrl+C", Label(server)));
        return new StopResult(server, StopOutcome.StillRunning,
            Lang.S("The server didn't react to Ctrl+C in {0} seconds. That usually means it was started hidden or from a panel that ignores Ctrl+C, not that it's saving. Stop it from its own window or panel, or force stop it and the launcher backs the world up first", (int)wait.TotalSeconds));
    }

    /// <summary>
    /// Close the helpers <see cref="LeftoverHelpers"/> said are safe to
    /// close, and give back their names for the notice.
    /// </summary>
    public static List<string> CloseLeftoverHelpers(bool? forServer)
    {
        var closed = new List<string>();
        foreach (var v in LeftoverHelpers(Find(), forServer))
        {
            try
            {
                using var now = Process.GetProcessById(v.Id);
                // The snapshot may be stale by kill time, so the name is checked again against the
                // live process. Helpers are ended on their own, without their tree.
                if (NormalName(now.ProcessName).Equals(v.Name, StringComparison.OrdinalIgnoreCase))
                {
                    now.Kill();
                    closed.Add(v.Kind == ValheimProcessKind.ServerScript ? Lang.S("the server's script window ({0})", Path.GetFileName(v.Path)) : Lang.S("a leftover Unity crash helper"));
                }
            }
            catch { /* it went away, or Windows will not end it */ }
        }
        return closed;
    }

    static readonly object ConsoleLock = new();

    /// <summary>
    /// Send Ctrl+C into that process's own console. null on success, the
    /// reason on failure.
    /// </summary>
    public static string? SendCtrlC(int pid)
    {
        // The attached console is shared by the whole launcher, so only
        // one of these runs at a time.
        lock (ConsoleLock)
        {
            // A process can hold at most one console, so any console the launcher already has is
            // let go before AttachConsole.
            FreeConsole();
            if (!AttachConsole((uint)pid))
            {
                var err = Marshal.GetLastWin32Error();
                // Each known Win32 code gets a plain-language reason, and any other code shows its
                // number.
                return err switch
                {
                    5 => Lang.S("Windows wouldn't let the launcher reach the server's window. It probably runs as admin"),
                    6 => Lang.S("The server has no console window the launcher can send Ctrl+C to"),
                    87 => Lang.S("The server closed before the launcher got to it"),
                    _ => Lang.S("Windows refused to connect to the server's window (error {0})", err)
                };
            }
            // The launcher ignores Ctrl+C itself first, or the event would
            // end it too.
            SetConsoleCtrlHandler(IntPtr.Zero, true);
            // Event 0 is Ctrl+C, and group 0 means every process attached to this console. That
            // now includes the launcher, which is why the handler is set to ignore it just above.
            var sent = GenerateConsoleCtrlEvent(0, 0);
            var sendError = sent ? 0 : Marshal.GetLastWin32Error();
            FreeConsole();
            // Give the server time to receive the event before the
            // launcher stops ignoring Ctrl+C.
            Thread.Sleep(2000);
            SetConsoleCtrlHandler(IntPtr.Zero, false);
            return sent ? null : Lang.S("Windows would not send Ctrl+C to the server (error {0})", sendError);
        }
    }

    // ---- console plumbing -------------------------------------------
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(uint dwProcessId);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);
}
