namespace MidgardPlusLauncher.Core;

/// <summary>
/// A one-click set of values for the common player types. A preset is only a list of values
/// and a flag to include MidgardPlus's own defaults; it does nothing on its own. The view sets
/// values and then saves, which means every preset goes through the same backup and the same
/// validation as anything a player types.
///
/// These are suggestions, clearly labelled as such (SettingsViewModel.ApplyPreset confirms
/// before overwriting anything). None of them touch the companion roster, since forcing a
/// roster on someone is not a preset's business.
/// </summary>
public sealed class Preset
{
    public string Name = "";
    public string Blurb = "";
    public bool ResetsEverything;

    /// <summary>
    /// The bleed stop. Sets every MidgardPlus setting to the value its code carries when the
    /// setting does not exist yet, which is what a profile that was never written to amounts to,
    /// and what a true vanilla game does. It is done as a reset rather than a list of numbers so
    /// the values always match the running code instead of going stale when a default moves.
    ///
    /// It leaves the keys, the language, the Discord settings and Panel scale alone, because
    /// those are you rather than MidgardPlus. Whether a mod's own feature really is off after
    /// this depends on how that mod was written, which is its business.
    /// </summary>
    public bool ToVanilla;

    /// <summary>
    /// Turns every switch on, leaving numbers and sliders where they are. When OnlySection is
    /// set, only the switches in that section are turned on.
    /// </summary>
    public bool ToEverythingOn;

    /// <summary>The one section an everything-on preset is limited to, or empty for all of them.</summary>
    public string OnlySection = "";

    /// <summary>
    /// Keys ignore case. In the index initializers used by All(), a key given twice silently keeps
    /// the last value, and two keys that differ only in case are the same key.
    /// </summary>
    public Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The exact name of the stop preset, so the menu can recognise it where it sits in All().</summary>
    public const string EverythingOffName = "Everything off (vanilla)";

    /// <summary>Writes the preset into the entries, returning how many were changed.</summary>
    public int ApplyTo(IEnumerable<ConfigEntry> entries)
    {
        // ToVanilla is tested first, so it wins if both flags are set. In either mode Values is
        // ignored, and the null section means every section.
        if (ToVanilla) return SettingsCheck.ApplyEverythingOff(entries, null);
        // An empty OnlySection becomes null, which stands for all sections, the same way IsActive
        // maps it.
        if (ToEverythingOn) return SettingsCheck.ApplyEverythingOn(entries, OnlySection.Length > 0 ? OnlySection : null);

        // The count returned here is the number of entries written, zero when no key matches.
        int n = 0;
        foreach (var e in entries)
        {
            // The count includes entries set to the value they already held, so it counts entries
            // written, not values that differ. Preset keys with no matching entry are skipped
            // without notice.
            if (Values.TryGetValue(e.Key, out var v)) { e.Value = v; n++; }
        }
        return n;
    }

