/*
 * Builds the My server page: a button for the rented-server dialog, the admin list of a server run
 * from this folder, and a settings lock that compares the current entries with a stored snapshot.
 * Without a loaded settings model, only the rented-server part is drawn. Each admin or lock action
 * writes through AdminList or SettingsLocks and then rebuilds the page with ShowPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// My server: a rented server, the admin list and the settings lock.
public partial class MainWindow
{
    private void BuildMyServer(StackPanel page)
    {
        page.Children.Add(Heading(Lang.S("A rented server")));
        page.Children.Add(Line(Lang.S("Put MidgardPlus on a server you rent, over SFTP or FTP, and send it your settings."), "Muted"));
        page.Children.Add(Row(Btn(Lang.S("Set up a rented server"),
            () => new HostedServerWindow(this, () => _model?.Entries ?? new List<ConfigEntry>()).ShowDialog())));
        if (_model is null) return;

        // The admin list of a server run from this folder, in the save folder that server uses.
        var running = _processes.FirstOrDefault(p => p.Kind == ValheimProcessKind.Server && p.Folder is not null && Shortcuts.SamePath(p.Folder, _gamePath));
        var path = AdminList.PathFor(_gamePath, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), running?.CommandLine);
        var ids = AdminList.Read(path);
        page.Children.Add(Heading(Lang.S("Admins")));
        page.Children.Add(Line(path, "Muted", 11));
        foreach (var id in ids)
            page.Children.Add(Row(Line(id), Btn(Lang.S("Remove"), () => { AdminList.Write(path, ids.Where(i => i != id)); ShowPage(_page); })));
        var add = Box("");
        page.Children.Add(Row(add, Btn(Lang.S("Add admin"), () =>
        {
            // Clean returns null for text it does not accept as an ID. The list is then left
            // unwritten.
            if (AdminList.Clean(add.Text) is not { } clean)
            {
                MessageBox.Show(this, Lang.S("{0} is not an ID the admin list takes. Paste a Steam profile link, a Steam ID (17 digits), or an Xbox_ or PlayFab_ ID.", add.Text),
                    "MidgardPlus Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            AdminList.Write(path, ids.Append(clean));
            ShowPage(_page);
        })));

        var lockId = SettingsLocks.FolderId(_gamePath);
        var locked = SettingsLocks.Load(lockId);
        page.Children.Add(Heading(Lang.S("Settings lock")));
        page.Children.Add(Row(Btn(Lang.S("Lock these settings"), () =>
        {
            // The snapshot is tagged with the installed mod version, or the settings list's
            // version when none is found. A failed save shows in the status line.
            try { SettingsLocks.Save(lockId, SettingsLocks.Snapshot(_model.Entries, ValheimLocator.InstalledModVersion(_gamePath) ?? _model.ListVersion, DateTime.Now)); }
            catch (Exception ex) { Status(Lang.S("The settings lock could not be saved: {0}", ex.Message)); }
            ShowPage(_page);
        })));
        if (locked is null) return;
        // Compares the locked values with the current in-memory entries, so unsaved edits count as
        // changes.
        var changes = SettingsLocks.Changes(locked, _model.Entries);
        page.Children.Add(Line(changes.Count == 0 ? Lang.S("Everything is as it was locked on {0:g}.", locked.LockedAt)
            : Lang.S("Changed since the lock on {0:g}:", locked.LockedAt), "Muted"));
        foreach (var c in changes) page.Children.Add(Line($"{c.Key}: {c.Locked} → {c.Now}"));
        page.Children.Add(Row(
            Btn(Lang.S("Put the locked values back"), () =>
            {
                // Restore returns how many entries it put back. They change only in memory, so the
                // status adds the not-saved-yet note.
                Status(Lang.S("Put back {0}.", Lang.Count(SettingsLocks.Restore(locked, _model.Entries), "{0} setting", "{0} settings")) + Lang.S(NotSavedYet));
                ShowPage(_page);
            }),
            Btn(Lang.S("Forget the lock"), () =>
            {
                try { SettingsLocks.Forget(lockId); }
                catch (Exception ex) { Status(Lang.S("The settings lock could not be saved: {0}", ex.Message)); }
                ShowPage(_page);
            })));
    }
}
