/*
 * Judges how a Thunderstore package fits alongside the launcher's own plugin and the mods already
 * installed. FindOverlaps tests a mod's name, description and categories against the static Rules
 * table. StepAsideHits and StepAsideBlock turn installed package names into a per-rule
 * confirmation text. StalenessOf, Describe and Ago grade a mod by its last update, and
 * ResolveDependencies walks its dependency tree. Check runs all of these and picks at most one
 * blocking message, in a fixed order. The only shared state is the read-only Rules table and the
 * set of rule ids that never step aside.
 */
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

public static class Compatibility
{
    /// <summary>Release date of Valheim 1.0; mods updated since then count as current.</summary>
    public static readonly DateTimeOffset Valheim10Released = new(2026, 9, 8, 0, 0, 0, TimeSpan.Zero);
    /// <summary>A mod untouched for this length is considered abandoned. Two years.</summary>
    public const int AbandonedAfterDays = 730;

    /// <summary>
    /// Appears only in StepAsideBlock's text, as the switch a player can turn off to stop stepping
    /// aside for every mod at once.
    /// </summary>
    public const string StepAsideSetting = "Step aside for other mods";
    /// <summary>
    /// Concatenated into most rules' advice text and into StepAsideBlock. A player types a rule's
    /// Id, such as craft_chests, into this setting to keep both mods running.
    /// </summary>
    public const string NeverStepAsideSetting = "Never step aside for";

