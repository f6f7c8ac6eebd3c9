/*
 * Builds the help and tools page and runs what its buttons do. BuildSupport adds headings, lines
 * and button rows to a StackPanel in screen order, and adds the settings-file part only when a
 * settings model is loaded. Buttons that change shortcuts or register the launcher go through Try,
 * which shows the returned text as the status, or a warning box on an exception, and then rebuilds
 * the current page. The update check and the supporter list run as tasks that are started and not
 * awaited. HousekeepingAsync runs at most once for each window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// Help and tools: processes, the tour, the settings file, ValheimPlus, this launcher, the language and support.
public partial class MainWindow
{
    /// <summary>
    /// This is set before the first await in HousekeepingAsync, so a second call returns at once
    /// even while the first is still running.
    /// </summary>
    private bool _housekeepingDone;

    private void BuildSupport(StackPanel page)
    {
        page.Children.Add(Heading(Lang.S("Valheim processes")));
        // The text describes the process list as it stood when the page was built.
        _processText = Line(ValheimProcesses.Describe(_processes), "Muted");
        page.Children.Add(_processText);
        // The discards start each task without waiting for it, so the click handler returns at
        // once.
        page.Children.Add(Row(
            Btn(Lang.S("Close Valheim"), () => _ = StopAsync(StopWhat.Game)),
            Btn(Lang.S("Stop server"), () => _ = StopAsync(StopWhat.Server)),
            Btn(Lang.S("Close everything"), () => _ = StopAsync(StopWhat.Everything)),
            Btn(Lang.S("Check again"), () => _ = RefreshProcessesAsync())));

        page.Children.Add(Heading(Lang.S("The tour")));
        page.Children.Add(Row(Btn(Lang.S("Take the tour"), () => StartTour(new TourPlan(TourKind.Full, TourSteps.All)))));

        if (_model is not null) BuildSettingsFile(page, _model);

        page.Children.Add(Heading(Lang.S("This launcher")));
        // This value is read once when the page is built, and the Fix shortcuts button below uses
        // that same value.
        var preferred = AppRegistration.PreferredShortcutTarget;
        foreach (var place in Shortcuts.AllPlaces)
            page.Children.Add(Line(Shortcuts.StateText(place, Shortcuts.StateOf(Shortcuts.Find(place)!, preferred, AppRegistration.Version)), "Muted"));
        page.Children.Add(Row(
            Btn(Lang.S("Add a Start menu shortcut"), () => Try(() => AppRegistration.AddShortcut(ShortcutPlace.StartMenu))),
            Btn(Lang.S("Add a desktop shortcut"), () => Try(() => AppRegistration.AddShortcut(ShortcutPlace.Desktop))),
            Btn(Lang.S("Remove shortcuts"), () => Try(() => Lang.Count(Shortcuts.Remove(ShortcutPlace.StartMenu, ShortcutPlace.Desktop), "Removed {0} shortcut.", "Removed {0} shortcuts."))),
            Btn(Lang.S("Fix shortcuts"), () => Try(() =>
            {
                // The second argument tells FixAll whether an installed copy exists, which is when
                // InstalledVersion is not null.
                var fixedPlaces = Shortcuts.FixAll(preferred, AppRegistration.InstalledVersion != null, AppRegistration.Version, refreshAll: false, SelfUpdate.Log);
                var removed = LauncherCopies.Clean(LauncherCopies.OwnFolders, AppRegistration.CurrentExe, AppRegistration.InstalledExe, AppRegistration.Version);
                // The pattern rejects both null and an empty summary, and either one falls back to
                // the "nothing needed" text.
                return LauncherCopies.Summary(removed.Count, fixedPlaces) is { Length: > 0 } summary ? summary : Lang.S("Nothing needed fixing.");
            }))));
        page.Children.Add(Row(Btn(Lang.S("Check for a launcher update"), () => _ = UpdateLauncherAsync())));
        // When a version is held, only the release button appears. Otherwise the hold button
        // appears only when the installed version is known, so a missing or unknown install shows
        // neither button.
        if (AppRegistration.HeldModVersion is { Length: > 0 } held)
            page.Children.Add(Row(Line(Lang.S("Install and Update keep MidgardPlus {0}.", held), "Muted"), Btn(Lang.S("Follow the newest MidgardPlus again"), () =>
            {
                // An empty hold means no hold at all: LatestModAsync then fetches the newest
                // release instead of the held one.
                AppRegistration.HoldModVersion("");
                Status(Lang.S("Install and Update now bring the newest MidgardPlus."));
                _ = RefreshLatestAsync();
                // The page is rebuilt so that it swaps to the other of the two buttons.
                ShowPage(_page);
            })));
        else if (ValheimLocator.InstalledModVersion(_gamePath) is { } installed && installed != ValheimLocator.UnknownVersion)
            page.Children.Add(Row(Btn(Lang.S("Stay on MidgardPlus {0}", installed), () =>
            {
                AppRegistration.HoldModVersion(installed);
                Status(Lang.S("Install and Update now keep MidgardPlus {0}.", installed));
                _ = RefreshLatestAsync();
                ShowPage(_page);
            })));

        page.Children.Add(Heading(Lang.S("Language")));
        // The last argument marks the button for the language now in use.
        page.Children.Add(Row(Btn("English", () => UseLanguage(Lang.English), !Lang.IsRussian), Btn("Русский", () => UseLanguage(Lang.Russian), Lang.IsRussian)));

        page.Children.Add(Heading(Lang.S("Support")));
        page.Children.Add(Line(Lang.S(Support.Pitch)));
        page.Children.Add(Line(Lang.S(Support.LikeLine), "Muted"));
        page.Children.Add(Row(Btn("Ko-fi", () => Open(Support.KofiUrl), gold: true), Btn("Discord", () => Open(Support.DiscordUrl)), Btn("Thunderstore", () => Open(Support.ThunderstoreUrl))));
        var supporters = Line("", "Muted");
        page.Children.Add(supporters);
        // The supporters line starts empty and is filled when the fetch finishes, and the page is
        // usable in the meantime.
        _ = ShowSupportersAsync(supporters);
    }

    /// <summary>
    /// Import, reset and carry-over only change the model in memory, so their status text adds
    /// NotSavedYet. Export writes straight to the chosen file.
    /// </summary>
    private void BuildSettingsFile(StackPanel page, SettingsModel model)
    {
        page.Children.Add(Heading(Lang.S("Your settings file")));
        page.Children.Add(Row(
            Btn(Lang.S("Export to file"), () =>
            {
                var dialog = new SaveFileDialog { FileName = "midgardplus-export.cfg", Filter = "Settings (*.cfg)|*.cfg" };
                if (dialog.ShowDialog(this) == true) Status(Lang.S("Exported {0} to {1}.", Lang.Count(model.ExportTo(dialog.FileName), "{0} setting", "{0} settings"), dialog.FileName));
            }),
            Btn(Lang.S("Import from file"), () =>
            {
                var dialog = new OpenFileDialog { Filter = "Settings (*.cfg)|*.cfg" };
                // ShowDialog returns a nullable bool, so cancelling or closing the dialog counts
                // as false here.
                if (dialog.ShowDialog(this) != true) return;
                var (matched, unknown) = model.ImportFrom(dialog.FileName);
                Status(Lang.S("Took {0} from the file; {1} it named are not MidgardPlus settings.", matched, unknown) + Lang.S(NotSavedYet));
            }),
            Btn(Lang.S("Reset everything to defaults"), () =>
            {
                if (!Confirm(Lang.S("Put every setting back to its default?"))) return;
                model.ResetAllToVanilla();
                Status(Lang.S("Every setting is at its default.") + Lang.S(NotSavedYet));
            })));

        if (ValheimPlusMigrator.FindConfig(_gamePath) is not { } vplus) return;
        // The plan is made when the page is built, and the Carry these over button applies that
        // same report as listed.
        var report = ValheimPlusMigrator.Plan(vplus);
        page.Children.Add(Heading(Lang.S("From ValheimPlus")));
        foreach (var m in report.Applied) page.Children.Add(Line($"{Lang.S(m.Setting)} = {m.Value}   ({m.From}) {m.Note}"));
        if (report.NotCovered.Count > 0) page.Children.Add(Line(Lang.S("MidgardPlus has nothing for: {0}", string.Join(", ", report.NotCovered)), "Muted"));
        page.Children.Add(Row(Btn(Lang.S("Carry these over"), () =>
            Status(Lang.S("Carried over {0}.", Lang.Count(ValheimPlusMigrator.Apply(report, model.Entries), "{0} setting", "{0} settings")) + Lang.S(NotSavedYet)))));
    }

    /// <summary>
    /// On success the returned text becomes the status. On any exception the message is shown in a
    /// box instead. The page is rebuilt in both cases so it shows the new state.
    /// </summary>
    private void Try(Func<string> action)
    {
        try { Status(action()); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning); }
        ShowPage(_page);
    }

    private void UseLanguage(string code)
    {
        // When Set fails, the choice still applies to this run but is not kept.
        if (!Lang.Set(code)) Status(Lang.S("The language choice could not be saved; it holds until the launcher closes."));
        // These two buttons have their own fixed text, so they are renamed here before the nav,
        // primary and settings parts are rebuilt in the new language.
        SupportBtn.Content = Lang.S("Buy me a mead");
        SaveBtn.Content = Lang.S("Save");
        BuildNav();
        BuildPrimary();
        BuildSettings();
    }

    private async Task ShowSupportersAsync(TextBlock into)
    {
        // The two fetches run one after the other. Each one may come back null, and its line is
        // then left out; if every part is missing, the text is empty.
        var feed = await Support.FetchSupportersAsync();
        var stats = await Support.FetchStatsAsync();
        var lines = new System.Collections.Generic.List<string>();
        if (feed?.Goal is { } goal) lines.Add(Lang.S("{0}: {1} of {2}", goal.Text, goal.Current, goal.Target));
        if (feed is { Supporters.Count: > 0 }) lines.Add(Lang.S("Thank you: {0}", string.Join(", ", feed.Supporters.Select(s => s.Name))));
        if (stats is not null) lines.Add(Lang.S("{0} mod downloads, {1} launcher downloads, {2} likes", stats.ModDownloads, stats.LauncherDownloads, stats.Likes));
        into.Text = string.Join("\n", lines);
    }

    private async Task UpdateLauncherAsync()
    {
        // Every early return below clears Busy before setting the status. The success path does
        // not clear it, because it closes the window.
        Busy(true, Lang.S("Checking for a launcher update"), "");
        try
        {
            var release = await SelfUpdate.CheckAsync();
            if (release is null)
            {
                Busy(false, "", "");
                Status(Lang.S("The launcher feed has no release this launcher can use."));
                return;
            }
            if (!VersionOrder.IsNewer(release.Version, AppRegistration.Version))
            {
                Busy(false, "", "");
                Status(Lang.S("This launcher ({0}) is the newest.", AppRegistration.Version));
                return;
            }
            // When the launcher's folder can't be written to, the download page is opened instead
            // of updating in place.
            if (!SelfUpdate.CanWriteBeside(AppRegistration.CurrentExe))
            {
                Busy(false, "", "");
                Status(Lang.S("The launcher's folder can't take the update, so its download page is open."));
                Open(SelfUpdate.DownloadPage);
                return;
            }
            BusyDetail.Text = release.Version;
            // The download is saved in the folder of the running exe.
            var downloaded = await SelfUpdate.DownloadAsync(release, System.IO.Path.GetDirectoryName(AppRegistration.CurrentExe)!);
            // After the install and restart are handed off, Close ends this window.
            SelfUpdate.InstallAndRestart(AppRegistration.CurrentExe, downloaded, AppRegistration.Version);
            Close();
        }
        catch (Exception ex)
        {
            Busy(false, "", "");
            Status(Lang.S("The launcher update did not go through: {0}", ex.Message));
        }
    }

    // Once per start: old update files, the installed copy, the version Windows shows, and the Start menu offer.
    private async Task HousekeepingAsync()
    {
        if (_housekeepingDone) return;
        _housekeepingDone = true;
        // This call sits outside the try, so its exceptions reach the caller. Failures of the two
        // steps below are only logged.
        await SelfUpdate.CleanUpAsync(AppRegistration.CurrentExe);
        try
        {
            AppRegistration.UpgradeInstalledCopy();
            AppRegistration.RefreshDisplayVersion();
        }
        catch (Exception ex) { SelfUpdate.Log("housekeeping: " + ex.Message); }
        // The Start menu offer is skipped once it has been made, and also when this is the
        // installed copy running.
        if (AppRegistration.HasBeenOffered || AppRegistration.RunningInstalled()) return;
        if (Confirm(Lang.S("Add MidgardPlus Launcher to the Start menu, so it is there next time?")))
            Try(AppRegistration.Register);
        // The offer is marked as made whether the player accepts, declines or the registration
        // fails, because Try catches the failure.
        AppRegistration.MarkOffered();
    }
}
