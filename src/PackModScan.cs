/*
 * Two positional records carry results: mod and name lists from a pack scan, and counts with notes
 * from applying a pack.
 */
using System.Collections.Generic;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Record equality compares these list references, not the items inside them.
/// </summary>
public sealed record PackModScan(
    IReadOnlyList<PackMod> Launcher,
    IReadOnlyList<PackMod> OtherWay,
    IReadOnlyList<string> OtherWayNames,
    IReadOnlyList<string> ByHand,
    IReadOnlyList<string> Skipped);

public sealed record PackApplyResult(
    int Installed,
    int AlreadyThere,
    int Settings,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> Removed);
