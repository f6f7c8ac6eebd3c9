namespace MidgardPlusLauncher.Core;

// What one lock pass came to: its outcome, how many files it updated, and the version it
// ran against.
public sealed record LockNote(LockOutcome Outcome, int Updated, string Version)
{
    /// <summary>
    /// The note for a pass that found no file: nothing updated and no version.
    /// </summary>
    public static readonly LockNote None = new(LockOutcome.NoFile, 0, "");
}
