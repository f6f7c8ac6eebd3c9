namespace MidgardPlusLauncher.Core;

/// <summary>
/// One run through a plan: where you are, what comes next, and the rule that a run can only
/// finish once. Esc can arrive from the keyboard and the Skip button in the same instant, and
/// the seen-marker has to be written exactly once either way.
/// </summary>
public sealed class TourRun
{
    private readonly string _version;
    private readonly string? _store;

    public TourRun(TourPlan plan, string version, string? store = null)
    {
        Kind = plan.Kind;
        Steps = plan.Steps;
        _version = version;
        // A null store lets TourState use its default file.
        _store = store;
    }

    public TourKind Kind { get; }
    public IReadOnlyList<TourStep> Steps { get; }
    public int Index { get; private set; }
    public bool Ended { get; private set; }

    /// <summary>
    /// Needs at least one step; a None plan carries none.
    /// </summary>
    public TourStep Current => Steps[Index];
    public bool IsFirst => Index == 0;
    public bool IsLast => Index >= Steps.Count - 1;

    /// <summary>How far through this run you are, for example 3 of 9.</summary>
    public string Counter => (Index + 1) + " of " + Steps.Count;

    /// <summary>Moves on. Finishes the run when there is nothing left to move to.</summary>
    public bool Next()
    {
        if (Ended) return false;
        // Next on the last step ends the run instead of stepping past it, so Index never goes
        // beyond Steps.Count - 1.
        if (IsLast)
        {
            End();
            return false;
        }
        Index++;
        return true;
    }

    public bool Back()
    {
        if (Ended || IsFirst) return false;
        Index--;
        return true;
    }

    public void Skip() => End();

    /// <summary>
    /// Finishes the run. A full welcome and a what's-new both count as something you've been
    /// through for the current version, so both move the seen-marker; a page tour doesn't,
    /// because pressing the help button again on another page should still open something.
    /// </summary>
    public void End()
    {
        // This check makes End run once: a second Esc, Skip or Next on an ended run returns here,
        // so MarkSeen is written only by the first.
        if (Ended) return;
        Ended = true;
        if (Kind == TourKind.Full || Kind == TourKind.WhatsNew)
            TourState.MarkSeen(_version, _store);
    }
}
