using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>One setting that a preset would change: its current value and its new
/// value.</summary>
public sealed record PresetChange(string Section, string Key, string Now, string Next);
/// <summary>What a comparison between a preset and the current settings found.</summary>
public sealed class PresetPlan
{
    /// <summary>
    /// All three lists start empty rather than null, so a plan that found nothing can be read
    /// without null checks.
    /// </summary>
    public List<PresetChange> Changes { get; set; } = new();
    public List<ConfigEntry> AddedSince { get; set; } = new();
    /// <summary>Settings that the preset names but the current settings list does not
    /// have.</summary>
    public List<string> Gone { get; set; } = new();
}
