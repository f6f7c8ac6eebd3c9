
namespace MidgardPlusLauncher.Core;

/// <summary>What a curated mod is about to do, in plain words, so the "yes" is informed.</summary>
/// <param name="Label">Short bold line, for example "Changes a server setting".</param>
/// <param name="Detail">One sentence beneath it, which can name specific files or settings.</param>
public sealed record InstallStep(string Label, string Detail);
