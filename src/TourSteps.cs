namespace MidgardPlusLauncher.Core;

/// <summary>
/// The walkthrough itself: every step, in the order they are shown. Keeping them here, away
/// from the page, means anyone editing them edits one file where nothing else lives.
///
/// A step's Text is what gets shown, so write it for someone who has never opened the launcher
/// before. Say what a thing does, not how it is implemented.
/// </summary>
public static class TourSteps
{
    /// <summary>The version that introduced the first tour.</summary>
    public const string Version1513 = "1.5.13";

    /// <summary>The release that regrouped the launcher; steps written for the new layout carry it.</summary>
    public const string Version1516 = "1.5.16";

    /// <summary>The kinds of element a step may point at, and the prefix each one uses.</summary>
    public static readonly IReadOnlyList<string> TargetKinds = ["name", "card", "nav", "panel", "heading"];

    /// <summary>
    /// The launcher-wide steps a page without its own walkthrough is explained with, in the
    /// order they are shown.
    /// </summary>
    public static readonly IReadOnlyList<string> GeneralIds = ["sidebar", "search", "setting-card", "save-reset"];

    /// <summary>Every step of the full walkthrough, in the order they are shown.</summary>
    public static readonly IReadOnlyList<TourStep> All =
    [
        new TourStep("welcome", "", "",
            "Welcome to the launcher",
            "This is where you install MidgardPlus, set it up the way you like, and start Valheim. "
            + "Give me two minutes and you'll know where everything is. Esc skips, the arrow keys move.",
            Version1513),
        new TourStep("new-layout", "", "name:NavPanel",
            "Six places to look",
            "The sidebar has six parts. Home is where you start. Game settings holds every MidgardPlus setting. "
            + "Mods adds other mods. Join a server gets you onto one. My server is for hosting your own. "
            + "Help and tools has the tour, closing a stuck game and removing MidgardPlus.",
            Version1516),
        new TourStep("home", "home", "heading|nav:home",
            "Home",
            "Home tells you if MidgardPlus is installed and up to date, shows when an update brought "
            + "new settings, and warns you when Valheim is still open and needs closing first.",
            Version1516),
        new TourStep("valheim-folder", "home", "panel:Change folder",
            "Your Valheim folder",
            "I find Valheim through Steam on my own. If the folder here is wrong or empty, press "
            + "Change folder and pick the right one.",
            Version1513),

        new TourStep("install", "", "name:PrimaryBtn",
            "One button to get playing",
            "This button always does the next thing you need. Install MidgardPlus puts BepInEx, Jotunn and "
            + "MidgardPlus in your folder. When a new version is out it says Update to that version. "
            + "The rest of the time it's Play, and if you changed settings without saving, I ask first.",
            Version1513),
        new TourStep("sidebar", "", "name:NavPanel",
            "Settings, grouped",
            "Under Game settings, every MidgardPlus setting is grouped by what it touches: building, "
            + "production, combat and so on. Everything starts at vanilla, so nothing changes until you change it.",
            Version1513),
        new TourStep("search", "presets", "name:SearchBox",
            "Search",
            "Can't remember where something lives? Type any word in the box under Game settings, like "
            + "stack or portal, and every setting that mentions it shows up.",
            Version1513),
        new TourStep("setting-card", "building", "card:*",
            "A setting",
            "Each card says what the setting does and what the game's own value is. Once you change one "
            + "it says changed in green and gets a gold edge on the left.",
            Version1513),
        new TourStep("save-reset", "", "name:SaveBtn",
            "Save",
            "Nothing is written until you press Save. It sits at the bottom on every settings page, "
            + "and anywhere else while you have changes that aren't saved yet. Reset "
            + "everything to defaults is in Help and tools, and that waits for Save too.",
            Version1513),
        new TourStep("square-building", "building", "card:Build area width+card:Build area length|card:Build area width|nav:building",
            "Build a whole square at once",
            "This one isn't normal Valheim. Set Build area width and length to 5 and one hammer click puts "
            + "down a 5 by 5 floor, or fills a wall face. Every piece still costs its own materials, and 1 by 1 is the game's own way.",
            Version1513),
        new TourStep("terrain-area", "building", "card:Terrain area width+card:Terrain area length|card:Terrain area width|nav:building",
            "Same trick for the hoe and cultivator",
            "Terrain area width and length do it for the ground. One click levels, raises, paves or tills a "
            + "whole patch. Each spot costs its own stamina and tool wear, and nothing goes into someone else's ward.",
            Version1513),
        new TourStep("planting-rows", "production", "card:Planting row length|card:Planting row width|nav:production",
            "Plant rows, not single seeds",
            "Planting row length plants a line going away from you, and Planting row width adds rows to your "
            + "right. Both at 5 is a 5 by 5 patch in one click. Every plant still takes its own seed.",
            Version1513),
        new TourStep("grow-times", "production", "card:Crop grow times+card:Bush regrow times|card:Crop grow times|nav:production",
            "Grow times per crop and bush",
            "Press + Add for a row, pick the crop or bush from the dropdown and type a number. 0.5 grows "
            + "twice as fast, 2 takes twice as long. Anything you don't list uses Plant grow time multiplier.",
            Version1513),
        new TourStep("crop-biomes", "production", "card:Extra crop biomes|nav:production",
            "Extra crop biomes",
            "Open the dropdown and tick where crops can grow on top of their own biome. Meadows and Black "
            + "Forest let barley and flax grow at your first base. Leave it empty for the game's rules.",
            Version1513),
        new TourStep("whats-new", "whats-new", "nav:whats-new",
            "What's new",
            "After a MidgardPlus update this page shows only the settings that came with it, plus the "
            + "changelog. Home tells you when there's something new. Show in takes you straight to a "
            + "setting on its own page.",
            Version1513),
        new TourStep("presets", "presets", "panel:Apply |nav:presets",
            "Quick setups",
            "One click sets up a style of play. A quick setup only changes the settings it names, and "
            + "nothing is written until you press Save.",
            Version1513),
        new TourStep("other-mods", "other-mods", "heading|nav:other-mods",
            "Your mods",
            "Browse, install and update mods from Thunderstore right here. I warn you before a mod goes "
            + "in if it does the same job as MidgardPlus, and MidgardPlus steps aside for it in game on "
            + "its own. Every mod has an on and off box too, so you can switch one off without deleting it.",
            Version1513),
        new TourStep("import-profile", "import", "heading|nav:import",
            "Bring mods from r2modman or Gale",
            "On r2modman, the Thunderstore Mod Manager or Gale? Bring the whole profile over here. "
            + "Modpacks install with their configs too, and anything they'd replace gets backed up first.",
            Version1513),
        new TourStep("mod-settings", "mod-settings", "heading|nav:mod-settings",
            "Settings of other mods",
            "Every other mod you run keeps its settings here, with the same sliders and switches as MidgardPlus. "
            + "Pick a mod, change what you like and press Save. A copy of its file is kept first.",
            Version1516),
        new TourStep("servers", "servers", "heading|nav:servers",
            "Join a server",
            "See which MidgardPlus servers are up, keep your own list, and Join starts Valheim straight onto "
            + "one. If a server shares a pack link, I install exactly what it runs first.",
            Version1513),
        new TourStep("my-server", "my-server", "panel:My game|nav:my-server",
            "Settings for: My game or My server",
            "Hosting? Switch Settings for to My server. Game settings and Mods then work on your server, and "
            + "every player who joins gets those settings. Switch back to My game when you want to play.",
            Version1516),
        new TourStep("rented-server", "my-server", "panel:Set up a rented server|panel:Send my settings|nav:my-server",
            "Your rented server",
            "Renting from a host? Set up a rented server puts MidgardPlus on it over SFTP or FTP. "
            + "After that, Update server keeps it current and "
            + "Send my settings makes the server match your settings.",
            Version1513),
        new TourStep("share-server", "my-server", "panel:Publish and get a link|nav:my-server",
            "Share my server",
            "Publish puts your server's mods and settings on the MidgardPlus site and gives you a link. "
            + "Players paste it, or find you under Join a server, and the launcher installs what they're missing.",
            Version1516),
        new TourStep("processes", "support", "panel:Close Valheim|nav:support",
            "Valheim processes",
            "Game stuck, or a server you forgot about? Close it here. Stop server sends Ctrl+C, so the "
            + "world saves before it shuts down.",
            Version1513),
        new TourStep("import-export", "support", "panel:Import from file|nav:support",
            "Your settings file",
            "Export to file saves your settings to a file you can share, and Import from file loads one. "
            + "Put an export on your server as BepInEx/config/midgardplus.cfg and everyone who joins plays "
            + "with exactly those settings.",
            Version1513),
        new TourStep("remove-midgardplus", "support", "panel:Remove MidgardPlus from this game|nav:support",
            "Removing MidgardPlus",
            "Want plain Valheim back? Remove MidgardPlus from this game takes out BepInEx and every mod in "
            + "it. Your settings files are backed up first, and your characters and worlds are never touched.",
            Version1516),
        new TourStep("this-launcher", "support", "panel:Remove shortcuts|nav:support",
            "This launcher",
            "Start menu and desktop shortcuts live here. Want this walkthrough again some day? Take the "
            + "tour is at the top of this page.",
            Version1513),
        new TourStep("buy-mead", "", "name:SupportBtn",
            "Buy me a mead",
            "One person makes all of this. If it saved you an evening, buy me a mead. Supporters show up "
            + "in game on the Hall of Mead stone at spawn.",
            Version1513),
        new TourStep("page-help", "", "name:PageHelpBtn",
            "Help for one page",
            "Lost on a page? Press the ? up here and I'll walk you through just that page.",
            Version1513),
        new TourStep("in-game", "", "",
            "In game",
            "Press F8 in game for the Guide. It shows every MidgardPlus extra this server has switched on and "
            + "how to use it, plus the leaderboard and the supporters list. Admins press F9 for the admin "
            + "panel: commands, spawning, players and admins, and the settings of every mod you run. Both "
            + "keys can be changed under Quality of Life.",
            Version1513),
        new TourStep("done", "", "",
            "That's it",
            "That's it. Have fun, and tell me on Discord when something breaks.",
            Version1513),
    ];

