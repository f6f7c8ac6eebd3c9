namespace MidgardPlusLauncher.Core;

/// <summary>One step-aside trigger: the installed package and the rule it fired.</summary>
public sealed record StepAsideHit(string FullName, OverlapRule Rule);
