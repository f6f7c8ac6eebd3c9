/*
 * Holds the compatibility results for one package and derives the sequence in which to install it.
 */
namespace MidgardPlusLauncher.Core;

public sealed record CompatibilityReport(
    ThunderstorePackage Package,
    IReadOnlyList<OverlapHit> Overlaps,
    Staleness Staleness,
    IReadOnlyList<DependencyStatus> Dependencies,
    InstalledPlugin? Installed,
    string? Blocker)
{
    /// <summary>
    /// Only dependencies marked WillInstall that have a resolved package come first, and the
    /// package itself is always last.
    /// </summary>
    public IReadOnlyList<ThunderstorePackage> InstallOrder => Dependencies
        .Where(d => d.State == DependencyState.WillInstall && d.Package != null)
        .Select(d => d.Package!)
        .Append(Package)
        .ToList();
}