    /// <summary>
    /// Chooses what to show for the current version and what it has been shown before.
    ///
    /// A new install, or one whose seen-marker is missing, gets the full walkthrough. Someone
    /// who has seen it and comes back after an update gets only the steps added after the
    /// version they saw, up to the current one. Someone on the same version gets nothing.
    /// </summary>
    public static TourPlan Plan(IReadOnlyList<TourStep> steps, string? seenVersion, string currentVersion)
    {
        // A blank or missing marker gets every step, whatever its AddedIn.
        if (string.IsNullOrWhiteSpace(seenVersion))
            return new TourPlan(TourKind.Full, steps);

        // Same marker as last time. Nothing to show, and nothing should be written either,
        // because the marker only ever moves forward.
        if (!VersionOrder.IsNewer(currentVersion, seenVersion))
            return new TourPlan(TourKind.None, Array.Empty<TourStep>());

        // Keeps steps whose AddedIn IsNewer than the seen version and not IsNewer than the current
        // one. With seen 1.5.13 and current 1.5.16, the 1.5.16 steps are kept and the 1.5.13 ones
        // dropped; a step tagged past the current version waits for it.
        var fresh = steps
            .Where(s => VersionOrder.IsNewer(s.AddedIn, seenVersion) && !VersionOrder.IsNewer(s.AddedIn, currentVersion))
            .ToList();
        // An update that added no steps gives None rather than an empty WhatsNew, so no run starts
        // with nothing to show, and since only Full and WhatsNew runs call MarkSeen, the marker
        // stays where it was.
        return fresh.Count == 0
            ? new TourPlan(TourKind.None, Array.Empty<TourStep>())
            : new TourPlan(TourKind.WhatsNew, fresh);
    }

