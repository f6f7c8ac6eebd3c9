using System.Diagnostics;
using System.IO;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Starts Valheim through Steam (steam://rungameid). When the Steam link cannot be opened, it falls back to valheim.exe.
/// A dedicated server folder is not started from here.
/// </summary>
public static class GameLauncher
{
    private const string SteamAppId = "892970";

    // Valheim is running. Checking valheim_server too is harmless on a client (the process name there is 'valheim').
    public static bool IsRunning()
    {
        try
        {
            var client = Process.GetProcessesByName("valheim");
            var server = Process.GetProcessesByName("valheim_server");
            // Each Process holds an OS handle, so they are disposed once fetched; the array
            // lengths stay usable.
            foreach (var p in client) p.Dispose();
            foreach (var p in server) p.Dispose();
            return client.Length > 0 || server.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>A game client is up right now (valheim, not valheim_server).</summary>
    public static bool ClientRunning()
    {
        try { var l = Process.GetProcessesByName("valheim"); foreach (var p in l) p.Dispose(); return l.Length > 0; }
        catch { return false; }
    }

    // Start through Steam, with the exe as the fallback.
    public static void Play(string gamePath)
    {
        // A folder holding both server and client files is launched as a client.
        if (ValheimLocator.IsServerFolder(gamePath) && !ValheimLocator.IsClientFolder(gamePath))
            throw new System.InvalidOperationException(Lang.S("This is a dedicated server folder. Start it the way you always do (start_server_bepinex.sh on Linux, the BepInEx start script on Windows); the mod loads with it."));
        try
        {
            SelfUpdate.Log($"play: steam://rungameid/{SteamAppId} for {gamePath} ({VanillaPlay.LoaderState(gamePath)})");
            Process.Start(new ProcessStartInfo($"steam://rungameid/{SteamAppId}") { UseShellExecute = true });
            // The exe fallback runs only if starting the link throws, not if Steam later fails.
            return;
        }
        catch (System.Exception e) { SelfUpdate.Log("play: the Steam link failed, starting valheim.exe directly: " + e.Message); }

        var exe = Path.Combine(gamePath, "valheim.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException(Lang.S("valheim.exe was not found in {0}", gamePath));
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = gamePath });
    }
}
