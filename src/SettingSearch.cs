namespace MidgardPlusLauncher.Core;

// Searching the full settings list by the words a player types. Ranking words against a few
// hundred settings, settings whose names do not contain the word you typed, settings that
// only share words with it, and words typed as other words, is kept out of the page.
// The search is over the whole list it is given, not only what the page has loaded.
//
// Pure and static: no window, so the sets and the ranking are tested like everything else.
public static class SettingSearch
{
    // A hit: the setting and how well it matched.
    public sealed record Hit(ConfigEntry Entry, int Score);

    // One hit per matching setting. Scored: a word in the key line outranks
    // one in the section, which outranks one in the description, group or choices; a word that
    // is a whole word of the key outranks one that is only inside it; and when the words
    // were typed back to back, the setting whose key reads them back to back outranks the ones
    // where they are merely present. What does not name every word is left out.
    public static List<Hit> Find(IEnumerable<ConfigEntry> entries, string query)
    {
        // A null query reads as no words, because Normal treats null as empty text.
        var words = Words(query);
        var hits = new List<Hit>();
        // An empty query or a null list yields an empty list, never null.
        if (words.Length == 0 || entries == null)
            return hits;
        // The phrase is stemmed the same way the key is, so "planting speed" becomes "plant speed"
        // and can equal a key line that stems the same.
        var phrase = string.Join(' ', words.Select(Stem));
        foreach (var entry in entries)
        {
            var score = Score(entry, words, phrase);
            if (score > 0) hits.Add(new Hit(entry, score));
        }
        // Equal scores fall back to the key, case-insensitively, so the same search always lists
        // the same order.
        return hits.OrderByDescending(h => h.Score).ThenBy(h => h.Entry.Key, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // The words a search reads, lower-cased and punctuation-free: "how do I make it easier to
    // find ore" loses its filler words, since a setting has no business containing the word
    // `how`. When stripping the filler leaves nothing, the words typed are searched as they are.
    public static string[] Words(string query)
    {
        var words = Normal(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "the settings" is all filler, so it is searched as the two words typed rather than as
        // nothing.
        var content = words.Where(w => !Filler.Contains(w)).ToArray();
        return content.Length == 0 ? words : content;
    }

    private static int Score(ConfigEntry entry, string[] words, string phrase)
    {
        // Only characters that are not letters or digits split words. "Carry_Weight" gives "carry"
        // and "weight", but "CarryWeight" gives one word, reached only by the inside-the-key rule
        // in Part.
        var key = Tokens(entry.Key);
        var section = Tokens(entry.Section);
        // The choices a setting offers count as its text too, alongside its description and group.
        var text = Tokens(entry.Description + " " + entry.Group + " " + string.Join(' ', entry.Choices));
        // The key's stems joined by single spaces, the same form as the phrase.
        var line = string.Join(' ', key);

        var total = 0;
        foreach (var word in words)
        {
            var stem = Stem(word);
            // Synonyms are one hop only: the neighbours of a neighbour are never followed. A word
            // that appears twice in the list simply loses to Math.Max.
            var best = Part(key, line, section, text, stem);
            // A setting can be about a subject without ever using the word: the words are
            // closed over by hand (see `Related`), and what a synonym is worth sits one below the
            // word's own weight, so the setting that actually contains the word ranks first.
            foreach (var other in RelatedTo(word, stem))
                best = Math.Max(best, Part(key, line, section, text, Stem(other)) - 1);
            // A synonym found only as a prefix of the text scores 2 - 1 = 1, which still counts as
            // found.
            if (best <= 0) return 0; // a setting that misses any one of the words found nothing
            total += best;
        }
        // And one whose key reads back the very words, order and all, is about what was asked.
        if (line == phrase) total += 50;
        else if (phrase.Contains(' ') && line.Contains(phrase)) total += 20;
        return total;
    }

    // How much one word is worth in one setting. The order is the whole of the ranking: naming
    // the setting is what a player is doing, so it outweighs everything else the setting could
    // be described as.
    private static int Part(string[] key, string line, string[] section, string[] text, string stem)
    {
        // This is a guard only, since Words drops empty entries.
        if (stem.Length == 0) return 0;
        if (key.Contains(stem)) return 10;
        // What is in the key but not as a whole word of it. Held below the whole-word match
        // above, but above a mention anywhere else.
        if (stem.Length >= 3 && line.Contains(stem)) return 7;
        if (section.Contains(stem)) return 5;
        if (text.Contains(stem)) return 3;
        // And lastly a word of the text that starts with the word typed. A word shorter than
        // three letters is left out of it: `do` would start far too many words.
        if (stem.Length >= 3 && text.Any(t => t.StartsWith(stem, StringComparison.Ordinal))) return 2;
        return 0;
    }

    // The neighbours of a word, looked up by the word as typed and by its stem, so the
    // synonyms below work from either form.
    internal static IEnumerable<string> RelatedTo(string word, string stem)
    {
        // Related ignores case, and the stem is looked up only when it differs from the word, so a
        // word that is its own stem is not read twice.
        if (Related.TryGetValue(word, out var near)) foreach (var n in near) yield return n;
        if (stem != word && Related.TryGetValue(stem, out near)) foreach (var n in near) yield return n;
    }

    // The words a setting is made of, by the same rules the words the player types are read by,
    // so what a word is worth never depends on whether it arrived as `portals` or `Portals`.
    internal static string[] Tokens(string text) => Normal(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(Stem).ToArray();

    private static string Normal(string text)
    {
        var sb = new System.Text.StringBuilder((text ?? "").Length);
        foreach (var c in (text ?? "").ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return sb.ToString();
    }

    // A word to its root in the forms settings are written in: `plant` and `planting` match
    // because both stem to `plant`. Deliberately not a full stemmer.
    internal static string Stem(string word)
    {
        // "planting" becomes "plant", while "ring" (four letters) is kept. "bodies" becomes
        // "body", "boxes" becomes "box", "portals" becomes "portal", and "boss" and "gas" are left
        // as they are.
        if (word.Length > 5 && word.EndsWith("ing", StringComparison.Ordinal)) return word[..^3];
        if (word.Length > 4 && word.EndsWith("ies", StringComparison.Ordinal)) return word[..^3] + "y";
        if (word.Length > 4 && word.EndsWith("es", StringComparison.Ordinal) && !word.EndsWith("ses", StringComparison.Ordinal) && word[^3] is 'x' or 'z' or 'h')
            return word[..^2];
        if (word.Length > 3 && word.EndsWith("s", StringComparison.Ordinal) && !word.EndsWith("ss", StringComparison.Ordinal))
            return word[..^1];
        return word;
    }

    // Searches offered to the player as examples.
    public static readonly string[] Suggestions =
        ["carry weight", "portals", "stamina", "planting", "companions", "day length", "stack size", "skills", "dual wield", "keys"];

    /// <summary>
    /// Words are already lower-cased by Normal, so ignoring case here is a second guard.
    /// </summary>
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
        { "a", "an", "the", "to", "of", "and", "or", "for", "in", "on", "my", "me", "i", "how",
          "do", "does", "can", "make", "change", "set", "setting", "settings", "want", "is", "it",
          "be", "with", "where", "what", "turn", "get" };

    // Closed by hand and kept small: the words a player types for a subject the settings
    // name differently.
    private static readonly Dictionary<string, string[]> Related = new(StringComparer.OrdinalIgnoreCase)
    {
        ["teleport"] = ["portal"], ["ore"] = ["portal", "mining", "pickaxe"], ["metal"] = ["portal", "smelter"],
        ["heavy"] = ["carry", "weight"], ["inventory"] = ["bag", "stack", "carry"], ["bag"] = ["inventory", "carry"],
        ["farm"] = ["plant", "crop", "grow"], ["crop"] = ["plant", "grow"], ["seed"] = ["plant"], ["berry"] = ["plant", "pick", "bush"],
        ["run"] = ["stamina", "speed"], ["sprint"] = ["run", "stamina"], ["fast"] = ["speed", "faster", "multiplier"], ["quick"] = ["speed", "faster"],
        ["build"] = ["building", "piece", "hammer"], ["hammer"] = ["building", "piece"], ["dig"] = ["terrain", "hoe"], ["flatten"] = ["terrain", "level", "hoe"],
        ["xp"] = ["skill"], ["exp"] = ["skill"], ["experience"] = ["skill"], ["die"] = ["death"], ["night"] = ["day"], ["time"] = ["day"],
        ["pet"] = ["companion", "tame"], ["follower"] = ["companion"], ["npc"] = ["companion"], ["helper"] = ["companion", "gatherer", "builder"], ["tame"] = ["taming", "companion"],
        ["loot"] = ["drop", "yield"], ["drop"] = ["loot", "yield"], ["resource"] = ["yield", "gather"], ["wood"] = ["yield", "chop"],
        ["chest"] = ["container"], ["storage"] = ["chest", "container"], ["craft"] = ["crafting", "recipe"], ["smelt"] = ["smelter"], ["furnace"] = ["smelter"],
        ["keybind"] = ["key"], ["hotkey"] = ["key"], ["bind"] = ["key"],
        ["hp"] = ["health"], ["regeneration"] = ["regen"], ["rest"] = ["rested", "comfort"],
        ["monster"] = ["creature", "enemy"], ["mob"] = ["creature", "enemy"], ["difficulty"] = ["enemy", "damage", "health"],
        ["minimap"] = ["map", "pin"], ["weapon"] = ["dual", "wield", "durability"], ["dual"] = ["wield"], ["wield"] = ["dual"],
        ["pickup"] = ["pick"], ["wear"] = ["durability"], ["repair"] = ["durability"],
        ["cart"] = ["hitch"], ["boat"] = ["ship", "sail"], ["sailing"] = ["sail"], ["wind"] = ["sail"],
        // `stat` is not a word the settings use, so asking for one is asking for the stats
        // themselves.
        ["stat"] = ["health", "stamina", "eitr", "carry", "weight", "comfort", "bonus"],
        ["attribute"] = ["health", "stamina", "eitr", "carry", "weight", "comfort", "bonus"],
        ["bonus"] = ["extra", "multiplier"], ["extra"] = ["bonus"],
        // `Mult` is written abbreviated inside setting keys, which a whole-word match never reaches.
        ["mult"] = ["multiplier"],
    };
}