    /// <summary>
    /// The walkthrough a single page gets: that page's own steps, or the launcher-wide ones
    /// when the page has none of its own.
    /// </summary>
    public static IReadOnlyList<TourStep> ForPage(string page, IReadOnlyList<TourStep>? steps = null)
    {
        // A null list means the full walkthrough.
        steps ??= All;

        // An empty page name matches nothing, so it always gets the general steps; otherwise the
        // page-less steps such as welcome, install and done would be picked up as its own.
        var own = page.Length == 0 ? new List<TourStep>() : steps.Where(s => s.Page == page).ToList();
        // Own steps keep the order of the list, and on building save-reset is appended after them
        // even though its Page is empty. The general steps below have Page cleared, so they are
        // shown on the open page instead of leading to search's or setting-card's own page.
        if (own.Count > 0)
        {
            // The building page's walkthrough also explains Save.
            if (page == "building")
                own.AddRange(steps.Where(s => s.Id == "save-reset"));
            return own;
        }

        // Sidebar, search, settings cards and Save, shown on whatever page is open.
        return GeneralIds.Select(id => steps.FirstOrDefault(s => s.Id == id))
                         .OfType<TourStep>()
                         .Select(s => s with { Page = "" })
                         .ToList();
    }

    /// <summary>The steps whose ids are listed, in the order given.</summary>
    public static IReadOnlyList<TourStep> ById(params string[] ids) =>
        ids.Select(id => All.FirstOrDefault(s => s.Id == id)).OfType<TourStep>().ToList();

    /// <summary>
    /// Breaks a target string into its alternatives and their element list.
    ///
    /// Alternatives are separated by |, so "nav:building|nav:presets" is either page. Elements
    /// within an alternative are joined by +. An element is kind:ref; one without a colon is a
    /// kind with an empty ref, such as "heading".
    /// </summary>
    public static List<List<(string Kind, string Ref)>> ParseTargets(string targets)
    {
        var alternatives = new List<List<(string, string)>>();
        // Empty alternatives are dropped, so "a||b" is two alternatives and an empty target string
        // gives an empty list.
        foreach (var alt in targets.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var elements = new List<(string Kind, string Ref)>();
            // "card:Build area width+card:Build area length|nav:building" gives two alternatives:
            // [(card, Build area width), (card, Build area length)] and [(nav, building)].
            foreach (var part in alt.Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first colon only, so a ref may itself hold colons.
                var sep = part.IndexOf(':');
                // The kind is trimmed but the ref is not, so "panel:Apply " keeps its trailing
                // space.
                elements.Add(sep < 0 ? (part.Trim(), "") : (part[..sep].Trim(), part[(sep + 1)..]));
            }
            alternatives.Add(elements);
        }
        return alternatives;
    }
}
