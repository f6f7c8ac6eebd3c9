/*
 * Installs or updates the mod into the chosen Valheim folder and stops running Valheim game and
 * server processes. The install path checks the folder, refuses while the game runs, and saves or
 * discards pending edits. It then runs ModInstaller with progress shown in the busy overlay and
 * reloads the folder through UseGame. The stop path finds processes on a worker thread and filters
 * them by StopWhat. After a confirmation it closes games before servers, then leftover helpers,
 * and reports the outcome. The _procBusy flag keeps two stop runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

public partial class MainWindow : Window
{
    private enum PrimaryAction
    {
        Install = 0,
        Update = 1,
        Play = 2,
    }

    /// <summary>
    /// Picks which processes StopAsync targets; only Everything also counts crash handler and
    /// server script processes as a reason to proceed.
    /// </summary>
    private enum StopWhat
    {
        Game = 0,
        Server = 1,
        Everything = 2,
    }

    // ----------------- Install / update -----------------

    private async void InstallOrUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!ValheimLocator.IsValheimFolder(_gamePath))
        {
            MessageBox.Show(this,
                Lang.T(_side == LauncherSide.Server ? "dlg.chooseServerFirst" : "dlg.chooseGameFirst"),
                "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (RefuseWhileGameRuns("installing") || !SaveOrDiscardChanges("installing")) return;

        // Snapshot of the settings entries before installing, so NoteUpdateAdded can compare them
        // with the entries loaded afterwards; null when no settings file loads.
        List<ConfigEntry>? beforeEntries = SettingsFile.Load(SettingsFile.PathFor(_gamePath))?.Entries;

        // Choosing outright beats a guess, and only a server-only folder gets the
        // server treatment by chance.
        bool forServer = _side == LauncherSide.Server ||
            (ValheimLocator.IsServerFolder(_gamePath) && !ValheimLocator.IsClientFolder(_gamePath));

        Busy(true, Lang.T("busy.installing"), Lang.T("busy.starting"));
        // Progress<T> created here on the UI thread posts each report back to it, which is why the
        // handler can set the overlay text directly.
        var progress = new Progress<InstallStep>(s =>
        {
            BusyTitle.Text = s.Label;
            BusyDetail.Text = s.Detail;
        });

        try
        {
            await new ModInstaller().InstallAsync(_gamePath, progress);

            // The overlay is cleared before UseGame reloads the folder, so later status messages
            // aren't hidden behind it.
            Busy(false, "", "");
            bool serverInstall = forServer;
            UseGame(_gamePath);
            Status(Lang.T(serverInstall ? "status.installDone.server" : "status.installDone.game"));

            string? installedVersion = ValheimLocator.InstalledModVersion(_gamePath);
            // The version is marked and stored in _thankFor before BuildSettings runs.
            if (installedVersion is not null && Support.ShouldThank(installedVersion))
            {
                Support.MarkThanked(installedVersion);
                _thankFor = installedVersion;
                BuildSettings();
                Status(Lang.S("MidgardPlus {0} is in. If it saves you an evening, buy me a mead: {1}", installedVersion, "https://tips.example/launcher"));
            }
            // Only server installs get the added-settings note; the third argument is true only
            // when a model is loaded and its start-off entry is set to true.
            if (forServer)
            {
                NoteUpdateAdded(beforeEntries,
                    SettingsFile.Load(SettingsFile.PathFor(_gamePath))?.Entries,
                    _model is not null && SettingVanilla.StartOffEntry(_model.Entries) is { } off && off.BoolValue,
                    installedVersion ?? "");
            }
        }
        catch (Exception ex)
        {
            // Any install failure clears the overlay, shows the exception message in a dialog and
            // leaves a status line.
            Busy(false, "", "");
            MessageBox.Show(this, Lang.T("dlg.installFailed", ex.Message),
                "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            Status(Lang.T("status.installFailed"));
        }
    }

    // ----------------- Stopping the game and the server -----------------

    private async Task StopAsync(StopWhat what, string? thenTry = null)
    {
        // A stop run is already in progress, so this call returns without doing anything.
        if (_procBusy) return;

        List<ValheimProcess> found;
        // Process lookup runs off the UI thread; if it throws, nothing is stopped and only the
        // status line reports it.
        try { found = await Task.Run(ValheimProcesses.Find); }
        catch (Exception ex)
        {
            Status(Lang.S("Couldn't check what's running: {0}", ex.Message));
            return;
        }

        // For example, StopWhat.Game leaves servers as an empty list and StopWhat.Server leaves
        // games empty, while Everything keeps both.
        List<ValheimProcess> games = what != StopWhat.Server
            ? found.Where(v => v.Kind == ValheimProcessKind.Game).ToList()
            : new();
        List<ValheimProcess> servers = what != StopWhat.Game
            ? found.Where(v => v.Kind == ValheimProcessKind.Server).ToList()
            : new();
        bool anythingElse = what == StopWhat.Everything &&
            found.Any(v => v.Kind == ValheimProcessKind.CrashHandler || v.Kind == ValheimProcessKind.ServerScript);

        // With nothing to stop, the process display is still refreshed from the lookup.
        if (games.Count == 0 && servers.Count == 0 && !anythingElse)
        {
            ApplyProcesses(found);
            Status(what == StopWhat.Server ? Lang.S("No Valheim server is running.")
                : what == StopWhat.Game ? Lang.S("Valheim isn't running.")
                : Lang.S("Nothing Valheim is running."));
            return;
        }

        if (MessageBox.Show(this, ConfirmText(what, games, servers), "MidgardPlus Launcher",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Set only after the user confirms, and cleared in the finally block whatever happens.
        _procBusy = true;
        ApplyProcesses(found);

        var ok = new List<string>();
        var problems = new List<string>();

        try
        {
            // Game first, then the server.
            foreach (ValheimProcess v in games)
            {
                Busy(true, Lang.S("Closing Valheim"),
                    Lang.S("Asked it to close. If it's still open after 10 seconds, it gets forced shut."));
                StopResult r = await ValheimProcesses.CloseGameAsync(v, GameCloseWait);
                SelfUpdate.Log($"processes: {r.Outcome}: {r.Detail}");
                // StillRunning and Denied count as problems; any outcome not named in the switch
                // reports r.Detail as its text.
                bool bad = r.Outcome is StopOutcome.StillRunning or StopOutcome.Denied;
                (bad ? problems : ok).Add(r.Outcome switch
                {
                    StopOutcome.ClosedNicely or StopOutcome.Gone => Lang.S("closed Valheim"),
                    StopOutcome.Forced => Lang.S("force closed Valheim"),
                    _ => r.Detail,
                });
            }

            // Servers that didn't stop cleanly are collected here and handled only after the busy
            // overlay is cleared.
            var serverProblems = new List<(ValheimProcess p, string reason)>();
            foreach (ValheimProcess v in servers)
            {
                Busy(true, Lang.S("Stopping the server{0}", Worlds(v)),
                    Lang.S("Sent Ctrl+C. Waiting for it to save the world and shut down. This can take a minute."));
                StopResult r = await ValheimProcesses.StopServerSafelyAsync(v, ServerSaveWait);
                SelfUpdate.Log($"processes: {r.Outcome}: {r.Detail}");
                if (r.Outcome is StopOutcome.ClosedNicely or StopOutcome.Gone)
                    ok.Add(Lang.S("stopped the server{0} safely", Worlds(v)));
                else
                    serverProblems.Add((v, r.Detail));
            }
            Busy(false, "", "");

            // A server that won't stop safely stays possible, but says so first.
            foreach ((ValheimProcess v, string reason) in serverProblems)
            {
                await ForceStopServerIfConfirmed(v, reason, ok, problems);
            }

            // Whichever one is left, the shared pieces go with it.
            if (games.Count > 0 || servers.Count > 0 || anythingElse)
            {
                // Game maps to false, Server to true and Everything to null before being passed to
                // CloseLeftoverHelpers.
                bool? side = what switch { StopWhat.Game => false, StopWhat.Server => true, _ => null };
                List<string> closed = await Task.Run(() => ValheimProcesses.CloseLeftoverHelpers(side));
                foreach (string p in closed)
                    SelfUpdate.Log($"processes: closed {p}");
                // Distinct drops repeated names, so two helpers with the same name appear once in
                // the summary.
                if (closed.Count > 0) ok.Add(Lang.S("closed {0}", string.Join(Lang.S(" and "), closed.Distinct())));
            }
        }
        catch (Exception ex)
        {
            // An exception partway through keeps whatever was already added to ok, so the summary
            // still lists it.
            problems.Add(ex.Message);
            SelfUpdate.Log($"processes: failed: {ex}");
        }
        finally
        {
            Busy(false, "", "");
            _procBusy = false;
        }

        // Show what did happen too, so the next click isn't a guess.
        string launch = ok.Count > 0 ? Cap(string.Join(", ", ok)) + "." : Lang.S("Nothing was closed.");
        string trouble = problems.Count > 0
            ? " " + string.Join(" ", problems.Select(p => p.TrimEnd('.') + "."))
            : "";
        // The retry hint appears only when thenTry was given, nothing went wrong and at least one
        // thing was closed; its text comes from Lang.Or with the key "doing." plus thenTry and
        // thenTry itself.
        string retry = thenTry is not null && problems.Count == 0 && ok.Count > 0
            ? Lang.S(" Now try {0} again.", Lang.Or("doing." + thenTry, thenTry))
            : "";
        string msg = launch + trouble + retry;
        Status(msg);
        SelfUpdate.Log($"processes: {msg}");

        if (problems.Count > 0)
        {
            // Each problem is trimmed of trailing periods and given exactly one, so "Access
            // denied." stays "Access denied." rather than doubling up; entries are separated by
            // blank lines.
            MessageBox.Show(this, string.Join("\n\n", problems.Select(p => p.TrimEnd('.') + ".")),
                "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The process list is refreshed last, after the dialog is dismissed.
        await RefreshProcessesAsync();
    }
}
