/*
 * A WPF dialog that collects connection details for a rented game server and passes them to
 * HostedInstaller to probe or install, or to HostedSettings to push the player's settings. Each of
 * the three network buttons builds a HostedTarget through Target(), which first re-parses the
 * address box so that a pasted URL's protocol and port take effect. It then disables all four
 * buttons through SetBusy until the awaited call finishes, and writes the outcome or the exception
 * message into the status line. Saved details are loaded from HostedServerStore when the window is
 * built, and are written back only after InstallAsync returns while Remember is ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

/// <summary>
/// Installs the mod on a rented server by SFTP or FTP: finds the server on the host's disk, downloads the newest
/// BepInEx and Jotunn and MidgardPlus, puts them where the game looks, and keeps the settings already on the server.
/// </summary>
public sealed class HostedServerWindow : Window
{
    private readonly ComboBox _protocol = new();
    private readonly TextBox _host = new(), _port = new(), _user = new(), _folder = new();
    private readonly PasswordBox _password = new();
    private readonly CheckBox _remember = new(), _rememberPassword = new();
    private readonly TextBlock _status = new();
    private readonly Button _install = new(), _test = new(), _forget = new(), _send = new();

    /// <summary>
    /// Set to true only after InstallAsync returns without throwing, so the owner can read it after
    /// the window closes to see whether anything was installed.
    /// </summary>
    public bool Installed { get; private set; }
    /// <summary>
    /// Re-entry guard shared by the async void click handlers. The disabled buttons already block
    /// most repeat clicks, and this flag covers anything that slips past them.
    /// </summary>
    private bool _busy;

    /// <summary>The configuration the player is editing, the same list the settings page shows. Taken as a func
    /// so the window also sees what every opening of it sees: the settings saved in the meantime.</summary>
    private readonly System.Func<IReadOnlyList<ConfigEntry>> _mySettings;

    /// <summary>
    /// The caller supplies mySettings, which is called each time Send is pressed rather than once
    /// here.
    /// </summary>
    public HostedServerWindow(Window owner, System.Func<IReadOnlyList<ConfigEntry>> mySettings)
    {
        _mySettings = mySettings;
        Owner = owner;
        Title = Lang.S("Install to a rented server");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // Paint resolves brushes from application resources, and FindResource throws if a key is
        // missing, so each key used here must exist in the app's resource dictionaries.
        Background = Paint("Bg");

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(new TextBlock
        {
            Text = Lang.S("Install to a rented server"),
            FontSize = 18,
            Foreground = Paint("Gold"),
            Margin = new Thickness(0, 0, 0, 6),
        });
        root.Children.Add(Note(Lang.S("For a server you rent from a host such as BisectHosting, G-Portal or Nitrado. The launcher finds the Valheim server, downloads the newest BepInEx, Jotunn and MidgardPlus, and puts them in the right folders over SFTP or FTP. If the host already set BepInEx up, that is left alone. Settings already on the server are kept, and a full settings file is written if there is none.")));
        root.Children.Add(Note(Lang.S("In your host's panel, look for SFTP or FTP details and copy them in. You can paste the whole address, such as sftp://something.host.com:2022, into Address. Stop the server before installing.")));

        _protocol.Items.Add(new ComboBoxItem { Content = "SFTP" });
        _protocol.Items.Add(new ComboBoxItem { Content = "FTP" });
        _protocol.Items.Add(new ComboBoxItem { Content = "FTPS" });
        _protocol.SelectedIndex = 0;
        _protocol.SelectionChanged += Protocol_Changed;
        _port.Text = HostedInstaller.DefaultPort("SFTP").ToString();
        _folder.Text = "/";
        // A pasted address such as "sftp://host.com:2022" is split into protocol, host and port when the box loses focus.
        _host.LostFocus += Host_LostFocus;
        StylePassword(_password);

        root.Children.Add(Row(Lang.S("Connection"), _protocol));
        root.Children.Add(Row(Lang.S("Address"), _host));
        root.Children.Add(Row(Lang.S("Port"), _port));
        root.Children.Add(Row(Lang.S("Username"), _user));
        root.Children.Add(Row(Lang.S("Password"), _password));
        root.Children.Add(Row(Lang.S("Server folder"), _folder));
        root.Children.Add(Note(Lang.S("Leave it as / unless your host keeps the server somewhere else. The launcher also checks the places hosts usually use, such as /home/container, and uploads nothing unless it finds valheim_server.")));

        _remember.Content = Lang.S("Remember this server on this PC, so updating it is one click");
        _remember.IsChecked = true;
        _remember.Foreground = Paint("Text");
        _remember.Margin = new Thickness(0, 6, 0, 2);
        _rememberPassword.Content = Lang.S("Remember the password too, encrypted so only your Windows account can read it");
        _rememberPassword.IsChecked = true;
        _rememberPassword.Foreground = Paint("Text");
        _rememberPassword.Margin = new Thickness(20, 2, 0, 6);
        // Only the Checked and Unchecked events toggle the password box. Its starting state relies
        // on both boxes starting ticked and enabled.
        _remember.Checked += (_, _) => _rememberPassword.IsEnabled = true;
        _remember.Unchecked += (_, _) => _rememberPassword.IsEnabled = false;
        root.Children.Add(_remember);
        root.Children.Add(_rememberPassword);

        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        _install.Content = Lang.S("Install / Update on the server");
        _install.Style = (Style)Application.Current.FindResource("BtnGold");
        _install.Click += Install_Click;
        _test.Content = Lang.S("Test connection");
        _test.Style = (Style)Application.Current.FindResource("Btn");
        _test.Margin = new Thickness(8, 0, 0, 0);
        _test.Click += Test_Click;
        _send.Content = Lang.S("Send my settings to the server");
        _send.Style = (Style)Application.Current.FindResource("Btn");
        _send.Margin = new Thickness(8, 0, 0, 6);
        _send.ToolTip = Lang.S("Makes the server's MidgardPlus settings match your settings page. Settings only the server has are kept, and its old file is saved beside it.");
        _send.Click += Send_Click;
        _forget.Content = Lang.S("Forget this server");
        _forget.Style = (Style)Application.Current.FindResource("Btn");
        _forget.Margin = new Thickness(8, 0, 0, 0);
        _forget.Click += Forget_Click;
        buttons.Children.Add(_install);
        buttons.Children.Add(_test);
        buttons.Children.Add(_send);
        buttons.Children.Add(_forget);
        root.Children.Add(buttons);

        _status.TextWrapping = TextWrapping.Wrap;
        _status.Foreground = Paint("Text");
        _status.Margin = new Thickness(0, 14, 0, 0);
        _status.FontSize = 12;
        root.Children.Add(_status);

        Content = root;
        // Fill runs last, once every control and handler exists, because selecting the saved
        // protocol raises Protocol_Changed.
        Fill(HostedServerStore.Load());
    }

    private void Fill(SavedHostedServer? saved)
    {
        // The Forget button is only offered when something is actually stored.
        _forget.Visibility = saved is null ? Visibility.Collapsed : Visibility.Visible;
        if (saved is null) return;
        for (var i = 0; i < _protocol.Items.Count; i++)
            if ((_protocol.Items[i] as ComboBoxItem)?.Content as string == saved.Protocol)
                _protocol.SelectedIndex = i;
        _host.Text = saved.Host;
        _port.Text = saved.Port.ToString();
        _user.Text = saved.User;
        _folder.Text = saved.Folder;
        // Unprotect can return null, in which case the password box stays empty. The checkbox
        // below still reflects whether a protected password was stored at all, even if decrypting
        // it failed.
        var password = HostedServerStore.Unprotect(saved.ProtectedPassword);
        if (password is not null) _password.Password = password;
        _rememberPassword.IsChecked = saved.ProtectedPassword is not null;
        // A missing LastInstalled shows the word "before" instead of a time, and a missing
        // LastVersion drops the version clause entirely. Russian output uses the ru-RU culture for
        // month names, and everything else uses the current culture.
        _status.Text = Lang.S("Remembered from {0}{1}. Press Install / Update to bring it up to date.",
            saved.LastInstalled?.ToLocalTime().ToString("d MMM HH:mm", Lang.IsRussian ? System.Globalization.CultureInfo.GetCultureInfo("ru-RU") : System.Globalization.CultureInfo.CurrentCulture) ?? Lang.S("before"),
            saved.LastVersion is null ? "" : Lang.S(", when MidgardPlus {0} went on", saved.LastVersion));
    }

    private static Brush Paint(string key) => (Brush)Application.Current.FindResource(key);

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Paint("Muted"),
        Margin = new Thickness(0, 0, 0, 8),
    };

    /// <summary>
    /// Lays out a fixed 120-pixel label column, with the field stretching across the remaining
    /// width.
    /// </summary>
    private static Grid Row(string label, Control field)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Paint("Text"), FontSize = 12 };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(field, 1);
        grid.Children.Add(text);
        grid.Children.Add(field);
        return grid;
    }

    private static void StylePassword(PasswordBox box)
    {
        box.Background = Paint("PanelHi");
        box.Foreground = Paint("Text");
        box.BorderBrush = Paint("Line");
        box.Padding = new Thickness(6, 4, 6, 4);
    }

    /// <summary>
    /// Falls back to "SFTP" when nothing is selected, so callers always receive a protocol name.
    /// </summary>
    private string Protocol() => (_protocol.SelectedItem as ComboBoxItem)?.Content as string ?? "SFTP";

    private void Protocol_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Move the port onto the chosen protocol, but only when it is still one of the two defaults. A port somebody
        // typed, because their host gave them one, is never overwritten.
        var typed = _port.Text.Trim();
        // Example: with SFTP chosen and "2022" typed, switching to FTP keeps 2022. With "22" or an
        // empty box, the port becomes DefaultPort("FTP").
        if (typed.Length == 0 || typed == "22" || typed == "21")
            _port.Text = HostedInstaller.DefaultPort(Protocol()).ToString();
    }

    /// <summary>Pull a protocol and a port out of whatever was pasted into Address. <c>sftp://host:2022</c> becomes
    /// SFTP on 2022 with the bare host.</summary>
    private void Host_LostFocus(object sender, RoutedEventArgs e)
    {
        // ParseAddress yields a scheme and a port, each possibly null, plus the bare host.
        var (scheme, bare, port) = HostedInstaller.ParseAddress(_host.Text);
        // Only switch protocol when the address says one; a plain "files.example.com" leaves the chosen protocol alone.
        if (scheme is not null)
            for (var i = 0; i < _protocol.Items.Count; i++)
                if ((_protocol.Items[i] as ComboBoxItem)?.Content as string == scheme)
                    _protocol.SelectedIndex = i;
        // A port found in the address replaces whatever is in the Port box, including a port that
        // was typed by hand.
        if (port is not null)
            _port.Text = port.Value.ToString();
        // The box is rewritten only when the parse produced a non-empty host that differs from the
        // trimmed text. An unparseable address is therefore never blanked.
        if (bare.Length > 0 && bare != _host.Text.Trim())
            _host.Text = bare;
    }

    private HostedTarget? Target()
    {
        Host_LostFocus(this, new RoutedEventArgs());
        // Accepts 1 to 65535. Values such as "0", "70000" or "22a" stop the action with a hint in
        // the status line.
        if (!int.TryParse(_port.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            _status.Text = Lang.S("The port is a number from your host's panel, usually 22 for SFTP, 2022 on some hosts, or 21 for FTP.");
            return null;
        }
        if (_host.Text.Trim().Length == 0 || _user.Text.Trim().Length == 0)
        {
            _status.Text = Lang.S("Enter the address and username from your host's panel.");
            return null;
        }
        // Host and user are trimmed. The password and folder are passed exactly as typed.
        return new HostedTarget(Protocol(), _host.Text.Trim(), port, _user.Text.Trim(), _password.Password, _folder.Text);
    }

    /// <summary>
    /// All four buttons are disabled together, so Forget cannot wipe stored details while a
    /// transfer is running.
    /// </summary>
    private void SetBusy(bool on)
    {
        _busy = on;
        _install.IsEnabled = !on;
        _test.IsEnabled = !on;
        _send.IsEnabled = !on;
        _forget.IsEnabled = !on;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // Validation happens before SetBusy, so a rejected form leaves the buttons enabled.
        if (_busy) return;
        var target = Target();
        if (target is null) return;
        SetBusy(true);
        _status.Text = Lang.S("Connecting to {0}:{1} ...", target.Host, target.Port);
        try
        {
            var probe = await HostedInstaller.ProbeAsync(target);
            // The probe may settle on a different folder than the one typed, such as a usual host
            // location, so the box shows where the server was really found.
            _folder.Text = probe.Folder;
            _status.Text = Lang.S("Connected. Found a {0} Valheim server in {1}. ", probe.Platform, probe.Folder) +
                (probe.HasBepInEx ? Lang.S("BepInEx is already there. ") : Lang.S("BepInEx is not there yet; the install will add it. ")) +
                (probe.InstalledVersion is not null ? Lang.S("MidgardPlus {0} is installed.", probe.InstalledVersion) : Lang.S("MidgardPlus is not installed yet."));
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>Sends the player's settings onto the rented server, into the same cfg file the mod reads.
    /// <para>
    /// Every setting on the server is set to the player's value; anything only the server has is kept. Key bindings
    /// are never sent. The server's old file is kept beside the new one.
    /// </para>
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var target = Target();
        if (target is null) return;
        // Called now so that settings saved since the window opened are included.
        var settings = _mySettings();
        if (settings is null || settings.Count == 0)
        {
            _status.Text = Lang.S("There are no settings to send yet. In the launcher, open My server and switch Settings for to My server, set your server's settings under Game settings, press Save, then try again.");
            return;
        }
        // Only entries that HostedSettings.Sendable accepts and that differ from vanilla are
        // counted. The number appears in the question only and does not decide what is pushed.
        var changed = settings.Count(x => HostedSettings.Sendable(x) && !x.IsVanilla);
        var ask = Lang.S("Make the server's MidgardPlus settings match your settings page?\n\n{0} of your settings differ from vanilla. Every setting on the server is set to your value; anything only the server has is kept, and the server's old file is saved beside it as midgardplus.cfg.launcher-backup.\n\nKey bindings stay yours and are not sent.", changed);
        // Any answer other than Yes, including closing the box, returns before anything is locked
        // or sent.
        if (MessageBox.Show(this, ask, Lang.S("Send my settings"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SetBusy(true);
        _status.Text = Lang.S("Sending your settings to {0} ...", target.Host);
        try
        {
            var result = await HostedSettings.PushAsync(target, settings);
            // The probe may have found the folder somewhere the text box did not say; show where it actually went.
            _folder.Text = result.Folder;
            // The message reports result.Changed as a pluralised count and Added as a plain
            // number. It mentions the backup only when the server already had a config, and ends
            // with whatever sentence SettingsLockFile builds from result.Lock.
            _status.Text = Lang.S("Sent. {0} changed and {1} added in {2}{3}. A running server usually picks them up within seconds and passes them to everyone connected; restarting the server always does.",
                Lang.Count(result.Changed, "{0} setting", "{0} settings"),
                result.Added,
                HostedInstaller.Join(result.Folder, "BepInEx/config/midgardplus.cfg"),
                result.HadConfig ? Lang.S(", with the old file kept beside it") : "")
                + SettingsLockFile.Sentence(result.Lock);
        }
        catch (Exception ex) { _status.Text = Lang.S("Stopped. {0}", ex.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Removes the stored record and clears the password. The other fields keep their text, so the
    /// details are still on screen until the window closes.
    /// </summary>
    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        HostedServerStore.Forget();
        _password.Clear();
        _forget.Visibility = Visibility.Collapsed;
        _status.Text = Lang.S("Forgotten. Nothing about this server is stored on this PC any more.");
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var target = Target();
        if (target is null) return;
        SetBusy(true);
        // Progress<T> is created on the UI thread, so each report from the installer is posted
        // back to that thread before it touches the status text.
        var progress = new Progress<InstallStep>(s => _status.Text = s.Label + ": " + s.Detail);
        try
        {
            var result = await HostedInstaller.InstallAsync(target, progress);
            _folder.Text = result.Folder;
            if (_remember.IsChecked == true)
            {
                // The record is saved with the folder the install actually used. The password is
                // stored only if its checkbox is ticked, and the installed mod version is stored
                // with it.
                HostedServerStore.Save(target with { Folder = result.Folder }, _rememberPassword.IsChecked == true,
                    result.ModVersion);
                _forget.Visibility = Visibility.Visible;
            }
            // Set only after the remembered details are saved, so a failure while saving leaves
            // Installed false and shows the error.
            Installed = true;
            _status.Text = Summary(result);
        }
        catch (Exception ex) { _status.Text = Lang.S("Stopped. {0}", ex.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Public and static so the text can be built from any HostedResult. Example: KeptConfig 2,
    /// KeptHostBepInEx false and one removed file give "... files uploaded, the settings already
    /// there were kept, and 1 old copy ... was removed. If your host has a BepInEx or modded start
    /// option ...".
    /// </summary>
    public static string Summary(HostedResult r)
    {
        var text = Lang.S("Done. MidgardPlus {0} is on your {1} server in {2}: {3} files uploaded", r.ModVersion, r.Platform, r.Folder, r.Uploaded);
        if (r.KeptConfig > 0) text += Lang.S(", the settings already there were kept");
        if (r.KeptHostBepInEx) text += Lang.S(", your host's BepInEx was left as it was");
        // One removed file uses the singular sentence. Two or more insert the count into the
        // plural sentence.
        if (r.Removed.Count > 0) text += r.Removed.Count == 1
            ? Lang.S(", and 1 old copy of MidgardPlus that would have loaded twice was removed")
            : Lang.S(", and {0} old copy files of MidgardPlus that would have loaded twice were removed", r.Removed.Count);
        text += ".";
        // When the host's own BepInEx was kept, only a restart is needed. Otherwise the player is
        // pointed at a modded start option or at StartScript.
        text += r.KeptHostBepInEx
            ? Lang.S(" Start the server again.")
            : Lang.S(" If your host has a BepInEx or modded start option, turn it on; otherwise start the server with {0}.", r.StartScript);
        return text + Lang.S(" The server's settings are in BepInEx/config/midgardplus.cfg and are the ones every player gets. Every player needs MidgardPlus {0} too.", r.ModVersion);
    }
}
