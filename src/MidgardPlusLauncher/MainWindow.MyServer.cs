using System.Collections.Generic;
using System.Windows.Controls;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// My server: a rented server.
public partial class MainWindow
{
    private void BuildMyServer(StackPanel page)
    {
        page.Children.Add(Heading(Lang.S("A rented server")));
        page.Children.Add(Line(Lang.S("Put MidgardPlus on a server you rent, over SFTP or FTP, and send it your settings."), "Muted"));
        page.Children.Add(Row(Btn(Lang.S("Set up a rented server"),
            () => new HostedServerWindow(this, () => _model?.Entries ?? new List<ConfigEntry>()).ShowDialog())));
    }
}
