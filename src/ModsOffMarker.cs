using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// What is recorded about mods being turned off: since when, for which
/// game and how.
/// </summary>
public sealed class ModsOffMarker
{
    public DateTime Since { get; set; }
    /// <summary>
    /// Empty rather than null when a read marker lacks these fields.
    /// </summary>
    public string Game { get; set; } = "";
    public string How { get; set; } = "";
}
