/*
 * Turns a player's answers to a short setup quiz into new values for named config fields. All
 * builds the question list. Decide finds the chosen answer for each question and merges that
 * answer's field changes into one case-insensitive map. ApplyTo writes that map onto matching
 * config entries and returns how many entries it assigned. Callers pass picks as question key to
 * answer key. Only fields named by chosen answers are touched, so an answer with no changes leaves
 * the existing config as it is rather than resetting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidgardPlusLauncher.Core
{
    /// <summary>
    /// One selectable reply. Key is what a caller sends back in its picks, Label is the text to
    /// show, and Values lists the config fields to set when this reply is chosen.
    /// </summary>
    public sealed class QuizAnswer
    {
        /// <summary>
        /// Decide matches this key against the caller's pick with ordinal case-insensitive
        /// comparison, so "Hard" and "hard" select the same answer. Keep keys distinct within one
        /// question, because Decide takes the first match.
        /// </summary>
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// Maps field name to its new value as text. An answer left with this empty default adds
        /// nothing in Decide; that is how neutral replies such as "Just me" or "Plain is fine"
        /// work.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One quiz step. Its Key is the name callers use in the picks dictionary to say which answer
    /// they chose.
    /// </summary>
    public sealed class QuizQuestion
    {
        /// <summary>
        /// Looked up in the caller's picks dictionary, so whether case matters here depends on that
        /// dictionary's own comparer, not on this class.
        /// </summary>
        public string Key { get; set; } = "";
        public string Ask { get; set; } = "";
        /// <summary>
        /// The order in which answers are offered. Because answer keys are distinct within every
        /// question here, Decide finds the same answer whatever the order.
        /// </summary>
        public List<QuizAnswer> Answers { get; set; } = new();
    }

    // Thirteen short questions, each answer carrying the field-by-field
    // changes it asks for.
    public static class SetupQuiz
    {
        /// <summary>
        /// Builds a new list, with new answer dictionaries, on every call, so a caller can edit the
        /// result without changing what later calls or Decide see. Decide applies questions top to
        /// bottom, and a later question overwrites a field an earlier one set. In this list, each
        /// field that more than one question sets ("Show grow timers", "Show breeding status",
        /// "Sailing skill", "Farming skill bonuses") is always "true", so question order does not
        /// change the outcome.
        /// </summary>
        public static List<QuizQuestion> All() => new()
        {
            new QuizQuestion
            {
                // Both group answers set the same six sharing fields. "server" also adds guild
                // friendly-fire protection, a 2400-second day and a leaderboard. "alone" sets
                // nothing, so it does not switch those sharing fields off if an earlier apply
                // turned them on.
                Key = "who",
                Ask = "Who is playing?",
                Answers = new List<QuizAnswer>
                {
                    new() { Key = "alone", Label = "Just me" },
                    new() {
                        Key = "friends", Label = "A few friends",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Companions per player"] = "2",
                            ["Shared chests"] = "true",
                            ["Guilds"] = "true",
                            ["Parties"] = "true",
                            ["No friendly fire in parties"] = "true",
                            ["Loot chests per player"] = "true",
                        }},
                    new() {
                        Key = "server", Label = "A server other people join",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Companions per player"] = "2",
                            ["Shared chests"] = "true",
                            ["Guilds"] = "true",
                            ["Parties"] = "true",
                            ["No friendly fire in parties"] = "true",
                            ["No friendly fire in guilds"] = "true",
                            ["Loot chests per player"] = "true",
                            ["Day length in seconds"] = "2400",
                            ["Server leaderboard"] = "true",
                        }},
                },
            },
            new QuizQuestion
            {
                Key = "fights",
                Ask = "How hard should the fighting be?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // The answers touch different fields. "kind" and "same" both set the
                        // skill-loss multiplier (0 and 1), but only "kind" and "hard" set the
                        // damage multipliers. So choosing "same" after an earlier "hard" was
                        // applied leaves enemy damage at 1.5, because ApplyTo writes only the
                        // fields named in the decision.
                        Key = "kind", Label = "Kinder than the game",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Enemy damage multiplier"] = "0.75",
                            ["Player damage multiplier"] = "1.25",
                            ["Skill loss on death multiplier"] = "0",
                            ["Wake up fully restored"] = "true",
                            ["Smooth health regen"] = "true",
                        }},
                    new() {
                        Key = "same", Label = "Leave it as Iron Gate made it",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Skill loss on death multiplier"] = "1",
                        }},
                    new() {
                        Key = "hard", Label = "Harder than the game",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Enemy health multiplier"] = "1.5",
                            ["Enemy damage multiplier"] = "1.5",
                            ["Player damage multiplier"] = "0.85",
                            ["Creature star chance multiplier"] = "1.5",
                            ["Sieges grow with your world"] = "true",
                        }},
                },
            },
            new QuizQuestion
            {
                Key = "chores",
                Ask = "How much hauling and sorting do you want to do?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // The heaviest answer, setting fourteen fields. "some" shares five of them
                        // at lower values: a stack multiplier of 2 instead of 4, and one extra
                        // inventory row instead of three. "all" sets nothing.
                        Key = "none", Label = "As little as possible",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Stack size multiplier"] = "4",
                            ["Item weight multiplier"] = "0.5",
                            ["Carry weight bonus"] = "150",
                            ["Craft from nearby chests"] = "true",
                            ["Chest search range"] = "30",
                            ["Portals carry everything"] = "true",
                            ["Repair everything at once"] = "true",
                            ["Auto pickup range multiplier"] = "2",
                            ["Stations use nearby chests"] = "true",
                            ["Quick fill stations"] = "true",
                            ["Chests collect items on the ground"] = "true",
                            ["Trash items"] = "true",
                            ["Recycling"] = "true",
                            ["Extra inventory rows"] = "3",
                        }},
                    new() {
                        Key = "some", Label = "Take the worst of it away",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Stack size multiplier"] = "2",
                            ["Craft from nearby chests"] = "true",
                            ["Repair everything at once"] = "true",
                            ["Quick fill stations"] = "true",
                            ["Extra inventory rows"] = "1",
                        }},
                    new() {
                        Key = "all", Label = "All of it, that is the game",
                    },
                },
            },
            new QuizQuestion
            {
                Key = "build",
                Ask = "Are you here to build?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Fourteen building fields. The middle answer keeps five of them and
                        // lowers the build range multiplier from 3 to 1.5. "no" sets nothing.
                        Key = "lots", Label = "Building is the point",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Free building"] = "true",
                            ["Ignore structural stability"] = "true",
                            ["Build range multiplier"] = "3",
                            ["Extra snap points"] = "true",
                            ["Builder plans"] = "true",
                            ["Blueprints"] = "true",
                            ["Build camera"] = "true",
                            ["Copy piece with the hammer"] = "true",
                            ["Free rotation"] = "true",
                            ["World grid"] = "true",
                            ["Glass and round pieces"] = "true",
                            ["Dvergr and marble pieces"] = "true",
                            ["Stations without roof or fire"] = "true",
                            ["Remove pieces without their station"] = "true",
                        }},
                    new() {
                        Key = "some", Label = "A good hall, nothing mad",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Extra snap points"] = "true",
                            ["Build range multiplier"] = "1.5",
                            ["Copy piece with the hammer"] = "true",
                            ["Free rotation"] = "true",
                            ["Glass and round pieces"] = "true",
                        }},
                    new() { Key = "no", Label = "Not really" },
                },
            },
            new QuizQuestion
            {
                Key = "help",
                Ask = "Do you want companions working for you?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Ten companion fields. "one" keeps three of them: "Companions",
                        // "Companion gear" and "Companions get unstuck". "none" sets nothing, so
                        // it does not turn companions off.
                        Key = "crew", Label = "Yes, a whole crew",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Companions"] = "true",
                            ["Companion gear"] = "true",
                            ["Companion levels"] = "true",
                            ["Companions keep their levels"] = "true",
                            ["Companions keep their gear"] = "true",
                            ["Companions fight smarter"] = "true",
                            ["Companions get unstuck"] = "true",
                            ["Builders load wood into kilns"] = "true",
                            ["Gatherers stack onto matching chests"] = "true",
                            ["Companion map icons"] = "true",
                        }},
                    new() {
                        Key = "one", Label = "One good one",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Companions"] = "true",
                            ["Companion gear"] = "true",
                            ["Companions get unstuck"] = "true",
                        }},
                    new() { Key = "none", Label = "No, I will do my own work" },
                },
            },
            new QuizQuestion
            {
                Key = "world",
                Ask = "Should the world itself be busier?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Twelve world fields. "some" keeps four of them (finds, saga stones,
                        // tiered portals and new places in an old world) and leaves out villages,
                        // factions, seasons, bosses and sieges.
                        Key = "lots", Label = "Villages, factions, seasons, the lot",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Village"] = "true",
                            ["NPC factions"] = "true",
                            ["Faction fame"] = "true",
                            ["Seasons"] = "true",
                            ["Seasons tint the grass"] = "true",
                            ["Seasons turn the trees"] = "true",
                            ["World finds"] = "true",
                            ["Saga stones"] = "true",
                            ["Tiered portals"] = "true",
                            ["Extra bosses"] = "true",
                            ["Upgraded sieges"] = "true",
                            ["Bring new places to an old world"] = "true",
                        }},
                    new() {
                        Key = "some", Label = "A little more to find",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["World finds"] = "true",
                            ["Saga stones"] = "true",
                            ["Tiered portals"] = "true",
                            ["Bring new places to an old world"] = "true",
                        }},
                    new() { Key = "no", Label = "Leave the world alone" },
                },
            },
            new QuizQuestion
            {
                Key = "hud",
                Ask = "How much should the screen tell you?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Fourteen display fields; the middle answer keeps four. "Show grow
                        // timers" and "Show breeding status" are also set to the same value by the
                        // farming question, so answering "little" here does not hide them if the
                        // farming answer asks for them.
                        Key = "lots", Label = "Everything, I like knowing",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Compass"] = "true",
                            ["Compass markers"] = "true",
                            ["Clock"] = "true",
                            ["Death counter"] = "true",
                            ["Hover stats"] = "true",
                            ["Hover stats items"] = "true",
                            ["Hover stats creatures"] = "true",
                            ["Hover stats stations"] = "true",
                            ["Show grow timers"] = "true",
                            ["Fermenter timer"] = "true",
                            ["Show taming progress"] = "true",
                            ["Show breeding status"] = "true",
                            ["Weapon readout"] = "true",
                            ["Show season on the HUD"] = "true",
                        }},
                    new() {
                        Key = "some", Label = "The useful bits",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Compass"] = "true",
                            ["Clock"] = "true",
                            ["Hover stats"] = "true",
                            ["Show grow timers"] = "true",
                        }},
                    new() { Key = "little", Label = "Keep it clean" },
                },
            },
            new QuizQuestion
            {
                Key = "farm",
                Ask = "Do you farm and keep animals?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Eight farming fields. Two are shared with the display question, and
                        // "Farming skill bonuses" is shared with the skills question. "some" keeps
                        // three.
                        Key = "lots", Label = "Fields and a full barn",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Plant anything"] = "true",
                            ["Crops grow in any biome"] = "true",
                            ["All tames can follow"] = "true",
                            ["Tames eat from nearby chests"] = "true",
                            ["Farming skill bonuses"] = "true",
                            ["Felled trees replant themselves"] = "true",
                            ["Show grow timers"] = "true",
                            ["Show breeding status"] = "true",
                        }},
                    new() {
                        Key = "some", Label = "A few carrots",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Plant anything"] = "true",
                            ["Show grow timers"] = "true",
                            ["Tames eat from nearby chests"] = "true",
                        }},
                    new() { Key = "no", Label = "I forage" },
                },
            },
            new QuizQuestion
            {
                Key = "sail",
                Ask = "How much time on the water?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Nine sailing fields, one of which ("Sailing skill") is also set by the
                        // skills question. The middle answer keeps three: floating items, the
                        // serpent alert and the map markers.
                        Key = "lots", Label = "I live on a ship",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Extra ships and carts"] = "true",
                            ["Build on ships"] = "true",
                            ["Sailing skill"] = "true",
                            ["Underwater diving"] = "true",
                            ["Everything floats"] = "true",
                            ["Sea serpent alert"] = "true",
                            ["Ships and portals on the map"] = "true",
                            ["Flowing water"] = "true",
                            ["Waterfalls"] = "true",
                        }},
                    new() {
                        Key = "some", Label = "I cross water when I must",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Everything floats"] = "true",
                            ["Sea serpent alert"] = "true",
                            ["Ships and portals on the map"] = "true",
                        }},
                    new() { Key = "no", Label = "I stay on land" },
                },
            },
            new QuizQuestion
            {
                Key = "make",
                Ask = "How fast should smelting and cooking be?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // "fast" sets smelter speed to 3, and smelter output and both yield
                        // multipliers to 2. "little" sets only speed to 1.5 plus chest filling,
                        // leaving output and yields untouched.
                        Key = "fast", Label = "I do not want to wait",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Smelter speed multiplier"] = "3",
                            ["Smelter output"] = "2",
                            ["Smelters fill nearby chests"] = "true",
                            ["Infinite fireplace fuel"] = "true",
                            ["Resource yield multiplier"] = "2",
                            ["Pickup yield multiplier"] = "2",
                        }},
                    new() {
                        Key = "little", Label = "A nudge",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Smelter speed multiplier"] = "1.5",
                            ["Smelters fill nearby chests"] = "true",
                        }},
                    new() { Key = "same", Label = "Leave it alone" },
                },
            },
            new QuizQuestion
            {
                Key = "skills",
                Ask = "Do you want new things to level up?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // The only answer here that changes anything. "no" sets nothing, so it
                        // does not remove skills that an earlier apply or another question turned
                        // on, such as "Sailing skill" from the sailing question.
                        Key = "yes", Label = "Yes, give me more skills",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["New skills"] = "true",
                            ["Looting skill"] = "true",
                            ["Hunting skill"] = "true",
                            ["Sailing skill"] = "true",
                            ["Farming skill bonuses"] = "true",
                            ["Show every skill from the start"] = "true",
                        }},
                    new() { Key = "no", Label = "The game has enough" },
                },
            },
            new QuizQuestion
            {
                Key = "loot",
                Ask = "Should gear have marks and enchanting?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Five loot and creature fields on "yes". "no" leaves them as they are.
                        Key = "yes", Label = "Yes, give loot some spice",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Loot rarity"] = "true",
                            ["Loot rarity glow"] = "true",
                            ["Enchanting"] = "true",
                            ["Creature traits"] = "true",
                            ["Creature traits pay better"] = "true",
                        }},
                    new() { Key = "no", Label = "Plain gear is fine" },
                },
            },
            new QuizQuestion
            {
                Key = "comfort",
                Ask = "Any comforts while you play?",
                Answers = new List<QuizAnswer>
                {
                    new() {
                        // Fourteen comfort fields; "some" keeps three of them.
                        Key = "yes", Label = "Yes, make it comfortable",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Equipment and quick slots"] = "true",
                            ["Favourite items"] = "true",
                            ["Transmog"] = "true",
                            ["Crafting search"] = "true",
                            ["Craft sort button"] = "true",
                            ["Doors open as you walk up"] = "true",
                            ["Doors close behind you"] = "true",
                            ["Item drawers"] = "true",
                            ["Reinforced chest"] = "true",
                            ["Chest snap points"] = "true",
                            ["Portal destination picker"] = "true",
                            ["Tames follow through portals"] = "true",
                            ["First person view"] = "true",
                            ["Say which mod added a thing"] = "true",
                        }},
                    new() {
                        Key = "some", Label = "A couple",
                        Values = new(StringComparer.OrdinalIgnoreCase) {
                            ["Favourite items"] = "true",
                            ["Crafting search"] = "true",
                            ["Portal destination picker"] = "true",
                        }},
                    new() { Key = "no", Label = "Plain is fine" },
                },
            },
        };

        // Field -> value for everything the picks ask for.
        public static Dictionary<string, string> Decide(IDictionary<string, string> picked)
        {
            // Case-insensitive, so a field named by two answers in different casing ends up as one
            // entry. It also lets ApplyTo match config keys regardless of case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Walks the quiz rather than the picks. Pick keys that name no question are therefore
            // ignored, and fields are merged in question order, with a later question's value
            // replacing an earlier one for the same field.
            foreach (var q in All())
            {
                // Unanswered questions add nothing. Whether a pick keyed "Fights" is found for
                // "fights" depends on the comparer of the dictionary the caller passed.
                if (!picked.TryGetValue(q.Key, out var chose)) continue;
                // Answer keys are compared ordinally, ignoring case, so "HARD" picks "hard". A
                // null pick matches nothing, because string.Equals with a null argument returns
                // false.
                var a = q.Answers.FirstOrDefault(x =>
                    x.Key.Equals(chose, StringComparison.OrdinalIgnoreCase));
                // An unknown answer key is skipped like an unanswered question, without error.
                if (a == null) continue;
                // Copies the answer's field changes, overwriting any same-named field from an
                // earlier question. Example: picks fights=hard and chores=some give ten fields.
                // Those are the five combat fields from "hard", plus a stack multiplier of 2,
                // crafting from nearby chests, repairing everything at once, quick fill and one
                // extra inventory row.
                foreach (var kv in a.Values) result[kv.Key] = kv.Value;
            }
            // Empty when nothing was picked or when every chosen answer has no changes.
            return result;
        }

        /// <summary>
        /// Writes the quiz decision onto config entries in one pass and returns how many entries
        /// were assigned. Entries whose key was not decided are left untouched. Decided fields with
        /// no matching entry are dropped, so the count can be lower than the number of decided
        /// fields.
        /// </summary>
        public static int ApplyTo(IEnumerable<ConfigEntry> entries,
            IDictionary<string, string> picked)
        {
            // Decided once, up front, so the quiz is built and merged a single time rather than
            // once per entry.
            var decided = Decide(picked);
            int applied = 0;
            foreach (var e in entries)
            {
                // Keys are trimmed before the lookup, so a config key with surrounding spaces
                // still matches. The lookup ignores case through the decision dictionary's
                // comparer. If several entries share a key, each one is assigned and counted.
                if (!decided.TryGetValue(e.Key.Trim(), out var value)) continue;
                // Assigns the answer's text value exactly as written in the quiz, for example
                // "0.75" or "true".
                e.Value = value;
                // Counts every assignment, including ones that leave the entry's value as it
                // already was.
                applied++;
            }
            // Zero when nothing was picked, when the chosen answers change nothing, or when no
            // entry key matches a decided field.
            return applied;
        }
    }
}
