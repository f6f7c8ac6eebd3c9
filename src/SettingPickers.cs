// SettingPickers.cs - Friendly pickers for settings that hold a list, a name+number map,
//   or a radial button, instead of asking someone to type the list by hand.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

public static class SettingPickers
{
    // Shared limits for the Multipliers map, used by the tab editor and the Downloads
    // server settings editor so both read and write with the same rules.
    public const double MinMultiplier = 0.01;
    /// <summary>
    /// TryReadMultiplier clamps typed values to this range.
    /// </summary>
    public const double MaxMultiplier = 100.0;
    private const string TimesHint = "0.5 is twice as fast, 2 takes twice as long.";
    private const string TimesEmpty = "Nothing set, everything uses the normal timer.";
    private const string HolsterHint = "Empty: the game's own spot. Like 0, 5, 2 | 0, 90, 0 (cm | degrees)";

    public static List<RadialButton> ParseRadialButtons(string raw)
    {
        var buttons = new List<RadialButton>();
        foreach (var chunk in (raw ?? "").Split(';'))
        {
            var text = chunk.Trim();
            if (text.Length == 0) continue;
            var equals = text.IndexOf('=');
            // A leading '=' counts as no name. With no '=' the rest is empty, so the entry ends up
            // invalid.
            var name = equals > 0 ? text.Substring(0, equals).Trim() : "";
            var rest = equals > 0 ? text.Substring(equals + 1).Trim() : "";
            var icon = "";
            // Only a part after the bar that starts with "icon:" becomes the icon. Any other text
            // after the bar is dropped.
            var bar = rest.IndexOf('|');
            if (bar >= 0)
            {
                var after = rest.Substring(bar + 1).Trim();
                rest = rest.Substring(0, bar).Trim();
                if (after.StartsWith("icon:", StringComparison.OrdinalIgnoreCase))
                    icon = after.Substring(5).Trim();
            }
            RadialAction kind;
            string target;
            double amount = 1.0;
            if (rest.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
            {
                kind = RadialAction.Key;
                target = rest.Substring(4).Trim();
            }
            else if (rest.StartsWith("method:", StringComparison.OrdinalIgnoreCase))
            {
                kind = RadialAction.Method;
                target = rest.Substring(7).Trim();
            }
            else if (rest.StartsWith("toggle:", StringComparison.OrdinalIgnoreCase))
            {
                kind = RadialAction.Toggle;
                target = rest.Substring(7).Trim();
            }
            else if (rest.StartsWith("step:", StringComparison.OrdinalIgnoreCase))
            {
                kind = RadialAction.Step;
                target = rest.Substring(5).Trim();
                // The last comma is used so the setting part may itself hold commas. "Sec/Key, -5"
                // gives target Sec/Key and amount -5.
                var comma = target.LastIndexOf(',');
                if (comma < 0 || !TryReadStepAmount(target.Substring(comma + 1), out amount))
                {
                    buttons.Add(new RadialButton { Raw = text, Valid = false });
                    continue;
                }
                target = target.Substring(0, comma).Trim();
            }
            else
            {
                buttons.Add(new RadialButton { Raw = text, Valid = false });
                continue;
            }
            // The kind is checked first, so a nameless entry is invalid whatever its action.
            if (name.Length == 0)
            {
                buttons.Add(new RadialButton { Raw = text, Valid = false });
                continue;
            }
            buttons.Add(new RadialButton { Name = name, Kind = kind, Target = target, Amount = amount, Icon = icon, Raw = text });
        }
        return buttons;
    }

    // The amount only says how much a Step changes by, so it is never zero and never written without a number.
    public static bool TryReadStepAmount(string text, out double amount)
    {
        // Spaces are removed so "- 5" reads as -5. The invariant culture makes '.' the decimal
        // point on every machine, which keeps commas free as separators.
        return double.TryParse((text ?? "").Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
            && amount != 0 && !double.IsNaN(amount) && !double.IsInfinity(amount);
    }

    public static string FormatStepAmount(double amount)
    {
        // "R" writes a form that parses back to the same double, such as 5 or 0.1.
        return amount.ToString("R", CultureInfo.InvariantCulture);
    }

    // Name and Target are written back inside the same word-word list the game reads, where ; and = would cut them short.
    public static string CleanRadialText(string text)
    {
        // Commas are kept on purpose, because the Step parser splits the amount off at the last
        // comma only.
        return new string((text ?? "").Where(c => c != ';' && c != '=' && c != '|' && c != '\n' && c != '\r').ToArray()).Trim();
    }

    public static string RadialPrefix(RadialAction kind)
    {
        // Key and every other kind, including Maintenance, are written as "key: ".
        return kind == RadialAction.Method ? "method: " : kind == RadialAction.Toggle ? "toggle: " : kind == RadialAction.Step ? "step: " : "key: ";
    }

    // Every Toggle setting from the loaded config, named Section/Key so a button can point at it. Empty when
    // nothing is loaded, which is why the Add menu keeps its ordinary toggle choices.
    public static List<string> RadialSettingChoices(IEnumerable<ConfigEntry>? entries, RadialAction kind)
    {
        if (entries == null || (kind != RadialAction.Toggle && kind != RadialAction.Step)) return new List<string>();
        // Step needs a number to move, so only those settings are worth offering.
        return entries.Where(e => kind == RadialAction.Toggle ? e.TypeName.Equals("Boolean", StringComparison.OrdinalIgnoreCase) : e.IsNumeric)
            .Select(e => e.Section + "/" + e.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string SerializeRadialButtons(IEnumerable<RadialButton> buttons)
    {
        var valid = new List<string>();
        var junk = new List<string>();
        foreach (var b in buttons)
        {
            if (!b.Valid)
            {
                if (b.Raw.Trim().Length > 0) junk.Add(b.Raw.Trim());
                continue;
            }
            var name = CleanRadialText(b.Name);
            if (name.Length == 0) continue;
            var text = name + " = " + RadialPrefix(b.Kind) + CleanRadialText(b.Target);
            // Step still matters as zero. The game holds the menu by repeating whatever amount it is given,
            // so writing zero means holding would keep sending nothing. A missing amount becomes plus one.
            if (b.Kind == RadialAction.Step)
            {
                // Uses the same rules as TryReadStepAmount, so the written amount always reads
                // back as valid.
                var amount = b.Amount != 0 && !double.IsNaN(b.Amount) && !double.IsInfinity(b.Amount) ? b.Amount : 1.0;
                text += ", " + FormatStepAmount(amount);
            }
            var icon = CleanRadialText(b.Icon);
            if (icon.Length > 0) text += " | icon: " + icon;
            valid.Add(text);
        }
        // Good buttons come first in their given order and unreadable text follows, so a bad entry
        // moves to the end after one save. Joined with "; " because the parser splits on ';' and
        // trims each piece.
        return string.Join("; ", valid.Concat(junk));
    }
    public static readonly IReadOnlyList<string> Crops =
        new[] { "Carrot", "Turnip", "Onion", "Barley", "Flax", "JotunPuffs", "Magecap", "Beech", "Birch", "Oak", "Pine", "Fir", "Yggdrasil", "Ashwood", "Raspberry", "Blueberry", "Cloudberry", "Mushroom", "Thistle", "Dandelion" };
    public static readonly IReadOnlyList<string> Bushes =
        new[] { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "MushroomBlue", "Thistle", "Dandelion", "Carrot", "Turnip", "Onion", "Barley", "Flax", "Magecap", "JotunPuffs", "Fiddleheadfern", "SmokePuff", "Vineberry" };
    public static readonly IReadOnlyList<string> GrowUpAnimals = new[] { "Boar", "Wolf", "Lox", "Chicken", "Asksvin" };
    public static readonly IReadOnlyList<string> TamingAnimals = new[] { "Boar", "Wolf", "Lox", "Hen", "Asksvin" };
    public static readonly IReadOnlyList<string> BreedingAnimals = new[] { "Boar", "Wolf", "Lox", "Chicken", "Asksvin" };
    public static readonly IReadOnlyList<string> Biomes =
        new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
    public static readonly IReadOnlyList<string> WishboneTargets = new[] { "Dungeons", "Vegvisirs", "Altars", "Ore" };
    // The ids are the ones the game knows each mod by.
    public static readonly IReadOnlyList<string> StepAsideIds = new[] { "craft_chests", "portals", "stacks", "weight", "stamina", "building", "combat", "production", "day", "skill_loss", "pickup", "terrain", "terrain_area", "suite", "epic_loot", "zen_map" };
    // The name in brackets is the id, because those are the words a person puts in the box and they are not
    // readable on their own, so the list has to show how each one is written.
    public static readonly IReadOnlyDictionary<string, string> StepAsideLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["craft_chests"] = "Crafting from chests (craft_chests)", ["portals"] = "Ore through portals (portals)", ["stacks"] = "Bigger stacks (stacks)",
        ["weight"] = "Item and carry weight (weight)", ["stamina"] = "Stamina and run speed (stamina)", ["building"] = "Free building, stability, range (building)",
        ["combat"] = "Enemy health and damage (combat)", ["production"] = "Smelting speed and fire fuel (production)", ["day"] = "Day length (day)",
        ["skill_loss"] = "Skill loss on death (skill_loss)", ["pickup"] = "Auto pickup range (pickup)", ["terrain"] = "Hoe radius (terrain)",
        ["terrain_area"] = "Digging in lines and squares (terrain_area)", ["suite"] = "Broad tweak suites like Valheim Plus (suite)", ["epic_loot"] = "Loot rarity and enchanting (epic_loot)",
        ["zen_map"] = "Carried map and map at the table (zen_map)"
    };
    public static readonly IReadOnlyList<string> StationKinds =
        new[] { "smelter", "kiln", "blastfurnace", "spinningwheel", "windmill", "eitrrefinery", "fires", "cookingstation", "fermenter" };
    // The name in brackets is the id, the same as StepAsideLabels, and the fermenter is matched by its
    // instance rather than a crafting station, so no game prefab appears in this list.
    public static readonly IReadOnlyDictionary<string, string> StationLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["smelter"] = "Smelter (smelter)", ["kiln"] = "Charcoal kiln (kiln)", ["blastfurnace"] = "Blast furnace (blastfurnace)",
        ["spinningwheel"] = "Spinning wheel (spinningwheel)", ["windmill"] = "Windmill (windmill)", ["eitrrefinery"] = "Eitr refinery (eitrrefinery)",
        ["fires"] = "Fires, torches and sconces (fires)", ["cookingstation"] = "Cooking stations and ovens (cookingstation)",
        ["fermenter"] = "Fermenter (fermenter)"
    };
    // The prefabs a Gatherer may carry instead of the real game targets, matched as shown:
    // a star lets one entry cover a whole family, so Raw* covers RawMeat, RawBone, RawNeck
    // and RawFishGolden. Empty after the server read is the same as nothing ignored.
    public static readonly IReadOnlyList<string> GathererItems =
        new[] { "Wood", "Stone", "Resin", "Feathers", "LeatherScraps", "DeerHide", "RawMeat", "Raw*", "*Seeds", "Mushroom", "Raspberry", "Blueberries", "Thistle", "Dandelion", "Flint", "Coins" };

    public static readonly IReadOnlyList<SettingPicker> All = new[]
    {
        new SettingPicker("5 - Production", "Crop grow times", PickerKind.NameMultipliers, Crops, TimesHint, TimesEmpty),
        new SettingPicker("5 - Production", "Bush regrow times", PickerKind.NameMultipliers, Bushes, TimesHint, TimesEmpty),
        new SettingPicker("6 - World", "Animal grow up times", PickerKind.NameMultipliers, GrowUpAnimals, TimesHint, TimesEmpty),
        new SettingPicker("6 - World", "Taming times", PickerKind.NameMultipliers, TamingAnimals, TimesHint, TimesEmpty),
        new SettingPicker("6 - World", "Breeding times", PickerKind.NameMultipliers, BreedingAnimals, TimesHint, TimesEmpty),
        new SettingPicker("5 - Production", "Extra crop biomes", PickerKind.MultiSelect, Biomes, "Tick where crops can grow on top of their own biome.", "None (the game's own rules)"),
        new SettingPicker("6 - World", "Wishbone finds", PickerKind.MultiSelect, WishboneTargets, "Tick what else players may point their Wishbone at. Altars are the boss altars.", "None (the game's own Wishbone)"),
        new SettingPicker("0 - Features", "Never step aside for", PickerKind.MultiSelect, StepAsideIds, "Ticked ones keep running even when another mod does the same thing.", "None, step aside for all", StepAsideLabels),
        new SettingPicker("8 - Containers", "Stations that use chests", PickerKind.MultiSelect, StationKinds, "Tick the stations that take from chests nearby.", "None ticked, so every station", StationLabels),
        new SettingPicker("7 - Companions", "Gatherer ignore list", PickerKind.NameList, GathererItems, "Pick a name or type one. A star matches part of a name, like Raw*.", "Nothing ignored, it grabs everything it can carry."),
        new SettingPicker("1 - Quality of Life", "Radial menu extras", PickerKind.RadialButtons, Array.Empty<string>(), "Buttons show on the MidgardPlus radial page in this order. Key presses that key for you, like F8 or F7 + LeftShift. Method runs another mod's static method, like Namespace.Class.Method. Toggle switches an on or off setting, and Step changes a number setting by an amount, like 5 or -5. Icon is an item name, like Hammer, and can stay empty.", "No extra buttons yet. Add one to put any mod's key or method on the radial menu."),
    };

    // Known lists used when the running config hasn't been read yet.
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> FallbackChoices =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Companion gear"] = new[] { "Auto", "Default", "Starter", "Flint", "Bronze", "Iron", "Silver", "BlackMetal" },
        };

    // Hints shown while a pick-from-a-list setting has nothing chosen.
    public static readonly IReadOnlyDictionary<string, string> TextHints =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Server tab
            ["Radial menu extras"] = "Empty: no extra buttons. Like Map = key: P; Zoom = key: F7 + LeftShift",
            ["Radial menu allowed methods"] = "Empty: players call no methods here. Like MyMod.Actions.OpenMap, MyMod.Tools.*",
            ["Radial menu allowed settings"] = "Empty: only admins change server settings. Like 6 - World/Mistlands mist, Show grow timers",
            ["Custom key actions"] = "Empty: no keys. Like F7 + LeftControl = toggle: 1 - Quality of Life/Show grow timers",
            ["Obliterator passive items"] = "Empty: nothing turns into a passive. Like BeltStrength, Wishbone, Demister, CryptKey",

            // Almanac
            ["Server list name"] = "Empty: uses the server's own name",
            ["Server list address"] = "Empty: works it out. Or host:port",
            ["Server list description"] = "Empty: no line under the name",
            ["Discord webhook URL"] = "Empty: no Discord. Paste a webhook link",
            ["Discord server name"] = "Empty: uses the server's name",

            // Multiplayer
            ["Admin panel Steam IDs"] = "Empty: the game's own admins decide",
            ["Admin panel remote mods"] = "Empty: only MidgardPlus can be changed remotely",

            // Appearance tab
            ["Holster offset one-handed"] = HolsterHint,
            ["Holster offset two-handed"] = HolsterHint,
            ["Holster offset bow"] = HolsterHint,
            ["Holster offset shield"] = HolsterHint,
            ["Holster offset tool"] = HolsterHint,
            ["Holster offset atgeir"] = HolsterHint,
        };

