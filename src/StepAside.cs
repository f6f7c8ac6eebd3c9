namespace MidgardPlusLauncher.Core;

public sealed record StepAsideHit(string FullName, OverlapRule Rule);
