/*
 * Handles the launcher's command-line modes before any window exists, then hands normal starts to
 * the single-instance check. The flags --uninstall-app, --install-app and --update-launcher are
 * tested in that order, and the first match runs, shuts the app down and returns. With --quiet,
 * the uninstall and install modes show no dialogs. The update mode runs QuietUpdateAsync and
 * passes its result code to Shutdown as the process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Loaded before any branch, because every dialog text below passes through Lang.S.
        Lang.Load(null);

        // If several mode flags are given, uninstall wins and the rest are ignored.
        if (e.Args.Any(a => a.Equals("--uninstall-app", StringComparison.OrdinalIgnoreCase)))
        {
            bool quiet = e.Args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));
            // Any answer other than Yes, including closing the box, exits without unregistering.
            if (!quiet && MessageBox.Show(
                    Lang.S("Remove MidgardPlus Launcher from this PC?\n\n" +
                           "This only removes the launcher. Valheim, BepInEx and MidgardPlus are left exactly as they are. " +
                           "If you wanted those gone too, open the launcher first and use Remove MidgardPlus from this game under Help and tools."),
                    "MidgardPlus Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                Shutdown();
                return;
            }
            AppRegistration.Unregister();
            if (!quiet)
                MessageBox.Show(Lang.S("MidgardPlus Launcher has been removed.\n\nYour Valheim install was not touched."),
                    "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (e.Args.Any(a => a.Equals("--install-app", StringComparison.OrdinalIgnoreCase)))
        {
            bool quiet = e.Args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));
            // A failed registration is only reported when not quiet; either way the process then
            // exits.
            try
            {
                string where = AppRegistration.Register();
                if (!quiet)
                    MessageBox.Show(Lang.S("MidgardPlus Launcher added to the Start menu.\n\n{0}", where),
                        "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (!quiet)
                    MessageBox.Show(Lang.S("Could not add it:\n\n{0}", ex.Message),
                        "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown();
            return;
        }

        // Task.Run keeps the blocking GetResult off the UI thread, so the awaits inside cannot
        // deadlock waiting for the dispatcher.
        if (e.Args.Any(a => a.Equals("--update-launcher", StringComparison.OrdinalIgnoreCase)))
        {
            // A one-shot in-place update: fetch the latest launcher and replace the file we are running from.
            Shutdown(Task.Run(QuietUpdateAsync).GetAwaiter().GetResult());
            return;
        }

        // Only a normal start reaches this point; if the claim fails, this process exits without
        // showing a window.
        if (!SingleInstance.Claim(e.Args, 6000, 3000)) { Shutdown(); return; }
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // OnExit runs for every Shutdown above, including the flag modes that never claimed.
        SingleInstance.Release();
        base.OnExit(e);
    }

    // 0 nothing to do / 10 updated / 3 no usable release info / 1 something went wrong. Nothing is shown on screen.
    private static async Task<int> QuietUpdateAsync()
    {
        string current = AppRegistration.CurrentExe;
        try
        {
            await SelfUpdate.CleanUpAsync(current);

            LauncherRelease? release = await SelfUpdate.CheckAsync();
            if (release == null) { SelfUpdate.Log("quiet: launcher.json is missing or unusable"); return 3; }
            // An equal or older release version returns 0 before anything is downloaded.
            if (!VersionOrder.IsNewer(release.Version, AppRegistration.Version)) return 0;

            string replaceFile = current;
            string downloaded = await SelfUpdate.DownloadAsync(release, Path.GetDirectoryName(current)!);
            // restart is false because this process ends with an exit code instead. Shortcuts are
            // refreshed only when the install reports success, and shortcut errors are swallowed
            // so they cannot turn the update into code 1.
            if (SelfUpdate.InstallAndRestart(replaceFile, downloaded, AppRegistration.Version, restart: false))
            {
                try { Shortcuts.FixAll(AppRegistration.PreferredShortcutTarget, AppRegistration.InstalledVersion != null, release.Version, refreshAll: true, log: SelfUpdate.Log); } catch { }
            }
            SelfUpdate.Log("quiet: updated to " + release.Version + " at " + current);
            return 10;
        }
        catch (Exception ex) { SelfUpdate.Log("quiet: failed: " + ex.Message); return 1; }
    }
}