    /// <summary>Shown only when something concrete is found, never as a vague warning.</summary>
    public static IReadOnlyList<OverlapHit> FindOverlaps(ModFacts mod)
    {
        // Never look for conflicts inside the launcher's own files, or it reports on itself.
        if (string.Equals(mod.FullName, MidgardPlusFullName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(mod.Name, "MidgardPlus", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<OverlapHit>();

        // Swaps underscores for spaces, so a word pattern with \s* can match a name like
        // "Item_Stacks" as well as "ItemStacks".
        var namePlain = mod.Name.Replace('_', ' ');
        // Puts a space wherever a lowercase letter is followed by an uppercase one, then swaps
        // underscores. For example, "CraftFromChests" becomes "Craft From Chests" and
        // "Teleport_Everything" becomes "Teleport Everything".
        var nameSpaced = Regex.Replace(mod.Name, "([a-z])([A-Z])", "$1 $2").Replace('_', ' ');
        // Joins both name forms, the description and every category with " | " between them.
        // Several text patterns use [^.|]{0,40}, which cannot cross a '|' or a '.'. So "nearby
        // chests | Crafting" does not count as one phrase spread across two fields.
        var words = string.Join(" | ", new[] { namePlain, nameSpaced }
            .Concat(new[] { mod.Description }).Concat(mod.Categories));

        // Each rule adds at most one hit, so the list never holds more entries than Rules has.
        var hits = new List<OverlapHit>();
        foreach (var rule in Rules)
        {
            // An exact package-name match is recorded as Known and skips the keyword search for
            // that rule. A null FullName goes straight to the keyword search.
            if (mod.FullName is not null && rule.Packages.Contains(mod.FullName, StringComparer.OrdinalIgnoreCase))
                hits.Add(new OverlapHit(rule, OverlapCertainty.Known, mod.FullName));
            else
            {
                // Tries three searches in order and keeps the first match that succeeds: the
                // rule's name patterns on the raw name, then the same patterns on the camel-split
                // name, then the text patterns on the joined words. A rule with empty pattern
                // arrays, such as "suite" with no text patterns, only finds a match through the
                // steps that have patterns. When nothing matches, FirstOrDefault yields null, and
                // the ?? chain passes to the next search.
                var m = rule.NameRx.Select(r => r.Match(mod.Name)).FirstOrDefault(x => x.Success)
                     ?? rule.NameRx.Select(r => r.Match(nameSpaced)).FirstOrDefault(x => x.Success)
                     ?? rule.TextRx.Select(r => r.Match(words)).FirstOrDefault(x => x.Success);
                // The trimmed matched text becomes the evidence shown for a keyword hit. A Known
                // hit shows the package name instead.
                if (m is not null) hits.Add(new OverlapHit(rule, OverlapCertainty.Keyword, m.Value.Trim()));
            }
        }
        // Sorts by the numeric order of the certainty enum. OrderBy is stable, so hits with equal
        // certainty keep the order of the Rules table.
        return hits.OrderBy(h => h.Certainty).ToList();
    }

    // The feature names and the setting names below are what the mod itself shows in the
    // game, in English. The launcher translates them on display.

    /// <summary>
    /// Known cases. Rules are keyed off the author's factual description, never a
    /// star rating or a download count.
    /// </summary>
    public static readonly IReadOnlyList<OverlapRule> Rules =
    [
        new("craft_chests", "Crafting and building from nearby chests",
            new[] { "Craft from nearby chests", "Chest search range" },
            "MidgardPlus builds, crafts and repairs with stuff from the chests near you.",
            "Two mods pulling from the same chests can count or take your materials twice. So "
          + "MidgardPlus steps aside: while this mod is loaded, Craft from nearby chests stays "
          + "off and your setting stays saved. Want both anyway? Add craft_chests to "
          + NeverStepAsideSetting + ", under 0 - Features.",
            new[]
            {
                "Azumatt-AzuCraftyBoxes", "fedorovdgap-AzuCraftyBoxes",
                "L4zerShark_Team-AzuCraftyBoxesBuildingOnly", "OdinPlus-OdinsCraftyBoxes",
                "aedenthorn_mods-CraftFromContainers", "rendl0449-CraftFromContainers",
                "DrZed-CraftFromContainers", "Grizzzly-CraftFromContainers",
                "Buttergeland-CraftFromContainers", "abearcodes-CraftingWithContainers",
                "Toxo-CraftFromChests", "jg224-ChestFlow",
                "TeamNibake-ContainerCrafting1point0fork", "Schachio-ValheimStorage",
                "Pineapple-CraftBuildSmeltCookFuelPullFromContainers"
            },
            new[] { @"craft\s*from\s*(chests?|containers?)", @"crafty\s*boxes", @"container\s*craft" },
            new[] {
                @"craft(ing)?\s*from\s*(nearby\s*|all\s*)?(chests?|containers?|storage)",
                @"(craft|crafting|build|building)[^.|]{0,40}(nearby|surrounding)\s*(chests?|containers?)",
                @"(nearby|surrounding)\s*(chests?|containers?)[^.|]{0,40}(craft|crafting|build|building)",
                @"pull\w*\s*from\s*(chests|containers)"
            }),

        new("portals", "Taking ore and metal through portals",
            new[] { "Portals carry everything" },
            "MidgardPlus lets ore, metal bars and other blocked stuff through portals.",
            "Both mods change the same portal check. So MidgardPlus steps aside: while this mod "
          + "is loaded, Portals carry everything stays off and your setting stays saved. Want "
          + "both anyway? Add portals to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "OdinPlus-TeleportEverything", "Masukito-PortalOresAndTeleportMarkers" },
            new[] { @"teleport\s*everything" },
            new[] {
                @"teleport\s*(everything|anything|any\s*items?|ores?|metals?)",
                @"(ores?|metals?|ingots?|bars)\s+(through|via|with)\s+(the\s+)?portals?",
                @"(all|any)\s+items?\s+(through|via)\s+(the\s+)?portals?",
                @"no\s*portal\s*restrictions?", @"transport\s+ores"
            }),

        new("stacks", "Bigger item stacks",
            new[] { "Stack size multiplier" },
            "MidgardPlus multiplies how many of an item fit in one stack.",
            "Two mods changing stack sizes can multiply each other, or fight over who loads "
          + "last. So MidgardPlus steps aside: while this mod is loaded, Stack size multiplier "
          + "runs at 1 and your value stays saved. Want both anyway? Add stacks to "
          + NeverStepAsideSetting + ", under 0 - Features.",
            new[]
            {
                "mtnewton-ItemStacks", "hyr-ItemStacks", "sixefyle-BiggerItemStack",
                "shudnal-ItemStacksItemWeights", "TheHomesteaders-ItemStacksandWeight",
                "Fortis-ItemStacksRewrite", "GenesisProject-zzzGenesisItemStacks"
            },
            new[] { @"item\s*stacks?" },
            new[] {
                @"stack\s*sizes?", @"(bigger|larger)\s*stacks", @"stack\s*multiplier",
                @"(increases?|doubles?|removes?)\s*(the\s*)?max(imum)?\s*stacks?"
            }),

        new("weight", "Item weight and carry weight",
            new[] { "Item weight multiplier", "Carry weight bonus" },
            "MidgardPlus scales item weight and adds a carry weight bonus.",
            "Weight changes from two mods add up. So MidgardPlus steps aside: while this mod is "
          + "loaded, Item weight multiplier runs at 1, Carry weight bonus runs at 0, and your "
          + "values stay saved. Want both anyway? Add weight to " + NeverStepAsideSetting
          + ", under 0 - Features.",
            new[] { "Smoothbrain-PackHorse", "Crystal-Magni", "Searica-SkilledCarryWeight" },
            Array.Empty<string>(),
            new[] {
                @"carry\s*weight", @"carrying\s*capacity", @"item\s*weights?", @"weightless",
                @"(max|maximum)\s*(carry\s*)?weight", @"weight\s*(multiplier|limit|reduction)"
            }),

        new("companions", "Companions and followers",
            new[] { "Companions per player" },
            "MidgardPlus has warrior, gatherer and builder companions you call with a horn.",
            "These can run side by side, so MidgardPlus doesn't step aside for them. If "
          + "companions stand still or follow the wrong person, try a game without this mod.",
            new[] { "ChebGonaz-ChebsMercenaries", "ProfMags-Offline_Companions",
                    "Hadorn96-Hearthfolk", "Horem-Companions_Human" },
            new[] { @"companions?\b", @"followers?\b", @"mercenar(y|ies)" },
            new[] {
                @"(hire|hires|hiring|recruit|recruits|summon|summons|tame|find)\s+(\w+\s+){0,2}(companions?|followers?|mercenar(y|ies)|thralls?)",
                @"adds\s+(\d+\s+)?(\w+\s+)?companions?", @"mercenar(y|ies)",
                @"\bthralls?\b", @"\bhirelings?\b", @"\bhenchm[ae]n\b",
                @"recruit\s+(villagers|settlers|vikings|npcs)",
                @"(npc|viking|human)\s+(companions?|followers?)",
                @"(that|who|to)\s+follows?\s+you\b"
            }),

        new("suite", "A broad tweak suite (Valheim Plus and similar)",
            new[] { "Stack size multiplier", "Item weight multiplier", "Stamina regen multiplier",
                    "Free building", "Smelter speed multiplier", "Portals carry everything" },
            "MidgardPlus does a lot of the same stuff: stacks, weight, stamina, building, "
          + "production and portals.",
            "Suites like this change dozens of the same values, and two mods on one value fight "
          + "or double up. So MidgardPlus steps aside on everything you both do: those settings "
          + "run at their defaults while this mod is loaded, and your values stay saved. Want "
          + "both anyway? Add suite to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "ValheimPlus-ValheimPlus", "Grantapher-ValheimPlus_Grantapher_Temporary",
                    "Grantapher-ValheimPlusGrantapher", "Harleyy-ValheimPlus",
                    "Harleyy-ValheimPlusFix214", "Trebor81-ValheimPlus", "OdinPlus-OdinsQOL",
                    "Azumatt-AllTheBases" },
            new[] { @"^valheim_?plus" },
            Array.Empty<string>()),

        new("stamina", "Stamina and run speed",
            new[] { "Stamina regen multiplier", "Stamina cost multiplier", "Run speed multiplier" },
            "MidgardPlus scales stamina regen, stamina cost and run speed.",
            "Stamina and speed changes from two mods multiply. I don't have a list of these "
          + "mods yet, so MidgardPlus can't step aside by itself here. If running feels way too "
          + "easy or too slow, set the matching MidgardPlus setting back to 1.",
            Array.Empty<string>(), Array.Empty<string>(),
            new[] {
                @"stamina\s*(regen(eration)?|cost|drain|usage|consumption|multiplier)",
                @"(infinite|unlimited|no)\s*stamina", @"(run|running|sprint)\s*speed"
            }),

        new("building", "Free building, stability and build range",
            new[] { "Free building", "Ignore structural stability", "Build range multiplier" },
            "MidgardPlus can make building free, ignore support and stretch your build range.",
            "Both mods patch the same building checks, so pieces can cost stuff or fall down "
          + "when they shouldn't. So MidgardPlus steps aside: while this mod is loaded, those "
          + "building settings stay at their defaults and your values stay saved. Want both "
          + "anyway? Add building to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "RustyMods-FreeBuilder", "Korppis-FreeBuildings",
                    "SSMVC-StructurallyImpossible", "Azumatt-AzuWearNTearPatches" },
            Array.Empty<string>(),
            new[] {
                @"free\s*build(ing)?", @"build(ing)?\s+for\s+free", @"build(ing)?\s*costs?",
                @"structural\s*(integrity|stability|support)", @"ignore\s*(support|stability|integrity)",
                @"build\s*(range|distance)", @"placement\s*(range|distance)"
            }),

        new("combat", "Enemy health and damage",
            new[] { "Enemy health multiplier", "Enemy damage multiplier", "Player damage multiplier" },
            "MidgardPlus scales enemy health, enemy damage and your damage.",
            "Health and damage changes from two mods multiply, and fights end up way harder or "
          + "easier than either mod means. So MidgardPlus steps aside: while this mod is "
          + "loaded, those multipliers run at 1 and your values stay saved. Want both anyway? "
          + "Add combat to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "Smoothbrain-CreatureLevelAndLootControl" },
            Array.Empty<string>(),
            new[] {
                @"(enemy|enemies|monsters?|creatures?|mobs?)\s*(health|hp|damage)\s*(multiplier|modifier|scal\w*)",
                @"(scale|scales|scaling|multiply|multiplies)\s+(\w+\s+){0,2}(enemy|enemies|monsters?|creatures?)\s*(health|damage|hp)",
                @"player\s*damage\s*(multiplier|modifier|scal\w*)", @"difficulty\s*(scaling|multiplier)"
            }),

        new("production", "Smelting speed and fire fuel",
            new[] { "Smelter speed multiplier", "Fermenter speed multiplier",
                    "Fireplace fuel duration multiplier", "Infinite fireplace fuel" },
            "MidgardPlus speeds up smelters and fermenters, and can make fires last longer or forever.",
            "Speed and fuel changes from two mods stack, and smelter speeds can multiply. So "
          + "MidgardPlus steps aside: while this mod is loaded, those settings stay at their "
          + "defaults and your values stay saved. Want both anyway? Add production to "
          + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "Xenofell-TorchesEternal", "Marf-FuelEternal", "Digitalroot-Eternal_Fire",
                    "Frogger-InfiniteTorches", "Ruijven-BetterSmelting" },
            Array.Empty<string>(),
            new[] {
                @"(smelt(er|ers|ing)?|kilns?|furnaces?|fermenters?|refiner(y|ies))\s*(speed|faster|time)",
                @"faster\s*(smelt|ferment)", @"speeds?\s*up\s*(smelt|ferment)",
                @"infinite\s*(fuel|fires?|torch)", @"torches?\s*(never|eternal|forever)",
                @"eternal\s*(torch|fire|flame)", @"fuel\s*(duration|lasts?)",
                @"never\s*(burn\s*out|needs?\s*fuel|go\s*out)"
            }),

        new("day", "Day length",
            new[] { "Day length in seconds" },
            "MidgardPlus sets how long a day lasts.",
            "Two mods setting the day length fight over the clock. So MidgardPlus steps aside: "
          + "while this mod is loaded, Day length in seconds runs at 0 and your value stays "
          + "saved. Want both anyway? Add day to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "TastyChickenLegs-LongerDays" },
            Array.Empty<string>(),
            new[] {
                @"day\s*length", @"longer\s*days",
                @"day\s*(/|and)?\s*night\s*(cycle\s*)?(length|duration|speed)", @"length\s*of\s*(the\s*)?day"
            }),

        new("skill_loss", "Skill loss on death",
            new[] { "Skill loss on death multiplier" },
            "MidgardPlus scales how much skill you lose when you die.",
            "Both mods change the same death penalty, and the two can multiply. So MidgardPlus "
          + "steps aside: while this mod is loaded, Skill loss on death multiplier runs at 1 and "
          + "your value stays saved. Want both anyway? Add skill_loss to "
          + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "Azumatt-AzuSkillTweaks", "Crystal-DeathPenalty",
                    "FixItFelix-NoSkillDrain", "ComfyMods-LicenseToSkill" },
            Array.Empty<string>(),
            new[] {
                @"skill\s*(loss|drain|penalty)", @"lose\s+(no\s+)?skills?", @"death\s*penalt(y|ies)",
                @"no\s*skill\s*(loss|drain)"
            }),

