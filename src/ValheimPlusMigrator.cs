/*
 * Reads a ValheimPlus-style config into nested maps of section to key to value, with names matched
 * without case. It turns the enabled sections into a MigrationReport of proposed MidgardPlus
 * settings, each with a note, and lists the enabled sections it cannot translate. Read or
 * ReadLines feeds Plan, and Apply later writes the accepted migrations into UI entries by setting
 * name. Inside Plan, local helpers share three collections: the applied list, the skipped list and
 * the set of covered sections. Plan itself changes nothing.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace MidgardPlusLauncher.Core;

/// <summary>Carries the settings from a ValheimPlus config file over to their
/// MidgardPlus equivalents.</summary>
public static class ValheimPlusMigrator
{
    public const string FileName = "valheim_plus.cfg";

    /// <summary>Where ValheimPlus left its file, or null.</summary>
    public static string? FindConfig(string game)
    {
        // The file is looked for only at BepInEx/config under the given game folder; no other
        // location is tried.
        string p = Path.Combine(game, "BepInEx", "config", FileName);
        return File.Exists(p) ? p : null;
    }

    /// <summary>ConfigurationManager-shaped: [Section] headers, Key = value under them.</summary>
    public static Dictionary<string, Dictionary<string, string>> Read(string path)
        => ReadLines(File.ReadAllLines(path));

    public static Dictionary<string, Dictionary<string, string>> ReadLines(IEnumerable<string> lines)
    {
        // Sections are keyed without case, so [items] and [Items] end up in one dictionary.
        var cfg = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? section = null;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Lines are trimmed first, so an indented # or ; still counts as a comment.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string name = line[1..^1].Trim();
                // A repeated header reuses the existing dictionary, so keys from both blocks merge
                // and a later duplicate key overwrites the earlier value.
                if (!cfg.TryGetValue(name, out section)) cfg[name] = section = new(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            // Only the first '=' splits the line, so "a = b=c" gives key "a" and value "b=c".
            int eq = line.IndexOf('=');
            // eq > 0 drops lines that start with '='; key lines before any header are dropped
            // because section is still null.
            if (eq > 0 && section is not null) section[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return cfg;
    }

    // --- from the file to a plan --------------------------------------------

    /// <summary>What we can carry over, and what stays behind. Planning changes nothing;
    /// applying what comes back with the user's say-so does.</summary>
    public static MigrationReport Plan(string path) => Plan(path, Read(path));

    public static MigrationReport Plan(string sourcePath, Dictionary<string, Dictionary<string, string>> cfg)
    {
        var applied = new List<Migration>();
        var skipped = new List<string>();
        // Records every section Plan handled, even when none of its values produced a migration,
        // so those sections are not reported as skipped.
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (Enabled("Items"))
        {
            double? stack = Num("Items", "itemStackMultiplier");
            // The percentage becomes a multiplier: 50 gives 1.5. A value of 10000 gives 101, which
            // is clamped to 100 and noted. Zero or negative values are ignored.
            if (stack is > 0) Apply("Stack size multiplier", 1 + stack.Value / 100, 1, 100,
                "Items", "itemStackMultiplier",
                "ValheimPlus adds a percentage to stack sizes; MidgardPlus multiplies them.");
            double? weight = Num("Items", "baseItemWeightReduction");
            // A value of -25 gives 0.75. A value of -150 gives -0.5, which is clamped to 0. Values
            // within 0.0001 of zero count as unchanged.
            if (weight is not null && Math.Abs(weight.Value) > 0.0001) Apply("Item weight multiplier", 1 + weight.Value / 100, 0, 10,
                "Items", "baseItemWeightReduction", "A percentage change to item weight becomes a multiplier.");
            if (Bool("Items", "noTeleportPrevention")) ApplyFlag("Portals carry everything", "Items", "noTeleportPrevention",
                "Ore and metal through portals.");
            covered.Add("Items");
        }

        if (Enabled("Player"))
        {
            double? carry = Num("Player", "baseMaximumWeight");
            // The vanilla 300 is subtracted: a limit of 500 becomes a bonus of 200. Limits of 300
            // or less produce nothing.
            if (carry is > 300) Apply("Carry weight bonus", carry.Value - 300, 0, 5000,
                "Player", "baseMaximumWeight",
                "ValheimPlus sets the whole carry limit (vanilla 300); MidgardPlus adds to it.");
            double? pickup = Num("Player", "baseAutoPickUpRange");
            // A range of 5 becomes 2.5. Exactly 2, or anything non-positive, produces nothing.
            if (pickup is not null && Math.Abs(pickup.Value - 2) > 0.0001 && pickup.Value > 0)
                Apply("Auto pickup range multiplier", pickup.Value / 2, 0, 20,
                    "Player", "baseAutoPickUpRange",
                    "ValheimPlus sets the range in metres (vanilla 2); MidgardPlus multiplies it.");
            double? death = Num("Player", "deathPenaltyMultiplier");
            if (death is not null && Math.Abs(death.Value) > 0.0001) Apply("Skill loss on death multiplier", 1 + death.Value / 100, 0, 2,
                "Player", "deathPenaltyMultiplier", "A percentage change to the death penalty becomes a multiplier.");
            covered.Add("Player");
        }

        if (Enabled("Stamina"))
        {
            double? regen = Num("Stamina", "staminaRegen");
            if (regen is not null && Math.Abs(regen.Value) > 0.0001) Apply("Stamina regen multiplier", 1 + regen.Value / 100, 0.1, 10,
                "Stamina", "staminaRegen", "Percent faster regeneration becomes a multiplier.");
            double? cost = Avg("Stamina", "runStaminaDrain", "jumpStaminaDrain", "dodgeStaminaUsage");
            // Avg skips zero entries: run -50, jump 0 and dodge -20 average to -35, which becomes
            // 0.65.
            if (cost is not null) Apply("Stamina cost multiplier", 1 + cost.Value / 100, 0, 5,
                "Stamina", "run/jump/dodge drain",
                "MidgardPlus has one stamina cost for running, jumping, attacking and dodging, " +
                "so this is the average of the ValheimPlus values you set.");
            covered.Add("Stamina");
        }

        // ValheimPlus sets the distance in metres, MidgardPlus a multiplier of the
        // vanilla 8.
        if (Enabled("Building"))
        {
            double? range = Num("Building", "maximumPlacementDistance");
            // 20 metres becomes 2.5. Distances of 8 or less produce nothing, because the clamp
            // floor is 1.
            if (range is > 8) Apply("Build range multiplier", range.Value / 8,
                1, 10, "Building", "maximumPlacementDistance",
                "ValheimPlus sets metres (vanilla 8); MidgardPlus multiplies.");
            covered.Add("Building");
        }

        // Nothing adds StructuralIntegrity to covered here except ApplyFlag. An enabled section
        // whose flag is false therefore shows up in the skipped list.
        if (Enabled("StructuralIntegrity") && Bool("StructuralIntegrity", "disableStructuralIntegrity"))
            ApplyFlag("Ignore structural stability", "StructuralIntegrity", "disableStructuralIntegrity",
                "Build into the air without support.");

        // ValheimPlus is told how long each item takes (productionSpeed 30 = stock).
        // MidgardPlus just makes them faster, with 1 as stock — so a higher number of
        // seconds is a lower multiplier.
        if (Enabled("Smelter"))
        {
            double? s = Num("Smelter", "productionSpeed");
            // The ratio inverts seconds into speed: 15 seconds gives 2 and 60 gives 0.5. A value
            // of 0.5 gives 60, which is clamped to 50.
            if (s is > 0 && Math.Abs(s.Value - 30) > 0.0001) Apply("Smelter speed multiplier", 30 / s.Value,
                0.1, 50, "Smelter", "productionSpeed",
                "ValheimPlus sets seconds per bar (vanilla 30); MidgardPlus multiplies speed, " +
                "and the same value applies to kilns and furnaces.");
            covered.Add("Smelter");
        }

        // Batch times are seconds; stock is 2400.
        if (Enabled("Fermenter"))
        {
            double? s = Num("Fermenter", "fermenterDuration");
            // A batch time of 1200 seconds gives 2, and 4800 gives 0.5.
            if (s is > 0 && Math.Abs(s.Value - 2400) > 0.0001) Apply("Fermenter speed multiplier", 2400 / s.Value,
                0.1, 50, "Fermenter", "fermenterDuration",
                "ValheimPlus sets seconds per batch (vanilla 2400); MidgardPlus multiplies speed.");
            covered.Add("Fermenter");
        }

        // ValheimPlus had them apart; MidgardPlus has one setting for fireplaces and
        // torches both. "On" if either was on.
        if (Enabled("FireSource"))
        {
            bool torches = Bool("FireSource", "torches"), fires = Bool("FireSource", "fires");
            // The key text here is only a label for the report; either flag on yields the same
            // "true" migration.
            if (torches && fires) ApplyFlag("Infinite fireplace fuel", "FireSource", "torches + fires",
                "Fires and torches never need fuel.");
            else if (torches || fires) ApplyFlag("Infinite fireplace fuel", "FireSource",
                torches ? "torches" : "fires",
                torches ? "ValheimPlus had only torches on infinite fuel; MidgardPlus does both or neither, so this sets both."
                        : "ValheimPlus had only fires on infinite fuel; MidgardPlus does both or neither, so this sets both.");
            covered.Add("FireSource");
        }

        if (Enabled("Time"))
        {
            // The value is rounded to whole seconds before clamping, so 2700.6 becomes 2701.
            double? day = Num("Time", "totalDayTimeInSeconds");
            // Both are seconds, so this one is the value itself. 1800 is stock.
            if (day is > 0 && Math.Abs(day.Value - 1800) > 0.0001) Apply("Day length in seconds", Math.Round(day.Value), 0, 86400,
                "Time", "totalDayTimeInSeconds", "The same number in both mods.");
            covered.Add("Time");
        }

        // Gathering is per material in ValheimPlus and one number in MidgardPlus, so
        // the honest translation is the average of the ones the user set. The note
        // says so, because nobody would guess "stone 50, wood 100" became 75%.
        if (Enabled("Gathering"))
        {
            double? gather = Avg("Gathering", "wood", "fineWood", "coreWood", "elderBark", "yggdrasilWood",
                "stone", "blackMarble", "tinOre", "copperOre", "copperScrap", "ironScrap", "silverOre",
                "chitin", "feather", "grausten", "blackwood", "flametalOre", "proustitePowder");
            // With only wood set to 200, the average is 200 and the multiplier is 3.
            if (gather is not null) Apply("Resource yield multiplier", 1 + gather.Value / 100,
                0, 10, "Gathering", "per-material percentages",
                "MidgardPlus has one yield for everything that drops from trees, rocks and deposits, " +
                "so this is the average of the ValheimPlus values you set.");
            covered.Add("Gathering");
        }

        if (Enabled("Pickable"))
        {
            double? p = Avg("Pickable", "edibles", "flowersAndIngredients", "materials", "valuables",
                "surtlingCores", "blackCores", "questItems");
            if (p is not null) Apply("Pickup yield multiplier", 1 + p.Value / 100, 0, 10,
                "Pickable", "per-kind percentages",
                "MidgardPlus has one yield for everything picked by hand, so this is the average " +
                "of the ValheimPlus values you set.");
            covered.Add("Pickable");
        }

        if (Enabled("LootDrop"))
        {
            double? l = Num("LootDrop", "lootDropAmountMultiplier");
            if (l is not null && Math.Abs(l.Value) > 0.0001) Apply("Creature loot multiplier", 1 + l.Value / 100, 0, 10,
                "LootDrop", "lootDropAmountMultiplier", "A percentage change to creature drops becomes a multiplier.");
            covered.Add("LootDrop");
        }

        if (Enabled("Experience"))
        {
            double? xp = Avg("Experience", "swords", "knives", "clubs", "polearms", "spears", "blocking",
                "axes", "bows", "elementalMagic", "bloodMagic", "unarmed", "pickaxes", "woodCutting",
                "crossbows", "jump", "sneak", "run", "swim", "fishing", "cooking", "farming", "crafting", "ride");
            if (xp is not null) Apply("Skill XP multiplier", 1 + xp.Value / 100, 0, 10,
                "Experience", "per-skill percentages",
                "MidgardPlus has one skill XP rate, so this is the average of the ValheimPlus values you set.");
            covered.Add("Experience");
        }

        if (Enabled("CraftFromChest"))
        {
            // The flag is proposed whenever the section is enabled, whatever its other keys say.
            ApplyFlag("Craft from nearby chests", "CraftFromChest", "enabled",
                "Build, craft and repair from chests around you.");
            double? cfcRange = Num("CraftFromChest", "range");
            // A range of 2 is raised to the floor of 5, and the clamp note says so.
            if (cfcRange is not null and > 0) Apply("Chest search range", cfcRange.Value, 5, 100,
                "CraftFromChest", "range", "Metres in both mods.");
            covered.Add("CraftFromChest");
        }

        if (Enabled("AutoStack"))
        {
            double? autoStack = Num("AutoStack", "autoStackAllRange");
            if (autoStack is not null and > 0) Apply("Quick-stack range", autoStack.Value, 1, 50,
                "AutoStack", "autoStackAllRange",
                "Metres in both mods. MidgardPlus quick-stacks on a key you choose under Crafting and " +
                "inventory, so set one.");
            covered.Add("AutoStack");
        }

        // Any enabled section not covered, including names Plan does not know, is listed under its
        // Pretty form. Sections lacking enabled=true never appear.
        foreach (var (name, _) in cfg)
            if (!covered.Contains(name) && Enabled(name)) skipped.Add(Pretty(name));
        // Sorting without case keeps the skipped list in a steady order whatever the file order
        // was.
        skipped.Sort(StringComparer.OrdinalIgnoreCase);

        return new MigrationReport(sourcePath, applied, skipped);

        // Only the text "true", in any case, counts as on; "1" or "yes" read as off.
        bool Enabled(string section) => cfg.TryGetValue(section, out var s)
                                        && s.TryGetValue("enabled", out var v)
                                        && v.Equals("true", StringComparison.OrdinalIgnoreCase);

        double? Num(string section, string key)
        {
            if (!cfg.TryGetValue(section, out var s) || !s.TryGetValue(key, out var v)) return null;
            // Invariant culture makes "1.5" parse on any machine. "1,5" or other text fails and
            // returns null, so it is treated the same as an absent key.
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
        }

        bool Bool(string section, string key) => cfg.TryGetValue(section, out var s)
                                                 && s.TryGetValue(key, out var v)
                                                 && v.Equals("true", StringComparison.OrdinalIgnoreCase);

        // ValheimPlus's gathering knobs, pickables, experience and stamina drains are
        // each a percentage per material or skill. One setting here means one number,
        // so we take the average of the ones the user set to something other than 0 —
        // and say so, because "stone 50, coreWood 100" averaging to 75 is not
        // something anybody would guess.
        double? Avg(string section, params string[] keys)
        {
            // Zeros are treated as unset so they do not pull the average toward stock. When no key
            // has a non-zero value, the result is null and no migration is made.
            var hits = keys.Select(k => Num(section, k)).Where(v => v is not null && Math.Abs(v.Value) > 0.0001).ToList();
            return hits.Count > 0 ? hits.Average(v => v!.Value) : null;
        }

        void Apply(string setting, double value, double min, double max,
                   string section, string key, string note)
        {
            // Clamp to the range MidgardPlus allows, and say so when it bites.
            double clamped = Math.Clamp(value, min, max);
            // The stored value and the clamp note both use Str's three-decimal rounding. The note
            // is added only when clamping moved the value by more than 0.0005.
            applied.Add(new(setting, Str(clamped), $"[{section}] {Lang.S(key)}",
                Lang.S(note) + (Math.Abs(clamped - value) > 0.0005 ? Lang.S(" Clamped to {0}, the most MidgardPlus allows.", Str(clamped)) : "")));
            // Marking the section here means a section that yielded a migration is never also
            // reported as skipped.
            covered.Add(section);
        }

        // For the ones that simply carry over: a flag either side can turn on, and the
        // file says so.
        void ApplyFlag(string setting, string section, string key, string note)
        {
            // Flags carry no numeric value; the migration always stores the text "true".
            applied.Add(new(setting, "true", $"[{section}] {Lang.S(key)}", Lang.S(note)));
            covered.Add(section);
        }
    }

    /// <summary>Only the migrations the user said yes to, into their UI entries.</summary>
    public static int Apply(MigrationReport report, IEnumerable<ConfigEntry> entries)
    {
        // The entries are materialised once so each migration searches the same list.
        var by = entries.ToList();
        int n = 0;
        foreach (var m in report.Applied)
        {
            // The first entry whose Key equals the migration's Setting, ignoring case, wins. Two
            // migrations with the same setting write in turn, so the later one's value stays.
            var e = by.FirstOrDefault(e => string.Equals(e.Key, m.Setting, StringComparison.OrdinalIgnoreCase));
            // Migrations with no matching entry are skipped silently and are not counted in the
            // returned total.
            if (e is null) continue;
            e.Value = m.Value;
            n++;
        }
        return n;
    }

    /// <summary>ValheimPlus sections are camelCase; word them as sentences.</summary>
    public static string Pretty(string section)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < section.Length; i++)
        {
            char c = section[i];
            // A space and a lowercase letter are inserted only where a capital follows a
            // non-capital. "CraftFromChest" becomes "Craft from chest", while a run of capitals
            // such as "XPBoost" stays unchanged. The first character is kept as written.
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(section[i - 1]))
            { sb.Append(' '); sb.Append(char.ToLowerInvariant(c)); }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    // Invariant culture, at most three decimals.
    internal static string Str(double d) => Math.Round(d, 3).ToString(CultureInfo.InvariantCulture);
}
