/*
 * Builds the mod pages from a few fields that persist across rebuilds: the loaded Thunderstore
 * catalog, the chosen package, the search text and the open config file. Each button changes one
 * of these fields or the game folder. It then calls ShowPage(_page), which rebuilds the page from
 * that state. Installs and updates go through InstallModsAsync, which wraps an install delegate
 * with the busy overlay, the status line and the step-aside message. The catalog is loaded only
 * when Search is pressed. Until then there is no browse list, and installed mods show no update
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// Other mods (installed and from Thunderstore), importing a mod manager profile, and other mods' settings.
public partial class MainWindow
{
    /// <summary>
    /// Null until a Search has loaded it. BuildMods stops before the browse list while it is null,
    /// and the update check at each installed mod needs it.
    /// </summary>
    private ThunderstoreCatalog? _catalog;
    private ThunderstorePackage? _chosen;
    private string _modQuery = "";
    /// <summary>
    /// The other mod's .cfg file chosen on the settings page. It is kept across rebuilds so the
    /// choice and any unsaved edits stay.
    /// </summary>
    private BepInExConfig? _modCfg;

    private void BuildMods(StackPanel page)
    {
        var scan = PluginScan.Scan(_gamePath);
        var yours = new StackPanel();
        // The stored flag means collapsed, so it is inverted here. Each expand or collapse saves
        // it right away.
        var expander = new Expander { Header = Lang.S("Your mods"), IsExpanded = !SettingsView.LoadModsCollapsed(), Content = yours, Foreground = (System.Windows.Media.Brush)FindResource("Gold") };
        expander.Expanded += (_, _) => SettingsView.SaveModsCollapsed(false);
        expander.Collapsed += (_, _) => SettingsView.SaveModsCollapsed(true);
        page.Children.Add(expander);
        foreach (var p in scan.Plugins.Where(p => !p.IsCore))
        {
            yours.Children.Add(Line(p.DisplayName + (p.Version is null ? "" : " " + p.Version) + (p.InstalledByLauncher ? "  " + Lang.S("(installed by the launcher)") : ""), "Text", 14));
            foreach (var hit in PluginScan.Overlaps(p)) yours.Children.Add(Line(Lang.S("Overlaps with MidgardPlus: {0}", Lang.S(hit.Rule.Feature)), "Muted"));
            var actions = Row();
            if (p.InstalledByLauncher) actions.Children.Add(Btn(Lang.S("Remove"), () => RemoveMod(p)));
            // An update button appears only when the plugin has a FullName, the catalog holds that
            // package and IsUpdate says it is newer. A modpack goes through UpdatePackAsync so its
            // added mods come in. The task is discarded because InstallModsAsync catches and shows
            // its own failures.
            if (p.FullName is not null && _catalog?.Find(p.FullName) is { } latest && OtherModInstaller.IsUpdate(p, latest))
                actions.Children.Add(Btn(Lang.S("Update to {0}", latest.Version), () => _ = latest.IsModpack ? UpdatePackAsync(latest, scan) : InstallModsAsync(() => OtherModInstaller.InstallAsync(_gamePath, [latest], Progress()), [latest.FullName])));
            yours.Children.Add(actions);
        }

        page.Children.Add(Heading(Lang.S("Browse Thunderstore")));
        var query = Box(_modQuery);
        // The chosen package is cleared on a new search, so a report for a package from the old
        // results is not shown.
        page.Children.Add(Row(query, Btn(Lang.S("Search"), () => { _modQuery = query.Text; _chosen = null; _ = LoadCatalogAsync(); })));
        if (_catalog is null) return;
        if (_catalog.IsOfflineCopy) page.Children.Add(Line(Lang.S("Thunderstore did not answer, so this is the copy from {0:g}.", _catalog.FetchedAt.LocalDateTime), "Muted"));
        foreach (var p in _catalog.Search(_modQuery))
            page.Children.Add(Row(Btn(p.DisplayName, () => { _chosen = p; ShowPage(_page); }, p == _chosen), Line(p.Description, "Muted")));
        if (_chosen is not null) BuildReport(page, _chosen, scan);
    }

    private void BuildReport(StackPanel page, ThunderstorePackage p, PluginScan scan)
    {
        var now = DateTimeOffset.Now;
        // The null-forgiving catalog is sound here: this method is called only from BuildMods
        // after its null check returned early.
        var report = Compatibility.Check(p, _catalog!, scan, now);
        page.Children.Add(Heading(p.FullName + " " + p.Version));
        foreach (var hit in report.Overlaps)
            page.Children.Add(Line(Lang.S("{0}: {1} {2}", Lang.S(hit.Rule.Feature), Lang.S(hit.Rule.Covers), Lang.S(hit.Rule.IfBoth))));
        page.Children.Add(Line(Compatibility.Describe(report.Staleness, p.Updated, now), "Muted"));
        foreach (var d in report.Dependencies)
            page.Children.Add(Line(Lang.S("Needs {0}: {1}", d.Ref.FullName, d.Note), "Muted"));
        // A blocker ends the report before the Install button, so that package cannot be installed
        // from here.
        if (report.Blocker is not null) { page.Children.Add(Line(report.Blocker, "Gold")); return; }
        // For a modpack, the names given for the step-aside message are its mods plus the pack
        // itself. For a single package they are every entry of the install order, dependencies
        // included.
        page.Children.Add(Row(Btn(Lang.S("Install"), () => _ = p.IsModpack
            ? InstallModsAsync(() => OtherModInstaller.InstallPackAsync(_gamePath, p, Compatibility.PackInstallList(report.Dependencies), Compatibility.PackModNames(report.Dependencies), Progress()),
                Compatibility.PackModNames(report.Dependencies).Append(p.FullName))
            : InstallModsAsync(() => OtherModInstaller.InstallAsync(_gamePath, report.InstallOrder, Progress()), report.InstallOrder.Select(x => x.FullName)), gold: true)));
    }

    // A modpack's update goes the way its install goes, so the mods its new version adds come in too.
    private Task UpdatePackAsync(ThunderstorePackage pack, PluginScan scan)
    {
        // Rechecks the pack against the current catalog so the dependency list is that of the new
        // version.
        var deps = Compatibility.Check(pack, _catalog!, scan, DateTimeOffset.Now).Dependencies;
        return InstallModsAsync(() => OtherModInstaller.InstallPackAsync(_gamePath, pack, Compatibility.PackInstallList(deps), Compatibility.PackModNames(deps), Progress()),
            Compatibility.PackModNames(deps).Append(pack.FullName));
    }

    /// <summary>
    /// A Progress created here captures the UI context, so each step's label and detail are written
    /// on the UI thread even when reported from a worker.
    /// </summary>
    private Progress<InstallStep> Progress() => new(s => { BusyTitle.Text = s.Label; BusyDetail.Text = s.Detail; });

    private async Task LoadCatalogAsync()
    {
        Busy(true, Lang.S("Reading Thunderstore"), "");
        // If loading fails, _catalog keeps whatever it held before and only the status line says
        // why. The page is rebuilt either way.
        try { _catalog = await ThunderstoreCatalog.LoadAsync(); }
        catch (Exception ex) { Status(Lang.S("Thunderstore could not be read: {0}", ex.Message)); }
        finally { Busy(false, "", ""); }
        ShowPage(_page);
    }

    // Installs, then says what MidgardPlus steps aside for, and shows the new state everywhere.
    private async Task InstallModsAsync(Func<Task> install, IEnumerable<string> names)
    {
        Busy(true, Lang.S("Installing mods"), "");
        try
        {
            await install();
            // The busy overlay is cleared before any dialog, so the message box is not shown under
            // it.
            Busy(false, "", "");
            Status(Lang.S("Installed."));
            // An empty string means MidgardPlus steps aside for none of the installed names, and
            // then no dialog appears.
            var block = Compatibility.StepAsideBlock(names);
            if (block.Length > 0) MessageBox.Show(this, block, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Busy(false, "", "");
            MessageBox.Show(this, ex.Message, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        ShowPage(_page);
    }

    private void RemoveMod(InstalledPlugin p)
    {
        try
        {
            // A marker with a PackMods list means the plugin was installed as a modpack. Its
            // removal also takes the pack's mods, and their names are listed in the status.
            if (OtherModInstaller.ReadMarker(p.Path)?.PackMods is not null)
                Status(Lang.S("Removed {0} and its mods: {1}.", p.DisplayName, string.Join(", ", OtherModInstaller.UninstallPack(_gamePath, p.Path))));
            else
            {
                OtherModInstaller.Uninstall(_gamePath, p.Path);
                Status(Lang.S("Removed {0}.", p.DisplayName));
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning); }
        ShowPage(_page);
    }

    // ----------------- Import -----------------

    private void BuildImport(StackPanel page)
    {
        var profiles = ProfileImport.Discover();
        if (profiles.Count == 0) page.Children.Add(Line(Lang.S("No r2modman, Thunderstore Mod Manager or Gale profile was found on this PC."), "Muted"));
        foreach (var profile in profiles)
        {
            page.Children.Add(Line(profile.Manager + ": " + profile.Name, "Gold", 14));
            page.Children.Add(Line(Lang.Count(profile.Importable, "{0} mod to import", "{0} mods to import"), "Muted"));
            page.Children.Add(Row(Btn(Lang.S("Import"), async () =>
            {
                Busy(true, Lang.S("Importing {0}", profile.Name), "");
                try
                {
                    // The progress is created here on the UI thread before Task.Run, so the import
                    // can report from the thread pool.
                    var progress = Progress();
                    var result = await Task.Run(() => ProfileImport.Import(_gamePath, profile, progress));
                    Busy(false, "", "");
                    Status(Lang.S("Imported {0}, skipped {1}, failed {2}, added {3} config files.", result.Installed, result.Skipped, result.Failed, result.Configs));
                    // A report dialog is shown only when Report returns non-empty text.
                    if (ProfileImport.Report(result) is { Length: > 0 } report)
                        MessageBox.Show(this, report, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Busy(false, "", "");
                    MessageBox.Show(this, ex.Message, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                ShowPage(_page);
            })));
        }
    }

    // ----------------- Other mods' settings -----------------

    private void BuildModSettings(StackPanel page)
    {
        var folder = Path.Combine(_gamePath, "BepInEx", "config");
        // The launcher's own config is left out. Files are sorted ignoring case. A missing config
        // folder gives an empty list.
        var files = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.cfg").Where(f => !SettingsLockFile.IsOurConfig(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        if (files.Count == 0) { page.Children.Add(Line(Lang.S("No other mod has written a settings file yet."), "Muted")); return; }
        // The choice is restored by file name, because every rebuild makes a new ComboBox.
        var choose = new ComboBox { ItemsSource = files.Select(Path.GetFileName).ToList(), Width = 320, HorizontalAlignment = HorizontalAlignment.Left, SelectedItem = _modCfg is null ? null : Path.GetFileName(_modCfg.Path) };
        // SelectedIndex indexes files directly because ItemsSource keeps the same order. The
        // handler is attached after SelectedItem is set, so restoring the choice does not reload
        // the file.
        choose.SelectionChanged += (_, _) => { _modCfg = BepInExConfig.Load(files[choose.SelectedIndex]); ShowPage(_page); };
        page.Children.Add(choose);
        // If the chosen file has vanished from the folder since it was loaded, only the picker is
        // shown.
        if (_modCfg is null || !files.Contains(_modCfg.Path)) return;
        var cfg = _modCfg;
        page.Children.Add(Row(Btn(Lang.S("Save {0}", Path.GetFileName(cfg.Path)), () =>
        {
            // Save returns the counts of changed and added entries, and keeps the previous file
            // beside it under the .launcher-backup name.
            var (updated, added) = cfg.Save();
            Status(Lang.S("Saved {0}: {1} changed, {2} added. The old file is kept as {3}.", Path.GetFileName(cfg.Path), updated, added, Path.GetFileName(cfg.Path) + ".launcher-backup"));
        }, gold: true)));
        foreach (var section in cfg.Sections)
        {
            page.Children.Add(Heading(section));
            // Entries are grouped under their sections in the order cfg.Sections gives.
            foreach (var entry in cfg.Entries.Where(e => e.Section == section)) page.Children.Add(Card(entry));
        }
    }
}
