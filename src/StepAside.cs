namespace MidgardPlusLauncher.Core;

public enum OverlapRule
{
    NewerIsFine,

    Fixed,

    ExtraPositions,

    OnlyOneBelt,
}

public sealed record StepAsideHit(string FullName, OverlapRule Rule);