    /// <summary>True when every value the preset names is already what is in the entries. Used
    /// to mark the preset the player's file matches, which is also how we know to offer a reset
    /// instead of re-applying.</summary>
    public bool IsActive(IEnumerable<ConfigEntry> entries)
    {
        // Materialised once because the entries are read again for every named value below, and a
        // lazy sequence could otherwise be enumerated many times.
        var list = entries.ToList();
        // An empty list returns false even though it yields no changes; without the Count check an
        // empty or unread file would mark the stop preset as the active one.
        if (ToVanilla) return list.Count > 0 && SettingsCheck.EverythingOffChanges(list, null).Count == 0;
        if (ToEverythingOn)
            return list.Count > 0 && SettingsCheck.EverythingOnChanges(list, OnlySection.Length > 0 ? OnlySection : null).Count == 0;

        // A preset with no named values, such as Shipped defaults, is never active by this test;
        // IsResetActive is the check that can match it.
        if (Values.Count == 0) return false;
        bool found = false;
        foreach (var kv in Values)
        {
            // If two entries share a key, only the first is compared. This is a linear scan per
            // named value, so the cost is the named values times the entries.
            var entry = list.FirstOrDefault(e => string.Equals(e.Key, kv.Key, StringComparison.OrdinalIgnoreCase));
            // A key the preset names but the entries lack is skipped rather than counted as a
            // mismatch, so a preset still matches when some of its settings are absent from the
            // file.
            if (entry is null) continue;
            found = true;
            // Compare the loaded value to the preset exactly, after trimming the ends.
            if (!string.Equals(entry.Value.Trim(), kv.Value.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        }
        // False when none of the preset's keys exist in the entries, so a preset whose settings
        // are all missing is not marked as matching.
        return found;
    }

    /// <summary>True when every setting is back at the value this preset names for it, or at
    /// the entry's own default where the preset names none, which is what Reset defaults writes.</summary>
    public bool IsResetActive(IEnumerable<ConfigEntry> entries)
    {
        // An empty entry list passes this vacuously and returns true, unlike IsActive, which
        // returns false on an empty list.
        foreach (var e in entries)
        {
            // Where the preset names no value, the entry's own DefaultValue is expected, so for a
            // preset with no values this checks that everything is at its default.
            var expected = Values.TryGetValue(e.Key, out var v) ? v : e.DefaultValue;
            // Values are compared as trimmed text, ignoring case: " True" matches "true", but
            // "2.0" does not match "2", so a value that is equal as a number but written
            // differently reads as not reset.
            if (!string.Equals(e.Value.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Each call builds new Preset objects, so a caller that changes one does not affect later
    /// calls. The order here is the order the list is returned in.
    /// </summary>
    public static List<Preset> All() => new()
    {
        // The stop: your own keys, language and settings, and nothing of MidgardPlus's.
        new Preset
        {
            // Uses the constant rather than a literal, so the name the menu matches against cannot
            // drift from this preset's name.
            Name = EverythingOffName,
            Blurb = "The game as Iron Gate made it. Every MidgardPlus setting, the server's and your own, goes back to its vanilla value, so every feature is off. " +
                    "Key bindings, Panel scale, Radial menu extras, the language and the Discord settings stay as they are.",
            ToVanilla = true,
        },
        // Shipped defaults is everything back at MidgardPlus's own built-in values.
        new Preset
        {
            Name = "Shipped defaults",
            Blurb = "Every setting back to the default the installed MidgardPlus ships with. Most defaults are vanilla now, but a few of your own " +
                    "options, like hints and timers, start on. For a game with every feature off, pick Everything off (vanilla).",
            ResetsEverything = true,
        },
        new Preset
        {
            Name = "Relaxed",
            Blurb = "Less hauling and less punishment, same combat. The usual first change people make.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Stack size multiplier"] = "4", ["Item weight multiplier"] = "0.5",
                ["Auto pickup range multiplier"] = "2", ["Portals carry everything"] = "true",
                ["Skill loss on death multiplier"] = "0", ["Carry weight bonus"] = "150",
                ["Craft from nearby chests"] = "true",
            },
        },
        new Preset
        {
            Name = "Builder",
            Blurb = "For building rather than surviving. Combat and companions are left alone.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Free building"] = "true", ["Ignore structural stability"] = "true",
                ["Build range multiplier"] = "3", ["Stack size multiplier"] = "10",
                ["Item weight multiplier"] = "0.25", ["Carry weight bonus"] = "500",
                ["Craft from nearby chests"] = "true", ["Chest search range"] = "40",
            },
        },
        new Preset
        {
            Name = "Super easy",
            Blurb = "Everything turned up for a laid-back world: the main MidgardPlus features switched on, huge yields and loot, crops and tames in no time, smelters and kilns at full speed, no weight, no stamina cost, weaker enemies, free building and ore through every portal. Great for building, testing or just having fun.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                // The extras most people want switched on.
                ["Companions"] = "true", ["Reinforced chest"] = "true", ["Extra recipes"] = "true",
                ["Tiered portals"] = "true", ["Plant anything"] = "true", ["Shared chests"] = "true",
                ["World finds"] = "true",

                // Loot and XP, very generous.
                ["Resource yield multiplier"] = "10", ["Pickup yield multiplier"] = "10",
                ["Creature loot multiplier"] = "10", ["Skill XP multiplier"] = "10",
                ["Skill loss on death multiplier"] = "0",

                // Crops and taming, nearly instant.
                ["Plant grow time multiplier"] = "0.05", ["Taming time multiplier"] = "0.05",
                ["Breeding limit multiplier"] = "10",

                // Smelting, cooking and beekeeping at top speed.
                ["Smelter output"] = "5", ["Bronze per craft"] = "5", ["Smelter speed multiplier"] = "50",
                ["Fermenter speed multiplier"] = "50", ["Beehive speed multiplier"] = "50",
                ["Beehive honey multiplier"] = "10", ["Beehive capacity"] = "40",
                ["Infinite fireplace fuel"] = "true",

                ["Obliterator yield multiplier"] = "10", ["Recycle return"] = "1",

                // Hauling barely exists.
                ["Stack size multiplier"] = "100", ["Item weight multiplier"] = "0",
                ["Auto pickup range multiplier"] = "4", ["Carry weight bonus"] = "1000",
                ["Extra inventory rows"] = "4",

                // Gear and equipment never give out.
                ["Item durability loss multiplier"] = "0", ["Repair everything at once"] = "true",

                ["Portals carry everything"] = "true", ["Tames follow through portals"] = "true",

                // Body and food, plentiful.
                ["Health regen multiplier"] = "5", ["Stamina regen multiplier"] = "5",
                ["Eitr regen multiplier"] = "5", ["Stamina cost multiplier"] = "0",
                ["Base health bonus"] = "100", ["Base stamina bonus"] = "100", ["Base eitr bonus"] = "100",
                ["Run speed multiplier"] = "1.5", ["Fall damage multiplier"] = "0",
                ["Food duration multiplier"] = "5", ["Rested duration multiplier"] = "5",
                ["Comfort level bonus"] = "10", ["Wake up fully restored"] = "true",
                ["Diving breath seconds"] = "300",

                // The world is peaceful.
                ["Enemy health multiplier"] = "0.5", ["Enemy damage multiplier"] = "0.25",

                // Building without rules.
                ["Player damage multiplier"] = "3", ["Free building"] = "true",
                ["Ignore structural stability"] = "true", ["Build range multiplier"] = "3",
                ["Workbench range multiplier"] = "5", ["Stations without roof or fire"] = "true",

                // No rot.
                ["Buildings decay in the rain"] = "false",

                // Easier crafting and storage.
                ["Craft from nearby chests"] = "true", ["Chest search range"] = "50",
                ["Smelters fill nearby chests"] = "true", ["Crops grow in any biome"] = "true",
                ["Companion health multiplier"] = "5",
            },
        },
        new Preset
        {
            Name = "Everything on",
            Blurb = "Every switch MidgardPlus has, turned on at once, leaving numbers and sliders where they are. It is a lot of mod at the same time and it is meant for seeing what is in here rather than for a long game. " +
                    "Key bindings, Panel scale, the language and the Discord settings are left alone. Everything off (vanilla) puts it all back.",
            ToEverythingOn = true,
        },
        new Preset
        {
            Name = "All the quality of life",
            Blurb = "Every switch under Quality of Life, and nothing else. The compass, the clock, the hints, the inventory helps and the rest, with the world, combat and companions untouched.",
            ToEverythingOn = true,
            OnlySection = "Quality of Life",
        },
        new Preset
        {
            Name = "All the building",
            Blurb = "Every switch under Building, and nothing else. Snap points, ground tools, plans, free building and the rest, with nothing else in the game changed.",
            ToEverythingOn = true,
            OnlySection = "Building",
        },
        new Preset
        {
            Name = "All the companions",
            Blurb = "Every switch under Companions, and nothing else. The four kinds, their gear, their voices and the feeder, with the rest of the world left as it is.",
            ToEverythingOn = true,
            OnlySection = "Companions",
        },
        new Preset
        {
            Name = "Gentle",
            Blurb = "The first rung. Enemies hit a little softer, you carry more, you keep your skills when you die, and hauling is less of a chore. Nothing else about the world changes.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Enemy damage multiplier"] = "0.75", ["Player damage multiplier"] = "1.25",
                ["Skill loss on death multiplier"] = "0", ["Stack size multiplier"] = "2",
                ["Item weight multiplier"] = "0.75", ["Carry weight bonus"] = "100",
                ["Craft from nearby chests"] = "true", ["Portals carry everything"] = "true",
            },
        },
        new Preset
        {
            Name = "The middle road",
            Blurb = "The second rung, and the one most people want. The game as Iron Gate balanced it, with the chores taken out: crafting from chests, ore through portals, bigger stacks and no skill lost on death. Combat is untouched.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Enemy damage multiplier"] = "1", ["Player damage multiplier"] = "1",
                ["Enemy health multiplier"] = "1", ["Skill loss on death multiplier"] = "0",
                ["Stack size multiplier"] = "2", ["Carry weight bonus"] = "50",
                ["Craft from nearby chests"] = "true", ["Portals carry everything"] = "true",
                ["Repair everything at once"] = "true",
            },
        },
        new Preset
        {
            Name = "Unforgiving",
            Blurb = "The top rung, past Harder world. Enemies are far stronger, you hit softer, death takes real skill from you, and none of the chores are taken away. Do not pick this one to see what it is like.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Enemy health multiplier"] = "2", ["Enemy damage multiplier"] = "2",
                ["Player damage multiplier"] = "0.75", ["Skill loss on death multiplier"] = "2",
                ["Stamina cost multiplier"] = "1.5", ["Creature star chance multiplier"] = "2",
                ["Item weight multiplier"] = "1.25",
            },
        },
        new Preset
        {
            Name = "Harder world",
            Blurb = "Tougher enemies that hit back, and death costs you more. Nothing is made easier.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Enemy health multiplier"] = "1.5", ["Enemy damage multiplier"] = "1.5",
                ["Player damage multiplier"] = "0.85", ["Skill loss on death multiplier"] = "1.5",
                ["Stamina cost multiplier"] = "1.25",
            },
        },
        new Preset
        {
            Name = "Two of you",
            Blurb = "Tuned for a small group: a second companion each, sturdier, still scaled to your skill.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Companions per player"] = "2", ["Companion health multiplier"] = "1.5",
                ["Scale companion to player skill"] = "true", ["Companion minimum strength"] = "0.5",
                ["Companion recall distance"] = "60", ["Enemy health multiplier"] = "1.25",
            },
        },
        new Preset
        {
            Name = "Server host",
            Blurb = "For the machine that runs the world. Two companions each, crafting from chests, ore through portals, and the day a little longer for people who play in the evening. Export a server pack afterwards and share the link.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Companions per player"] = "2", ["Companion health multiplier"] = "1.5",
                ["Craft from nearby chests"] = "true", ["Chest search range"] = "30",
                ["Portals carry everything"] = "true", ["Tames follow through portals"] = "true",
                ["Day length in seconds"] = "2400", ["Repair everything at once"] = "true",
            },
        },
        new Preset
        {
            Name = "Long days",
            Blurb = "A slower day/night cycle and faster production, for people who play in short sessions.",
            Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Day length in seconds"] = "3600",
                ["Smelter speed multiplier"] = "2", ["Fermenter speed multiplier"] = "2",
                ["Fireplace fuel duration multiplier"] = "3",
            },
        },
    };
}
