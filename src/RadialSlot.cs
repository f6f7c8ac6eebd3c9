using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// <summary>One slot on the radial menu.</summary>
public sealed class RadialSlot
{
    public RadialSlotKind Kind;
    public string Label = "", Detail = "", Icon = "", Condition = "";
    /// <summary>
    /// Starts at -1, outside any valid index.
    /// </summary>
    public int ExtraIndex = -1;
}
