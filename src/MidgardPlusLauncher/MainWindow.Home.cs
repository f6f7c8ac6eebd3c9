/*
 * Builds the Home page into the given panel: the game folder, a button to change it, and a choice
 * between the player and server side. The rest of the page appears only when the folder holds the
 * game: what is installed, a thank-you line, a pointer to new settings and any known conflicts.
 * ChangeFolder and UseSide both end in UseGame, which reloads the model and rebuilds the
 * navigation and the page, so Home shows the new folder or side at once.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// Home: the folder, the side, what is installed, the thank-you line and known conflicts.
public partial class MainWindow
{
    private void BuildHome(StackPanel page)
    {
        page.Children.Add(Heading(Lang.S("Valheim folder")));
        // An empty _gamePath shows a prompt instead of a blank folder line.
        page.Children.Add(Line(_gamePath.Length > 0 ? _gamePath : Lang.S("No Valheim folder found yet. Choose it with Change folder."), "Muted"));
        page.Children.Add(Row(Btn(Lang.S("Change folder"), ChangeFolder)));

        page.Children.Add(Heading(Lang.S("Settings for")));
        // The third Btn argument draws the button for the current side in the gold style.
        page.Children.Add(Row(
            Btn(Lang.S("My game"), () => UseSide(LauncherSide.Player), _side == LauncherSide.Player),
            Btn(Lang.S("My server"), () => UseSide(LauncherSide.Server), _side == LauncherSide.Server)));

        // Without a game folder the page ends after the side buttons, because the scan, versions
        // and conflicts all read from that folder.
        if (!ValheimLocator.IsValheimFolder(_gamePath)) return;

        var scan = PluginScan.Scan(_gamePath);
        page.Children.Add(Heading(Lang.S("What is installed")));
        page.Children.Add(Line(ValheimLocator.InstalledModVersion(_gamePath) is { } version
            ? Lang.S("MidgardPlus {0}", version) : Lang.S("MidgardPlus is not installed yet.")));
        page.Children.Add(Line(scan.HasBepInEx ? Lang.S("BepInEx is installed.") : Lang.S("BepInEx is not installed yet."), "Muted"));
        page.Children.Add(Line(scan.HasJotunn ? Lang.S("Jotunn is installed.") : Lang.S("Jotunn is not installed yet."), "Muted"));
        if (_thankFor is not null) page.Children.Add(Line(Support.ThanksLine(_thankFor), "Gold"));
        // CheckWhatsNew reads _model's entries, so it runs only with a model loaded; the pattern
        // matches only when at least one new setting was found.
        if (_model is not null && CheckWhatsNew() is { New.Count: > 0 } news)
            page.Children.Add(Row(Line(Lang.S("{0} new settings came with MidgardPlus {1}", news.New.Count, news.ModVersion), "Gold"),
                Btn(Lang.S("What's new"), () => ShowPage(TourPages.WhatsNew))));

        var conflicts = KnownConflicts.Find(scan);
        // With no conflicts, not even the heading is added.
        if (conflicts.Count == 0) return;
        page.Children.Add(Heading(Lang.S("Known conflicts")));
        foreach (var hit in conflicts)
            page.Children.Add(Line(Lang.S("{0} and {1}: {2} {3}", hit.First.DisplayName, hit.Second.DisplayName, Lang.S(hit.Rule.Why), Lang.S(hit.Rule.Fix))));
    }

    private void ChangeFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Lang.S("Choose the Valheim folder") };
        // ShowDialog returns a nullable bool; anything but true leaves the folder as it is.
        if (dialog.ShowDialog(this) != true) return;
        // A folder with neither executable is refused with a warning, and the current folder
        // stays.
        if (!ValheimLocator.IsValheimFolder(dialog.FolderName))
        {
            MessageBox.Show(this, Lang.S("{0} has no valheim.exe or valheim_server.exe. Choose the folder the game or the dedicated server is in.", dialog.FolderName),
                "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        UseGame(dialog.FolderName);
    }

    private void UseSide(LauncherSide side)
    {
        _side = side;
        // The side is stored by name and saved at once. A side with no remembered folder passes ""
        // to UseGame, which clears the model, so Home then shows the no-folder prompt.
        _sides.Side = side.ToString();
        _sides.Save();
        UseGame(_sides.FolderFor(side) ?? "");
    }
}
