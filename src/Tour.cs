using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// One callout on the orientation tour: the page it belongs to, the control it points at,
/// its title and text, and the version it was added in.
/// </summary>
public sealed record TourStep(
    string Id,
    string Page,
    string Targets,
    string Title,
    string Text,
    string AddedIn);

/// <summary>
/// A tour of a given kind as an ordered list of steps.
/// </summary>
public sealed record TourPlan(TourKind Kind, IReadOnlyList<TourStep> Steps);

/// <summary>
/// Page keys for the rail.
/// </summary>
public static class TourPages
{
    public const string Stay = "";
    /// <summary>
    /// Keys are lowercase with hyphens between words, as in "my-server".
    /// </summary>
    public const string Home = "home";
    public const string Presets = "presets";
    public const string WhatsNew = "whats-new";
    public const string Building = "building";
    public const string Production = "production";
    public const string OtherMods = "other-mods";
    public const string Import = "import";
    public const string ModSettings = "mod-settings";
    public const string Servers = "servers";
    public const string MyServer = "my-server";
    public const string Support = "support";

    /// <summary>
    /// Holds every key except Stay, in the order written; a new page constant is left out of this
    /// list unless added here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Home, Presets, WhatsNew, Building, Production,
        OtherMods, Import, ModSettings, Servers, MyServer, Support
    };
}