        new("pickup", "Auto pickup range",
            new[] { "Auto pickup range multiplier" },
            "MidgardPlus scales how far away you pick stuff up.",
            "Both mods change the pickup radius, and the last one to load wins. So MidgardPlus "
          + "steps aside: while this mod is loaded, Auto pickup range multiplier runs at 1 and "
          + "your value stays saved. Want both anyway? Add pickup to "
          + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "mtnewton-BiggerPickupRadius", "TastyChickenLegs-SuperConfigurablePickupRadius" },
            new[] { @"pickup\s*radius" },
            new[] { @"pick\s*-?\s*up\s*(range|radius|distance)" }),

        new("terrain", "Hoe and terrain tool radius",
            new[] { "Hoe radius multiplier" },
            "MidgardPlus makes the hoe's level, raise, path and paving tools work a wider circle.",
            "Both mods change how big the hoe's circle is, and the sizes can multiply. So "
          + "MidgardPlus steps aside: while this mod is loaded, Hoe radius multiplier runs at 1 "
          + "and your value stays saved. Want both anyway? Add terrain to " + NeverStepAsideSetting
          + ", under 0 - Features.",
            new[] { "Searica-AdvancedTerrainModifiers" },
            new[] { @"advanced\s*terrain", @"terrain\s*tools?" },
            new[] { @"(hoe|cultivator)\s*(radius|size|area)", @"terrain\s*(modif\w*|manipulat\w*|tools?)",
                    @"level(ing)?\s*radius" }),

        new("terrain_area", "Digging and raising in lines and squares",
            new[] { "Terrain area width", "Terrain area length" },
            "MidgardPlus lets one hoe or cultivator click work a whole line or rectangle.",
            "Both mods dig and raise whole areas at once, so every click would double up. So "
          + "MidgardPlus steps aside: while this mod is loaded, Terrain area width and length "
          + "run at 1 and your values stay saved. Want both anyway? Add terrain_area to "
          + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "DrakosDJ-DigDug" },
            new[] { @"dig\s*dug" },
            new[] { @"(dig|raise)\s+(lines?|rectangles?|trenches|walls)" }),

        new("epic_loot", "Loot rarity and enchanting",
            new[] { "Loot rarity", "Enchanting" },
            "MidgardPlus marks dropped gear Magic, Rare, Epic or Legendary, and has an enchanting "
          + "table to reroll and raise those marks.",
            "Both mods put their own marks on the same piece of gear, so one item ends up "
          + "carrying two sets. So MidgardPlus steps aside: while this mod is loaded, Loot "
          + "rarity and Enchanting stay off and your settings stay saved. Want both anyway? Add "
          + "epic_loot to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "RandyKnapp-EpicLoot" },
            new[] { @"epic\s*loot" },
            new[] {
                @"magic\s*items?", @"(item|loot|gear|weapon)\s*(rarit(y|ies)|tiers?)",
                @"(enchant\w*|affix\w*|magic\s*effects?)"
            }),

        new("zen_map", "The map you carry and the map at the cartography table",
            new[] { "Carried maps", "Map only at cartography tables" },
            "MidgardPlus can hand out a map you carry in your bag, and can make the big map open "
          + "only at a cartography table.",
            "Both mods take the map off your key and put it on a table and a carried map item, "
          + "and both reach for the same nomap flag, so the map ends up opening and closing on "
          + "its own. So MidgardPlus steps aside: while this mod is loaded, Carried maps and "
          + "Map only at cartography tables stay off and your settings stay saved. Want both "
          + "anyway? Add zen_map to " + NeverStepAsideSetting + ", under 0 - Features.",
            new[] { "ZenDragon-ZenMap" },
            new[] { @"zen\s*map" },
            new[] {
                @"(carried|portable|paper|physical)\s*maps?", @"map\s*(only\s*)?(at|from|on)\s*(the\s*)?cartography\s*tables?",
                @"no\s*map\s*(world\s*)?modifier"
            }),

        // a recipe for the same item the mod already adds is shown twice in the crafting
        // menu, which is messy but harmless.
        new("recipes", "Craftable chain, iron nails and tar",
            Array.Empty<string>(),
            "MidgardPlus adds workbench recipes for Chain, Iron Nails and Tar.",
            "Two mods adding a recipe for the same item can show it twice in the crafting list. "
          + "Harmless, just messy, so MidgardPlus doesn't step aside for it.",
            new[] { "Digitalroot-Chain_Manager", "RaistlinOtherStuff-CraftableChainReuploadFromNexus" },
            new[] { @"craftable\s*chain" },
            new[] {
                @"craft(able)?\s+(the\s+)?(chains?|iron\s*nails|tar)\b",
                @"(chain|tar)\s*recipes?"
            })
    ];

    /// <summary>The rules that never make MidgardPlus step aside, even with known packages.</summary>
    public static readonly IReadOnlyCollection<string> NeverStepsAside =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "companions", "recipes" };

    /// <summary>
    /// Whether MidgardPlus stops the values it shares with a rule while that mod is loaded.
    /// Stepping aside is the default because two mods multiplying the same number, or
    /// fighting over the same clock, breaks the game in a way no warning recovers from later.
    /// The rules that don't step aside at all (companions, recipes) are the ones whose
    /// features don't touch the same values.
    /// </summary>
    public static bool StepsAside(OverlapRule rule) =>
        rule.Packages.Length > 0 && !NeverStepsAside.Contains(rule.Id);

    /// <summary>Lower-cases the first letter, for a term used in the middle of a sentence.</summary>
    public static string LowerFirst(string s) =>
        s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>
    /// The warnings and the settings panel name mods the way a player recognises them: the
    /// part of the package name after the author, with the underscores shown as spaces. The
    /// package name itself
    /// still lives in the rules, because it is what the download has to match.
    /// Mods installed by hand have no author in the name, so the whole name stands in for
    /// them there.
    /// </summary>
    public static string ShortName(string fullName) =>
        fullName[(fullName.LastIndexOf('-') + 1)..].Replace('_', ' ');

    /// <summary>
    /// Whether a package is one the launcher manages itself. Jotunn, BepInEx and MidgardPlus
    /// are never recommendable and never conflict, so they are kept out of packs, dependency
    /// lists and pickers everywhere.
    /// </summary>
    public static bool IsCorePackage(string fullName)
    {
        // Appending "-0" gives the author-name string a version part, the same shape as the raw
        // dependency strings passed to PackageRef.Parse elsewhere. When Parse returns null, the
        // text after the last dash is used instead. For example, "SomeAuthor-BepInExPack_Valheim"
        // yields the name "BepInExPack_Valheim".
        var name = PackageRef.Parse(fullName + "-0")?.Name ?? ShortName(fullName);
        // BepInEx is recognised by the name prefix alone, under any author. Jotunn is recognised
        // only by its exact full name. The launcher's plugin is recognised by either its full name
        // or its bare name, so a copy installed by hand without an author also counts as core.
        return name.StartsWith("BepInExPack", StringComparison.OrdinalIgnoreCase)
             || fullName.Equals(JotunnFullName, StringComparison.OrdinalIgnoreCase)
             || fullName.Equals(MidgardPlusFullName, StringComparison.OrdinalIgnoreCase)
             || name.Equals("MidgardPlus", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every setting a rule stops counting, with each installed package it fired for.</summary>
    public static IReadOnlyList<StepAsideHit> StepAsideHits(IEnumerable<string> fullNames)
    {
        // Hits are appended in the order of the input names, then in the order of the Rules table
        // within each name.
        var hits = new List<StepAsideHit>();
        // The case-insensitive Distinct means a package listed twice, even in different case,
        // still gives one hit per rule.
        foreach (var f in fullNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Core mods never trigger a step-aside: Jotunn and MidgardPlus themselves cannot
            // be "another mod", and BepInEx/runtime plugins live alongside everything.
            if (IsCorePackage(f)) continue;
            // A package named in more than one rule's list produces one hit for each of those
            // rules. Keyword matches play no part here; only exact package names trigger a
            // step-aside.
            foreach (var rule in Rules)
                if (rule.Packages.Contains(f, StringComparer.OrdinalIgnoreCase))
                    hits.Add(new StepAsideHit(f, rule));
        }
        return hits;
    }

    /// <summary>The confirmation right before a setting changes, or "" when nothing stops counting.</summary>
    public static string StepAsideBlock(IEnumerable<string> fullNames)
    {
        // a row per rule, however many installed packages triggered it, and the package
        // name next to it, because "which of these is it" is the obvious next question.
        static string Lines(IEnumerable<StepAsideHit> group, bool withId)
        {
            // Groups the hits so each rule gets one bullet, with the short names of every package
            // that fired it joined by commas. With withId, the rule id is appended in brackets.
            // For example, two packages "X-Foo_Bar" and "Y-Baz" under craft_chests give "•
            // Crafting and building from nearby chests, for Foo Bar, Baz   (craft_chests)", with
            // the feature text passed through Lang.S for translation.
            return string.Join("\n", group.GroupBy(h => h.Rule.Id)
                .Select(g => (rule: g.First().Rule, g))
                .Select(e => "•  " + Lang.S("{0}, for {1}", Lang.S(e.rule.Feature),
                    string.Join(", ", e.g.Select(x => ShortName(x.FullName)))) + (withId ? "   (" + e.rule.Id + ")" : "")));
        }

        // Every hit here comes from an exact package match, so no rule with an empty Packages list
        // can appear. That leaves the NeverStepsAside set as the only thing that splits the hits
        // below.
        var hits = StepAsideHits(fullNames);
        // An empty string tells the caller that nothing stops counting, so no confirmation is
        // needed.
        if (hits.Count == 0) return "";
        // These rules have their shared settings held at defaults, and the bullets carry ids
        // because the player may need to type them.
        var aside = hits.Where(h => StepsAside(h.Rule)).ToList();
        // Rules such as companions and recipes land here. Their bullets carry no id, because
        // adding one to the never-step-aside setting would change nothing.
        var both = hits.Where(h => !StepsAside(h.Rule)).ToList();
        var parts = new List<string>();
        // The text has three placeholders: the bulleted lines, the name of the never-step-aside
        // setting and the name of the global switch.
        if (aside.Count > 0)
            parts.Add(Lang.S("MidgardPlus steps aside for these, so the same thing doesn't run twice. "
                + "Those settings run at their defaults while the other mod is loaded, your own "
                + "values stay saved, and it tells you in game and in the log:\n{0}\n\nWant both "
                + "running anyway? Add the id in brackets to {1}, under 0 - Features. Or switch off "
                + "{2} to stop it for every mod.",
                Lines(aside, true), NeverStepAsideSetting, StepAsideSetting));
        // This section is added independently of the first, so a single call can produce both
        // paragraphs.
        if (both.Count > 0)
            parts.Add(Lang.S("These overlap too, but they can't double up in a bad way, so both keep "
                + "running:\n{0}", Lines(both, false)));
        // The sections are separated by a blank line. With only one group present, the result is
        // that single paragraph.
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Compared case-insensitively by IsCorePackage, ResolveDependencies and Check. Jotunn is
    /// matched only on this exact full name, never by bare name.
    /// </summary>
    public const string JotunnFullName = "ValheimModding-Jotunn";

    /// <summary>
    /// Used together with the bare name "MidgardPlus" so the launcher's plugin is recognised with
    /// or without its author prefix.
    /// </summary>
    public const string MidgardPlusFullName = "SoldeTo-MidgardPlus";

    /// <summary>
    /// The order of the checks matters. Any mod updated on or after the release constant is
    /// Current, however old the update is. Only mods from before it are split by age.
    /// </summary>
    public static Staleness StalenessOf(DateTimeOffset updated, DateTimeOffset now)
    {
        if (updated >= Valheim10Released) return Staleness.Current;
        // Measured from now, with a 730-day limit. A pre-release mod last updated 800 days ago is
        // Abandoned, and one updated 100 days ago is BeforeValheim10.
        if ((now - updated).TotalDays > AbandonedAfterDays) return Staleness.Abandoned;
        return Staleness.BeforeValheim10;
    }

    /// <summary>
    /// The discard arm covers Abandoned and any other enum value. Every arm embeds the relative
    /// time from Ago.
    /// </summary>
    public static string Describe(Staleness s, DateTimeOffset updated, DateTimeOffset now) => s switch
    {
        Staleness.Current => Lang.S("Updated since Valheim 1.0 ({0}).", Ago(updated, now)),
        Staleness.BeforeValheim10 => Lang.S("Not updated since Valheim 1.0 came out (last update {0}). 1.0 changed a lot of the game's code and many older mods fail to load. Check the mod's page for a 1.0 update, and if it misbehaves look for Harmony errors in BepInEx\\LogOutput.log.", Ago(updated, now)),
        _ => Lang.S("Last updated {0}, long before Valheim 1.0. A mod this old is very likely to break on the current game.", Ago(updated, now)),
    };

    public static string Ago(DateTimeOffset when, DateTimeOffset now)
    {
        // Clamps to zero, so an update time later than now reads as "this week" instead of a
        // negative count.
        var d = Math.Max(0, (now - when).TotalDays);
        if (d < 7) return Lang.S("this week");
        // The singular and plural strings are identical here, and Lang.Count chooses between them.
        // Days are truncated, so 45.9 days shows as 45 days.
        if (d < 60) return Lang.Count((int)d, "{0} days ago", "{0} days ago");
        // Months are counted as 30 days and rounded. 200 days gives 6.67, shown as 7 months, and
        // 364 days gives 12 months.
        if (d < 365) return Lang.Count((int)Math.Round(d / 30), "{0} months ago", "{0} months ago");
        // Shows years to one decimal with the invariant culture, so the separator is always a dot.
        // 400 days gives "1.1".
        return Lang.S("{0} years ago", (d / 365).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Dependencies, resolved recursively, duplicates kept out. Kept separate from
    /// <see cref="Check"/> so it is testable without a real scan on disk.
    /// </summary>
    public static IReadOnlyList<DependencyStatus> ResolveDependencies(ThunderstorePackage root,
        Func<string, ThunderstorePackage?> find, Func<string, string, bool> isInstalled,
        bool hasJotunn, bool hasMidgardPlus)
    {
        // Results are listed in the order the walk finishes each dependency, not in manifest
        // order.
        var result = new List<DependencyStatus>();
        // Seeding the set with the root means a dependency cycle that leads back to the root is
        // skipped, not walked again.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root.FullName };

        // A local recursive walk that shares result and seen across every level.
        void Walk(IEnumerable<string> deps, int depth)
        {
            // Caps recursion at depth 20. Dependencies deeper than that are left out of the result
            // without any message.
            if (depth > 20) return;
            foreach (var raw in deps)
            {
                // A raw dependency string that Parse rejects is skipped without a status entry.
                var r = PackageRef.Parse(raw);
                // Because HashSet.Add returns false for a name already present, only the first
                // time a dependency is reached records its status. A later mention elsewhere in
                // the tree is ignored.
                if (r == null || !seen.Add(r.FullName)) continue;

                // BepInEx is recognised by name prefix under any author. It is never looked up or
                // walked, because the launcher sets it up itself.
                if (r.Name.StartsWith("BepInExPack", StringComparison.OrdinalIgnoreCase))
                { result.Add(new DependencyStatus(r, DependencyState.ProvidedByLauncher, Lang.S("BepInEx, set up by Install MidgardPlus."), null)); continue; }
                if (r.FullName.Equals(JotunnFullName, StringComparison.OrdinalIgnoreCase))
                {
                    // The Jotunn status comes from the hasJotunn flag, not from the isInstalled
                    // callback, and the catalog is not consulted.
                    result.Add(hasJotunn
                        ? new DependencyStatus(r, DependencyState.Installed, Lang.S("Installed with MidgardPlus."), null)
                        : new DependencyStatus(r, DependencyState.Missing, Lang.S("Jotunn is not installed. Press Install MidgardPlus first; it installs Jotunn."), null));
                    continue;
                }
                // The launcher's plugin is matched only on its full name here, unlike
                // IsCorePackage, which also accepts the bare name.
                if (r.FullName.Equals(MidgardPlusFullName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(hasMidgardPlus
                        ? new DependencyStatus(r, DependencyState.Installed, Lang.S("That is MidgardPlus, already installed."), null)
                        : new DependencyStatus(r, DependencyState.Missing, Lang.S("Needs MidgardPlus. Press Install MidgardPlus first."), null));
                    continue;
                }

                // Looked up before the installed check, so an installed dependency still carries
                // its catalog entry when one exists.
                var dep = find(r.FullName);
                // Being installed takes precedence. An installed dependency is not walked, so its
                // own dependencies do not appear in the result.
                if (isInstalled(r.FullName, r.Name))
                    result.Add(new DependencyStatus(r, DependencyState.Installed, Lang.S("Already installed."), dep));
                else if (dep == null)
                    result.Add(new DependencyStatus(r, DependencyState.Missing, Lang.S("Not found on Thunderstore, so it cannot be installed from here."), null));
                else
                {
                    // Recurses before adding the parent, so dependencies come out leaves first.
                    // For root → A → B, where neither is installed, the result is [B, A], which is
                    // a workable install order.
                    Walk(dep.Dependencies, depth + 1);
                    // Reports the catalog version of the dependency, not a version pinned in the
                    // dependency string.
                    result.Add(new DependencyStatus(r, DependencyState.WillInstall, Lang.S("Will be installed, version {0}.", dep.Version), dep));
                }
            }
        }

        // The root itself is never added to the result; only what it depends on is listed.
        Walk(root.Dependencies, 0);
        return result;
    }

    /// <summary>
    /// What is in a pack is MODS only, by the pack definition and policy: BepInEx,
    /// Jotunn and MidgardPlus are launcher-provided runtime, never a pack member, so a
    /// Jotunn named by a mod's manifest must NOT be pulled in as an extra.
    /// </summary>
    public static IReadOnlyList<ThunderstorePackage> PackInstallList(IEnumerable<DependencyStatus> deps) =>
        deps.Where(d => d.State == DependencyState.WillInstall && d.Package != null
                        && !IsCorePackage(d.Ref.FullName))
            .Select(d => d.Package!).ToList();

    /// <summary>The names of the mods a pack holds, leaving out what the launcher provides itself.</summary>
    public static IReadOnlyList<string> PackModNames(IEnumerable<DependencyStatus> deps) =>
        deps.Where(d => d.State != DependencyState.ProvidedByLauncher
                        && !IsCorePackage(d.Ref.FullName))
            .Select(d => d.Ref.FullName).ToList();

    /// <summary>The decision the install button is pinned to. The wording belongs to one place, so nothing restates it.</summary>
    public static CompatibilityReport Check(ThunderstorePackage p, ThunderstoreCatalog catalog, PluginScan installed, DateTimeOffset now)
    {
        // Overlaps are checked for the package being considered, not for the installed mods.
        var overlaps = FindOverlaps(ModFacts.From(p));
        var staleness = StalenessOf(p.Updated, now);
        // A null catalog makes every lookup return null, so any dependency that is not installed
        // becomes Missing. A dependency counts as installed when the scan finds it by full name or
        // bare name.
        var deps = ResolveDependencies(p, n => catalog?.Find(n), (f, n) => installed.Find(f, n) != null,
            installed.HasJotunn, installed.HasMidgardPlus);
        // Found by full name or bare name, so a copy installed by hand under another folder name
        // can still be detected.
        var existing = installed.Find(p.FullName, p.Name);

        // A null block means installing is allowed. The first condition below that matches sets
        // the only message.
        string? block = null;
        // Core packages are refused first, before any other check, because the main install button
        // provides them.
        if (p.FullName.Equals(MidgardPlusFullName, StringComparison.OrdinalIgnoreCase)
            || p.FullName.Equals(JotunnFullName, StringComparison.OrdinalIgnoreCase)
            || p.Name.StartsWith("BepInExPack", StringComparison.OrdinalIgnoreCase))
            block = Lang.S("This is part of the main setup. Use the Install MidgardPlus button at the bottom right instead.");
        else if (!installed.HasBepInEx)
            block = Lang.S("BepInEx is not installed yet. Press Install MidgardPlus at the bottom right first.");
        else if (existing != null && !existing.InstalledByLauncher)
            block = Lang.S("Already installed, but not by this launcher ({0}). The launcher will not overwrite it. To reinstall, delete that folder from BepInEx\\plugins first.", existing.DisplayName);
        else
        {
            // Only the first missing dependency is named, and its Note carries the reason.
            var missing = deps.FirstOrDefault(d => d.State == DependencyState.Missing);
            // A null plugin folder means the full name cannot be turned into a usable folder under
            // the plugins directory, so installation is refused.
            if (missing != null) block = Lang.S("It needs {0}. {1}", missing.Ref.FullName, missing.Note);
            else if (OtherModInstaller.PluginFolderFor(installed.Game!, p.FullName) == null)
                block = Lang.S("Its name cannot be used as a folder name safely, so the launcher will not install it.");
        }

        // The report carries overlaps, staleness and dependencies even when a block is set, so
        // they can still be shown alongside the refusal.
        return new CompatibilityReport(p, overlaps, staleness, deps, existing, block);
    }
}
