namespace MidgardPlusLauncher.Core;

/// <summary>
/// One finding from the live check. Group is one of the checker's levels. The
/// listed value is carried along so "changed" compares the list's own lines
/// (the same text at any precision), never a re-round-tripped number.
/// </summary>
public sealed record CheckFinding(CheckGroup Group, string Section, string Key, string? Value,
    string Shown, string Suggested, string SuggestedShown, string Message, CheckFix Fix,
    CheckRule Rule = CheckRule.None)
{
    /// <summary>
    /// Optional and set only at creation; null means no list line is attached.
    /// </summary>
    public ConfigEntry? Listed { get; init; }
}

/// What the item was found in — lines outside both tables mean something
/// different under server.cfg than under client.cfg or midgardplus.toml.
public sealed record CheckContext(bool Dedicated, bool PlayerFolder, bool ListFromMod);

/// Grouping and summary used on both pages.
public sealed class CheckReport
{
    /// <summary>
    /// The list can be filled but not replaced; every count and FixAll reads it afresh on each
    /// access.
    /// </summary>
    public List<CheckFinding> Findings { get; } = [];
    public string ListVersion { get; init; } = "";

    /// Findings are held centrally so the page's Group filter knows the
    /// classes — this is the pick for a single group, in finding order.
    public IEnumerable<CheckFinding> In(CheckGroup group) => Findings.Where(f => f.Group == group);
    public int Count(CheckGroup group) => Findings.Count(f => f.Group == group);
    /// <summary>
    /// Invalid and Duplicate findings are added together into one problem total.
    /// </summary>
    public int Problems => Count(CheckGroup.Invalid) + Count(CheckGroup.Duplicate);
    public int Leftovers => Count(CheckGroup.Unknown);
    public int Warnings => Count(CheckGroup.Suspicious);
    public int ChangedCount => Count(CheckGroup.Changed);
    public int MissingCount => Count(CheckGroup.Missing);

    /// <summary>
    /// The old-settings part appears only when there are leftovers; every other count is always
    /// shown, even at zero. With 0 leftovers this gives "0 problems, 2 far from the game's balance,
    /// 5 settings changed from vanilla, 1 missing".
    /// </summary>
    public string Summary =>
        Lang.Count(Problems, "{0} problem", "{0} problems")
        + ", " + (Leftovers > 0 ? Lang.Count(Leftovers, "{0} old setting to tidy up", "{0} old settings to tidy up") + ", " : "")
        + Lang.Count(Warnings, "{0} far from the game's balance", "{0} far from the game's balance")
        + ", " + Lang.Count(ChangedCount, "{0} setting changed from vanilla", "{0} settings changed from vanilla")
        + ", " + Lang.S("{0} missing", MissingCount);

    /// Bring every fixable finding into compliance in one pass. Only the four
    /// classes the user wants tidied are touched — changes are their own
    /// decisions.
    public List<CheckFinding> FixAll => Findings
        .Where(f => f.Fix != CheckFix.None && f.Group is
            CheckGroup.Invalid or CheckGroup.Duplicate
            or CheckGroup.Unknown or CheckGroup.Suspicious)
        .ToList();
}
