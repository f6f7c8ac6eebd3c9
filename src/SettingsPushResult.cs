namespace MidgardPlusLauncher.Core;

/// <summary>
/// What pushing a settings file did, and why some settings in it did not take.
/// </summary>
public sealed record SettingsPushResult(int Changed, int Added, int Unchanged, string Folder, bool HadConfig)
{
    /// <summary>
    /// Defaults to None, so a push with no lock to report needs no value.
    /// </summary>
    public LockNote Lock { get; init; } = LockNote.None;
}