    public static readonly IReadOnlyDictionary<string, string> ContainerGameSizes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Wood chest size"] = "5x2",
            ["Personal chest size"] = "3x2",
            ["Reinforced chest size"] = "6x4",
            ["Black metal chest size"] = "8x4",
            ["Barrel size"] = "6x2",
            ["Cart size"] = "6x3",
            ["Karve size"] = "2x2",
            ["Longship size"] = "6x3",
            ["Drakkar size"] = "8x4",
        };

    public const int MaxContainerColumns = 8;
    public const int MaxContainerRows = 20;
    public const string DefaultTextHint = "Empty. Type here to set it";

    // Common container sizes offered as suggestions, but any size up to
    // MaxContainerColumns x MaxContainerRows can be typed in instead.
    private static readonly string[] ContainerPresetSizes =
        { "2x3", "3x3", "4x2", "4x3", "4x4", "5x3", "5x4", "6x3", "6x4", "6x5", "8x4", "8x5", "8x6", "8x8", "8x10", "8x15", "8x20" };

    /// <summary>
    /// Commas, semicolons and line breaks all separate entries, so lists typed in any of these
    /// forms read the same.
    /// </summary>
    private static readonly char[] ItemSeparators = { ',', ';', '\n', '\r' };

    public static bool IsContainerSize(string key) => ContainerGameSizes.ContainsKey(key);

    public static string GameSizeLabel(string key)
        => ContainerGameSizes.TryGetValue(key, out var size) ? Lang.S("Game's size ({0})", size) : Lang.S("Game's size");

    public static bool TryParseSize(string? text, out int columns, out int rows)
    {
        columns = rows = 0;
        // Each side allows one to three digits, so int.TryParse cannot overflow here. The
        // separator may be x, X, × or *, with spaces around it.
        var match = Regex.Match((text ?? "").Trim(), @"^(\d{1,3})\s*[xX×*]\s*(\d{1,3})$");
        return match.Success
            && int.TryParse(match.Groups[1].Value, out columns) && int.TryParse(match.Groups[2].Value, out rows)
            && columns > 0 && rows > 0;
    }

    // Suggestions are sizes at least as wide and as tall as the game's own size, so a bigger setting
    // can never be beaten into a container smaller than the original.
    public static List<string> ContainerPresets(string key)
    {
        // An unknown key, or a game size that does not parse, gives no suggestions.
        if (!ContainerGameSizes.TryGetValue(key, out var game) || !TryParseSize(game, out var gameColumns, out var gameRows))
            return new List<string>();
        // For the Drakkar (8x4) this leaves 8x5, 8x6, 8x8, 8x10, 8x15 and 8x20. The game's own
        // size is left out because the first choice already stands for it.
        return ContainerPresetSizes
            .Where(s => TryParseSize(s, out var c, out var r) && c >= gameColumns && r >= gameRows && !string.Equals(s, game, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The game's size label always comes first, so picking the first choice stores empty.
    /// </summary>
    public static List<string> ContainerChoices(string key) => new List<string> { GameSizeLabel(key) }.Concat(ContainerPresets(key)).ToList();

    public static string ContainerShown(string key, string? value) => string.IsNullOrWhiteSpace(value) ? GameSizeLabel(key) : value!;

    // Empty and the game's size label both mean "let the game decide".
    public static bool TryReadContainerSize(string key, string? text, out string value)
    {
        value = "";
        var clean = (text ?? "").Trim();
        // The sized label, the plain English label and the translated plain label are all
        // accepted. A pick from the list in either language stores empty.
        if (clean.Length == 0 || string.Equals(clean, GameSizeLabel(key), StringComparison.OrdinalIgnoreCase) || string.Equals(clean, "Game's size", StringComparison.OrdinalIgnoreCase) || string.Equals(clean, Lang.S("Game's size"), StringComparison.OrdinalIgnoreCase))
            return true;
        // The stored form is normalised, so " 06 X 4 " and "6×4" both become "6x4". Sizes over the
        // limits are refused rather than clamped.
        if (!TryParseSize(clean, out var columns, out var rows) || columns > MaxContainerColumns || rows > MaxContainerRows) return false;
        value = $"{columns}x{rows}";
        return true;
    }

    /// <summary>
    /// The hint text itself is passed through Lang.S, so every TextHints value also serves as a
    /// translation key.
    /// </summary>
    public static string TextHintFor(string key) => Lang.S(TextHints.TryGetValue(key, out var hint) ? hint : DefaultTextHint);

    // Carrot=0.5, Beech=0.8. Entries that cannot be read keep their text so they are not lost,
    // and a later entry for the same name replaces an earlier one.
    public static List<MultiplierItem> ParseMultipliers(string? raw)
    {
        var items = new List<MultiplierItem>();
        foreach (var chunk in (raw ?? "").Split(ItemSeparators))
        {
            var text = chunk.Trim();
            if (text.Length == 0) continue;
            // Whichever of '=' or ':' comes first splits name from value. A separator at position
            // 0 leaves no name.
            int split = text.IndexOfAny(new[] { '=', ':' });
            var name = split > 0 ? text.Substring(0, split).Trim() : "";
            double value = 0;
            bool okay = split > 0
                && Squash(name).Length > 0
                && double.TryParse(text.Substring(split + 1).Trim().TrimEnd('x', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value);
            if (!okay)
            {
                items.Add(new MultiplierItem { Raw = text });
                continue;
            }
            var key = Squash(name);
            // Only entries already read as valid are replaced, and the new one goes to the end, so
            // "Carrot=0.5, Beech=1, carrot=2" ends as Beech=1, carrot=2. Unreadable entries are
            // never removed as duplicates.
            items.RemoveAll(x => x.Valid && Squash(x.Name) == key);
            items.Add(new MultiplierItem { Name = name, Value = value, Raw = text });
        }
        return items;
    }

    /// <summary>
    /// Rounds to three places with '.' as the decimal point, so 0.12345 is written as 0.123 and 1.0
    /// as 1.
    /// </summary>
    public static string FormatMultiplier(double value) => Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);

    // A typed value like 1.25 or 1.25x, limited to the shared limits.
    // Returns false on nonsense so the old amount can stay in the box.
    public static bool TryReadMultiplier(string? text, out double value)
    {
        // The out value must be set even on failure. Callers keep their own old amount when this
        // returns false.
        value = 1;
        if (!double.TryParse((text ?? "").Trim().TrimEnd('x', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw)
            || double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0) return false;
        // 0 becomes 0.01 and 250 becomes 100. Negative input is refused, not clamped.
        value = Math.Clamp(raw, MinMultiplier, MaxMultiplier);
        return true;
    }

    public static string SerializeMultipliers(IEnumerable<MultiplierItem> items)
    {
        var valid = new List<MultiplierItem>();
        var junk = new List<string>();
        foreach (var item in items)
        {
            if (!item.Valid)
            {
                if (item.Raw.Trim().Length > 0) junk.Add(item.Raw.Trim());
                continue;
            }
            var name = item.Name.Trim();
            var key = Squash(name);
            if (key.Length == 0) continue;
            // Same rule as parsing: a later item with the same squashed name wins and takes the
            // later position. Unreadable text is added after all the good pairs, so it moves to
            // the end on every save.
            valid.RemoveAll(x => Squash(x.Name) == key);
            valid.Add(new MultiplierItem { Name = name, Value = item.Value });
        }
        return string.Join(", ", valid.Select(x => x.Name + "=" + FormatMultiplier(x.Value)).Concat(junk));
    }

    // First possible value no other slot already uses, so a new slot never doubles up.
    public static string FirstUnused(IReadOnlyList<string> options, IEnumerable<string> used)
    {
        var taken = new HashSet<string>(used.Select(Squash), StringComparer.Ordinal);
        // When every option is already taken, this returns the first option. An empty list gives
        // "".
        return options.FirstOrDefault(o => !taken.Contains(Squash(o))) ?? (options.Count > 0 ? options[0] : "");
    }

    // Letters and digits only, so Raspberry, Raspberry (Clone) and raspberry all match.
    public static string Squash(string? text) => new string((text ?? "").Replace("(Clone)", "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Unlike Squash this keeps punctuation, so "Raw*" and "Raw" stay different and "skill_loss"
    /// keeps its underscore. Only spaces, outer quotes and case are ignored.
    /// </summary>
    private static string TokenKey(string token) => token.Replace(" ", "").Trim('"').ToLowerInvariant();

    // Words or numbers separated by commas: Carrot, Beech, Raspberry.
    public static List<string> ParseTokens(string? raw)
    {
        var tokens = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chunk in (raw ?? "").Split(ItemSeparators))
        {
            var text = chunk.Trim();
            if (text.Length == 0) continue;
            // The first spelling of a duplicate is kept, in its first position.
            if (seen.Add(TokenKey(text))) tokens.Add(text);
        }
        return tokens;
    }

    /// <summary>
    /// Commas and semicolons inside a token are removed because they would split it when read
    /// again. Parsing again drops empty tokens and duplicates.
    /// </summary>
    public static string SerializeTokens(IEnumerable<string> tokens)
        => string.Join(", ", ParseTokens(string.Join(",", tokens.Select(t => (t ?? "").Replace(",", "").Replace(";", "")))));

    // The options that appear in the text, in their own order with any spelling kept.
    public static List<string> SelectedOptions(string? raw, IReadOnlyList<string> options)
    {
        var have = new HashSet<string>(ParseTokens(raw).Select(TokenKey), StringComparer.Ordinal);
        return options.Where(o => have.Contains(TokenKey(o))).ToList();
    }

    // Everything in the text that is not one of the options, so hand-typed
    // lists survive in order and can be removed like any other entry.
    public static List<string> UnknownTokens(string? raw, IReadOnlyList<string> options)
    {
        var known = new HashSet<string>(options.Select(TokenKey), StringComparer.Ordinal);
        return ParseTokens(raw).Where(t => !known.Contains(TokenKey(t))).ToList();
    }

    public static string SetToken(string? raw, string token, bool on, IReadOnlyList<string> options)
    {
        var key = TokenKey(token);
        var selected = new HashSet<string>(SelectedOptions(raw, options).Select(TokenKey), StringComparer.Ordinal);
        var unknown = UnknownTokens(raw, options);
        if (options.Any(o => TokenKey(o) == key))
        {
            if (on) selected.Add(key); else selected.Remove(key);
        }
        else if (on)
        {
            if (!unknown.Any(u => TokenKey(u) == key)) unknown.Add(token.Trim());
        }
        else
        {
            unknown.RemoveAll(u => TokenKey(u) == key);
        }
        // Ticked options are written first in the options' own order and spelling, then unknown
        // tokens in typed order. With raw "stacks, MyThing", turning on portals gives "portals,
        // stacks, MyThing".
        return SerializeTokens(options.Where(o => selected.Contains(TokenKey(o))).Concat(unknown));
    }

    public static string Summary(string? raw, SettingPicker picker)
    {
        var chosen = SelectedOptions(raw, picker.Options).Concat(UnknownTokens(raw, picker.Options)).ToList();
        return chosen.Count > 0 ? string.Join(", ", chosen) : Lang.S(picker.EmptyText);
    }

    public static SettingPicker? Find(string section, string key)
        => All.FirstOrDefault(p => string.Equals(p.Section, section, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    public static SettingPicker? Find(ConfigEntry e)
        => e.TypeName.Equals("String", StringComparison.OrdinalIgnoreCase) || e.TypeName.Length == 0 ? Find(e.Section, e.Key) : null;

    // Adds built-in choices to known lists when the running config doesn't
    // provide any. Returns how many entries were filled in.
    public static int FillKnownChoices(IEnumerable<ConfigEntry> entries)
    {
        int filled = 0;
        foreach (var e in entries)
        {
            // The match is by key alone, whatever the section. Settings that already have choices
            // are left as they are.
            if (e.Choices.Count == 0 && !e.TypeName.Equals("Boolean", StringComparison.OrdinalIgnoreCase) && !e.IsNumeric
                && FallbackChoices.TryGetValue(e.Key, out var fallback))
            {
                // This is a copy, so later edits to Choices leave the shared fallback array
                // unchanged.
                e.Choices = new List<string>(fallback);
                filled++;
            }
        }
        return filled;
    }
}

public enum PickerKind { NameMultipliers, MultiSelect, NameList, RadialButtons }
/// <summary>
/// ParseRadialButtons never produces Maintenance.
/// </summary>
public enum RadialAction { Method, Key, Maintenance, Toggle, Step }

// One Add button on the radial menu. Raw keeps a bad entry's text so it is not thrown away before the player fixes it.
public class RadialButton
{
    public string Name { get; set; } = "";
    public RadialAction Kind { get; set; } = RadialAction.Method;
    public string Target { get; set; } = "";
    public double Amount { get; set; } = 1.0;
    public string Icon { get; set; } = "";
    public string Raw { get; set; } = "";
    /// <summary>
    /// Only the parser marks entries invalid. A button built in code counts as valid unless set
    /// otherwise.
    /// </summary>
    public bool Valid { get; set; } = true;
}
