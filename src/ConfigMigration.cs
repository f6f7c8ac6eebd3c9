namespace MidgardPlusLauncher.Core;

/// One setting carried across an upgrade: the value the user had, where it came from, and why it
/// was chosen — so the receipt can say exactly what was preserved and what was deliberately left
/// at the new default. Immutable, one place the pipeline reads.
public sealed record Migration(string Setting, string Value, string From, string Note);

/// What one upgrade carried across. SourcePath is what the OLD install package shipped beside
/// midgardplus.cfg; NotCovered is the honesty list — old-version settings the receipt found but
/// this build has no entry for, shown when known rather than dressed up as migrated.
public sealed record MigrationReport(string? SourcePath, IReadOnlyList<Migration> Applied, IReadOnlyList<string> NotCovered);
