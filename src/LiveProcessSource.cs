using System.Diagnostics;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// The real process table: every copy of the game's exes, with its path
/// and, for the server and cmd, its command line.
/// </summary>
public sealed class LiveProcessSource : IProcessSource
{
    // Looked up by name; Windows matches these without case.
    static readonly string[] Names = { "valheim", "valheim_server", "UnityCrashHandler64", "UnityCrashHandler32" };

    public IReadOnlyList<ProcessSnapshot> Snapshot()
    {
        var snaps = new List<ProcessSnapshot>();
        foreach (var name in Names)
        {
            Process[] procs;
            // A failed lookup skips just that name, and the other names are still listed.
            try { procs = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (var p in procs)
            {
                // Each Process holds an OS handle, and disposing it here keeps only the copied id,
                // name and path.
                using (p)
                {
                    string? path = null;
                    // MainModule can be refused: a 32-bit process from a 64-bit
                    // launcher, or one running as admin.
                    try { path = p.MainModule?.FileName; } catch { }
                    snaps.Add(new(p.Id, name, path, null));   // the command line comes from WMI below
                }
            }
        }
        // Queried once for all rows, not once per process.
        var commandLines = CommandLines();
        // WMI is read after the process list, so an id only gets a command line if WMI still names
        // it valheim_server.
        for (var i = 0; i < snaps.Count; i++)
            if (commandLines.TryGetValue(snaps[i].Id, out var real) && ValheimProcesses.NormalName(real.Name) == "valheim_server")
                snaps[i] = snaps[i] with { CommandLine = real.CommandLine };
        // A server is often started from a .bat, so every cmd with a
        // command line is passed on too; the classification keeps only
        // those whose script sits beside the server.
        foreach (var (pid, row) in commandLines)
            if (ValheimProcesses.NormalName(row.Name) == "cmd" && row.CommandLine is not null)
                snaps.Add(new(pid, "cmd", row.ExePath, row.CommandLine));
        return snaps;
    }

    /// <summary>
    /// Every valheim_server and cmd process from WMI, keyed by id: its
    /// name, the command line it was started with and its exe path.
    /// Empty when WMI cannot be reached.
    /// </summary>
    static Dictionary<int, (string Name, string? CommandLine, string? ExePath)> CommandLines()
    {
        var all = new Dictionary<int, (string, string?, string?)>();
        try
        {
            const string query = "SELECT ProcessId, Name, CommandLine, ExecutablePath FROM Win32_Process "
                               + "WHERE Name = 'valheim_server.exe' OR Name = 'cmd.exe'";
            using var search = new System.Management.ManagementObjectSearcher(query);
            using var found = search.Get();
            foreach (var row in found)
                using (row)
                    all[Convert.ToInt32(row["ProcessId"], System.Globalization.CultureInfo.InvariantCulture)]
                        = (row["Name"] as string ?? "", row["CommandLine"] as string, row["ExecutablePath"] as string);
        }
        catch { /* WMI is unreachable: the server's copies go unnamed, none else */ }
        return all;
    }
}
