namespace MidgardPlusLauncher.Core;

/// <summary>How one plugin's assembly data matched one retirement rule.</summary>
/// <param name="Evidence">The matched GUID, assembly name, or assembly-reference token.</param>
public sealed record OverlapHit(OverlapRule Rule, OverlapCertainty Certainty, string Evidence);
