namespace MidgardPlusLauncher.Core;

/// <summary>What the tour card shows for the step a run is on.</summary>
public sealed record TourCard(string Label, string Counter, string Title, string Text, bool CanGoBack, bool IsLast, bool IsPageTour)
{
    public static TourCard From(TourRun run) => new(
        run.Kind switch
        {
            TourKind.WhatsNew => Lang.S("What's new"),
            TourKind.Page => Lang.S("This page"),
            _ => Lang.S("Welcome tour"),
        },
        run.Counter,
        Lang.S(run.Current.Title),
        Lang.S(run.Current.Text),
        !run.IsFirst,
        run.IsLast,
        run.Kind == TourKind.Page);
}
