using System.Windows.Controls;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// Help and tools: the Valheim processes and the tour.
public partial class MainWindow
{
    private void BuildSupport(StackPanel page)
    {
        page.Children.Add(Heading(Lang.S("Valheim processes")));
        _processText = Line(ValheimProcesses.Describe(_processes), "Muted");
        page.Children.Add(_processText);
        page.Children.Add(Row(
            Btn(Lang.S("Close Valheim"), () => _ = StopAsync(StopWhat.Game)),
            Btn(Lang.S("Stop server"), () => _ = StopAsync(StopWhat.Server)),
            Btn(Lang.S("Close everything"), () => _ = StopAsync(StopWhat.Everything)),
            Btn(Lang.S("Check again"), () => _ = RefreshProcessesAsync())));

        page.Children.Add(Heading(Lang.S("The tour")));
        page.Children.Add(Row(Btn(Lang.S("Take the tour"), () => StartTour(new TourPlan(TourKind.Full, TourSteps.All)))));
    }
}
