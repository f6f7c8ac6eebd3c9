/*
 * Holds the main window's shared state and its navigation. Pages lists what can be shown for the
 * loaded model and folder, ShowPage rebuilds the panel from scratch, and UseGame swaps folder and
 * model, then rebuilds the navigation, the primary button and the page. Window_Loaded restores the
 * side and folder, may start the tour, then awaits its background refreshes one after another
 * before rebuilding Home. The primary button offers Install, Update or Play by comparing the
 * installed version with the latest one. Tour steps find their targets by name, navigation key,
 * card tag or button text in the built page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// The shell: the pages, the status line, the busy overlay, the game folder and the tour.
public partial class MainWindow
{
    /// <summary>
    /// An empty string means no folder has been chosen.
    /// </summary>
    private string _gamePath = "";
    private LauncherSide _side;
    private SideStore _sides = new();
    /// <summary>
    /// Null whenever _gamePath is not a game folder; every page that reads it is offered only while
    /// it is set.
    /// </summary>
    private SettingsModel? _model;
    private string? _thankFor;
    private bool _procBusy;
    /// <summary>
    /// Kept across rebuilds; ShowPage falls back to the first page when this key is not offered.
    /// </summary>
    private string _page = TourPages.Home;
    private string? _latest;
    private List<ValheimProcess> _processes = new();
    /// <summary>
    /// A page builder may set this label; ShowPage clears it, so ApplyProcesses only ever writes to
    /// a label on the page being shown.
    /// </summary>
    private TextBlock? _processText;
    private TourOverlay? _tour;
    private TourRun? _run;

    /// <summary>
    /// The number of seconds appears in the stop confirmation text.
    /// </summary>
    private static readonly TimeSpan GameCloseWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ServerSaveWait = TimeSpan.FromMinutes(1);

    public MainWindow() => InitializeComponent();

    // Every page: its key (the one the tour uses), its title in the sidebar and how it is built.
    private IEnumerable<(string Key, string Title, Action<StackPanel> Build)> Pages()
    {
        // Home is always offered and always first, which makes it ShowPage's fallback.
        yield return (TourPages.Home, Lang.S("Home"), BuildHome);
        // Presets and What's new need a loaded model.
        if (_model is not null)
        {
            yield return (TourPages.Presets, Lang.S("Presets"), BuildPresets);
            yield return (TourPages.WhatsNew, Lang.S("What's new"), BuildWhatsNew);
        }
        // These pages read the folder itself, so they need a game folder.
        if (ValheimLocator.IsValheimFolder(_gamePath))
        {
            yield return (TourPages.OtherMods, Lang.S("Mods"), BuildMods);
            yield return (TourPages.Import, Lang.S("Import"), BuildImport);
            yield return (TourPages.ModSettings, Lang.S("Mod settings"), BuildModSettings);
        }
        foreach (var page in SettingsPages()) yield return page;
        yield return (TourPages.MyServer, Lang.S("My server"), BuildMyServer);
        yield return (TourPages.Support, Lang.S("Help and tools"), BuildSupport);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SupportBtn.Content = Lang.S("Buy me a mead");
        SaveBtn.Content = Lang.S("Save");
        _sides = SideStore.Load();
        _side = _sides.Current;
        // The folder remembered for the side comes first, then the one ValheimLocator.Find
        // returns, else none.
        UseGame(_sides.FolderFor(_side) ?? ValheimLocator.Find() ?? "");
        // The tour starts before the awaits, so it does not wait for the slower refreshes.
        StartTour(TourSteps.Plan(TourSteps.All, TourState.SeenVersion(), AppRegistration.Version));
        // Each refresh finishes before the next one starts.
        await HousekeepingAsync();
        await RefreshProcessesAsync();
        await KnownConflicts.RefreshAsync();
        await RefreshLatestAsync();
        // Home is rebuilt only if the user is still on it, so a page they moved to is not reset.
        if (_page == TourPages.Home) BuildSettings();
    }

    // The MidgardPlus version Install and Update bring (the held one, else the newest), for the primary button.
    private async Task RefreshLatestAsync()
    {
        // On failure the error is logged and _latest keeps its earlier value; the primary button
        // is rebuilt either way.
        try { _latest = (await new ModInstaller().LatestModAsync()).Version; }
        catch (Exception ex) { SelfUpdate.Log("latest MidgardPlus: " + ex.Message); }
        BuildPrimary();
    }

    private void Status(string text) => StatusText.Text = text;

    private void Busy(bool on, string title, string detail)
    {
        BusyOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        BusyTitle.Text = title;
        BusyDetail.Text = detail;
    }

    /// <summary>
    /// "saving" becomes "Saving"; an empty string is returned unchanged.
    /// </summary>
    private static string Cap(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    // A folder that is a Valheim game or server gets its settings loaded and is remembered for the side.
    private void UseGame(string folder)
    {
        // Null becomes "".
        _gamePath = folder ?? "";
        // Loading a fresh model drops any unsaved edits; SaveOrDiscardChanges relies on this to
        // throw changes away.
        _model = ValheimLocator.IsValheimFolder(_gamePath) ? SettingsModel.Load(_gamePath) : null;
        if (_model is not null)
        {
            // A folder is remembered for the side only when its settings loaded.
            _sides.Remember(_side, _gamePath);
            _sides.Save();
        }
        // The navigation is rebuilt first because the pages on offer depend on the model and the
        // folder.
        BuildNav();
        BuildPrimary();
        BuildSettings();
    }

    // The page being shown, built again from the model.
    private void BuildSettings() => ShowPage(_page);

    private void BuildNav()
    {
        NavPanel.Children.Clear();
        foreach (var (key, title, _) in Pages())
        {
            // The search is cleared so the chosen page does not open as search results.
            var b = Btn(title, () => { SearchBox.Text = ""; ShowPage(key); });
            b.Tag = key;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            NavPanel.Children.Add(b);
        }
    }

    private void ShowPage(string key)
    {
        // A missing key gives a default tuple whose Build is null, and that sends the window to
        // the first page.
        var page = Pages().FirstOrDefault(p => p.Key == key);
        if (page.Build is null) page = Pages().First();
        _page = page.Key;
        PageHeading.Text = page.Title;
        // Collapsed before every build; pages that search make it visible again.
        SearchBox.Visibility = Visibility.Collapsed;
        // Dropped so a label from the old page is never updated.
        _processText = null;
        PagePanel.Children.Clear();
        page.Build(PagePanel);
        foreach (var b in NavPanel.Children.OfType<Button>())
            b.Style = (Style)FindResource(Equals(b.Tag, _page) ? "BtnGold" : "Btn");
        PageScroll.ScrollToTop();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null) { Status(Lang.S("Choose your Valheim folder on Home first.")); return; }
        // Save returns the text for the status line.
        Status(_model.Save());
        // The rebuild refreshes the change marks on the cards.
        BuildSettings();
    }

    private void Support_Click(object sender, RoutedEventArgs e) => Open(Support.KofiUrl);

    /// <summary>
    /// UseShellExecute lets the system open the link in its default handler.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    // ----------------- Install, update or play -----------------

    private PrimaryAction Primary =>
        ValheimLocator.InstalledModVersion(_gamePath) is not { } installed ? PrimaryAction.Install
        : VersionOrder.IsNewer(_latest, installed) ? PrimaryAction.Update
        : PrimaryAction.Play;

    /// <summary>
    /// The Update label shows _latest, or nothing when it is still unknown.
    /// </summary>
    private void BuildPrimary() => PrimaryBtn.Content = Primary switch
    {
        PrimaryAction.Install => Lang.S("Install MidgardPlus"),
        PrimaryAction.Update => Lang.S("Update to {0}", _latest ?? ""),
        _ => Lang.S("Play"),
    };

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Install and Update both go through InstallOrUpdate_Click.
        if (Primary != PrimaryAction.Play) { InstallOrUpdate_Click(sender, e); return; }
        // Unsaved changes are handled before the running game; a cancel or a running game stops
        // the launch.
        if (!SaveOrDiscardChanges("playing") || RefuseWhileGameRuns("playing")) return;
        try { GameLauncher.Play(_gamePath); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // True when Valheim is running, after offering to close it.
    private bool RefuseWhileGameRuns(string doing)
    {
        if (!GameLauncher.ClientRunning()) return false;
        if (MessageBox.Show(this, Lang.S("Valheim is running. Close it before {0}?", Lang.Or("doing." + doing, doing)),
                "MidgardPlus Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _ = StopAsync(StopWhat.Game, doing);
        return true;
    }

    // False when the player cancels; unsaved changes are saved or thrown away first.
    private bool SaveOrDiscardChanges(string doing)
    {
        // With no model or nothing changed there is nothing to ask.
        if (_model is null || !_model.HasChanges) return true;
        var answer = MessageBox.Show(this,
            Lang.S("You have changes that are not saved yet. Save them before {0}? No throws them away.", Lang.Or("doing." + doing, doing)),
            "MidgardPlus Launcher", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes) Status(_model.Save());
        else UseGame(_gamePath);
        return true;
    }

    // What an update added to the settings list, and with the start-off switch on, those settings at the game's values.
    private void NoteUpdateAdded(List<ConfigEntry>? before, List<ConfigEntry>? after, bool startOff, string version)
    {
        // Without a new list there is nothing to compare.
        if (after is null) return;
        var added = SettingVanilla.NewSettings(before, after);
        if (added.Count == 0) return;
        // The file is written only when StartMissingOff changed at least one setting.
        if (startOff && _model is not null && SettingVanilla.StartMissingOff(_model.Entries) > 0) _model.WriteMissing();
        Status(Lang.S("MidgardPlus {0} brought {1}: {2}.", version, Lang.Count(added.Count, "{0} new setting", "{0} new settings"),
                   string.Join(", ", added.Select(s => s.Key)))
               + (startOff ? " " + Lang.S("They start at the game's values.") : ""));
    }

    // ----------------- Valheim processes -----------------

    private async Task RefreshProcessesAsync()
    {
        // Find runs on a pool thread; after the await the result is applied on the UI thread.
        try { ApplyProcesses(await Task.Run(ValheimProcesses.Find)); }
        catch (Exception ex) { SelfUpdate.Log("processes: " + ex.Message); }
    }

    private void ApplyProcesses(List<ValheimProcess> found)
    {
        _processes = found;
        if (_processText is not null) _processText.Text = ValheimProcesses.Describe(found);
    }

    /// <summary>
    /// A process with no known world adds nothing to the text.
    /// </summary>
    private static string Worlds(ValheimProcess v) => v.World is { } world ? Lang.S(" (world {0})", world) : "";

    private string ConfirmText(StopWhat what, List<ValheimProcess> games, List<ValheimProcess> servers)
    {
        var parts = new List<string>();
        // With one game and one server the text joins two parts with " and "; stopping everything
        // adds the helpers as a third part.
        if (games.Count > 0) parts.Add(Lang.S("close Valheim, forcing it after {0} seconds", GameCloseWait.TotalSeconds));
        parts.AddRange(servers.Select(s => Lang.S("stop the server{0} with Ctrl+C, so it saves the world first", Worlds(s))));
        if (what == StopWhat.Everything) parts.Add(Lang.S("close the leftover Valheim helpers"));
        return Lang.S("The launcher will {0}. Go ahead?", string.Join(Lang.S(" and "), parts));
    }

    private async Task ForceStopServerIfConfirmed(ValheimProcess v, string reason, List<string> ok, List<string> problems)
    {
        // Saying No records the reason as a problem and leaves the server running.
        if (MessageBox.Show(this, Lang.S("The server{0} did not stop safely: {1}\n\nForce it to stop? The launcher backs the world up first.", Worlds(v), reason),
                "MidgardPlus Launcher", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            problems.Add(reason);
            return;
        }
        try
        {
            // The backup comes first; if it throws, the server is not forced to stop.
            var (folder, files) = ValheimProcesses.BackupServerWorld(v, DateTime.Now);
            ok.Add(Lang.S("backed up {0} to {1}", Lang.Count(files, "{0} world file", "{0} world files"), folder));
        }
        catch (Exception ex)
        {
            problems.Add(Lang.S("The world could not be backed up, so the server was left running: {0}", ex.Message));
            return;
        }
        StopResult r = await ValheimProcesses.ForceStopAsync(v);
        SelfUpdate.Log($"processes: {r.Outcome}: {r.Detail}");
        // Forced and Gone both count as stopped.
        if (r.Outcome is StopOutcome.Forced or StopOutcome.Gone) ok.Add(Lang.S("force stopped the server{0}", Worlds(v)));
        else problems.Add(r.Detail);
    }

    // ----------------- The tour -----------------

    private void StartTour(TourPlan plan)
    {
        // A plan with no kind or no steps starts nothing.
        if (plan.Kind == TourKind.None || plan.Steps.Count == 0) return;
        _run = new TourRun(plan, AppRegistration.Version);
        // The overlay and its handlers are made once; the handlers read _run, which each StartTour
        // replaces, so they always drive the newest run.
        if (_tour is null)
        {
            _tour = new TourOverlay(this, Root);
            _tour.NextPressed += () => { if (_run!.Next()) ShowStep(); else _tour.Close(); };
            _tour.BackPressed += () => { if (_run!.Back()) ShowStep(); };
            _tour.SkipPressed += () => { _run!.Skip(); _tour.Close(); };
        }
        ShowStep();
    }

    private void ShowStep()
    {
        var step = _run!.Current;
        // The page changes only when the step names another page that is on offer.
        if (step.Page.Length > 0 && step.Page != _page && Pages().Any(p => p.Key == step.Page)) ShowPage(step.Page);
        // Targets go in as a function so the overlay resolves them after the page has been built.
        _tour!.Show(TourCard.From(_run), () => Targets(step.Targets));
    }

    /// <summary>
    /// The help button starts a page tour for the page being shown.
    /// </summary>
    private void PageHelp_Click(object sender, RoutedEventArgs e) => StartTour(new TourPlan(TourKind.Page, TourSteps.ForPage(_page)));

    // The first alternative whose elements all resolve; none gives no targets.
    private IReadOnlyList<FrameworkElement> Targets(string targets)
    {
        foreach (var alternative in TourSteps.ParseTargets(targets))
        {
            var found = alternative.Select(t => Target(t.Kind, t.Ref)).ToList();
            // One element that cannot be found rules out the whole alternative.
            if (found.All(f => f is not null)) return found!;
        }
        return Array.Empty<FrameworkElement>();
    }

    private FrameworkElement? Target(string kind, string reference) => kind switch
    {
        "name" => FindName(reference) as FrameworkElement,
        "nav" => NavPanel.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, reference)),
        "card" => Descendants(PagePanel).FirstOrDefault(f => f.Tag is string tag && tag.StartsWith("card:", StringComparison.Ordinal)
                      && (reference == "*" || tag[5..] == reference)),
        "panel" => Descendants(PagePanel).OfType<Button>().FirstOrDefault(b => b.Content is string text && text.StartsWith(Lang.S(reference), StringComparison.Ordinal)),
        "heading" => _run?.Current.Page == _page ? PageHeading : null,
        _ => null,
    };

    private static IEnumerable<FrameworkElement> Descendants(DependencyObject parent)
    {
        // Walks the logical tree depth first, so elements come out in the order they were added.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is FrameworkElement f) yield return f;
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    // ----------------- Building blocks for the pages -----------------

    private Button Btn(string text, Action click, bool gold = false)
    {
        var b = new Button { Content = text, Style = (Style)FindResource(gold ? "BtnGold" : "Btn") };
        // The action runs on every click; Btn adds nothing else to it.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The brush is a resource key, such as "Muted" or "Gold", looked up in the window's resources.
    /// </summary>
    private TextBlock Line(string text, string brush = "Text", double size = 13) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = size,
        Foreground = (Brush)FindResource(brush),
        Margin = new Thickness(0, 2, 0, 4),
    };

    private TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 16,
        Foreground = (Brush)FindResource("Gold"),
        Margin = new Thickness(0, 14, 0, 4),
    };

    private static WrapPanel Row(params UIElement[] children)
    {
        // A WrapPanel lets long rows of buttons or chips flow onto the next line.
        var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var c in children) row.Children.Add(c);
        return row;
    }
}
