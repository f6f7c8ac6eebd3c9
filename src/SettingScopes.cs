using System;
using System.Collections.Generic;
using System.Linq;

namespace MidgardPlusLauncher.Core;

public static class SettingScopes
{
    /// <summary>
    /// This order sets the order of the chips, and Counts builds one entry per filter from it.
    /// </summary>
    public static readonly ScopeFilter[] Filters = { ScopeFilter.All, ScopeFilter.Server,
                                                     ScopeFilter.Yours, ScopeFilter.FollowsServer,
                                                     ScopeFilter.Keys };

    public const string KeysGroup = "Keys";

    public static SettingScope ScopeOf(ConfigEntry e)
    {
        // Prefer the mod's own tag (CFG sections are Server / Follows the server /
        // Yours / Key); an untagged keyboard shortcut is a key.
        string tag = (e.Scope ?? "").Trim().ToLowerInvariant();
        // Trimmed and lowercased, so " Server " matches. Unknown or empty tags fall through to the
        // type check and then the catalog.
        switch (tag)
        {
            case "server":            return SettingScope.Server;
            case "yours":             return SettingScope.Yours;
            case "follows the server": return SettingScope.FollowsServer;
            case "key":               return SettingScope.Key;
        }
        // This comes after the tag, so an explicit tag still wins over the shortcut type.
        if (e.TypeName.Equals("KeyboardShortcut", StringComparison.OrdinalIgnoreCase))
            return SettingScope.Key;

        // Otherwise the catalog decides; anything that is neither server nor follows-the-server is treated as yours.
        return FeatureCatalog.ScopeOf(e) switch
        {
            FeatureScope.Server => SettingScope.Server,
            FeatureScope.FollowsServer => SettingScope.FollowsServer,
            _ => SettingScope.Yours,
        };
    }

    /// <summary>Whether a setting belongs under the chip.</summary>
    public static bool Matches(ConfigEntry e, ScopeFilter filter) => filter switch
    {
        ScopeFilter.Server => ScopeOf(e) == SettingScope.Server,
        ScopeFilter.Yours => ScopeOf(e) == SettingScope.Yours,
        ScopeFilter.FollowsServer => ScopeOf(e) == SettingScope.FollowsServer,
        ScopeFilter.Keys => ScopeOf(e) == SettingScope.Key,
        _ => true,
    };

    /// <summary>The settings to show: <paramref name="onlyChanged"/> keeps only what differs from vanilla (the
    /// blue dot), then the chip narrows by scope. The two compose the way the user expects — "changed" first,
    /// a place to look second.</summary>
    public static List<ConfigEntry> Filter(IEnumerable<ConfigEntry> entries,
                                           ScopeFilter filter,
                                           bool onlyChanged = false)
        => entries.Where(e => (!onlyChanged || FeatureCatalog.DiffersFromVanilla(e)) && Matches(e, filter)).ToList();

    /// <summary>How many settings each chip covers — shown next to its name, so the filter is self-describing.</summary>
    public static Dictionary<ScopeFilter, int> Counts(IEnumerable<ConfigEntry> entries)
    {
        var all = entries.ToList();
        // Materialized once because each of the five filters walks the whole list.
        return Filters.ToDictionary(f => f, f => all.Count(e => Matches(e, f)));
    }

    /// <summary>A mod module fits the Keys chip when any of its settings is a key; for the other chips its main
    /// setting decides.</summary>
    public static bool Matches(FeatureState s, ScopeFilter filter)
        => filter == ScopeFilter.Keys
            ? s.Entries.Any(e => ScopeOf(e) == SettingScope.Key)
            : Matches(s.Main, filter);

    public static Dictionary<ScopeFilter, int> Counts(IEnumerable<FeatureState> states)
    {
        var all = states.ToList();
        // Same single materialization as the entry counts, with the module rule applied to each
        // chip.
        return Filters.ToDictionary(f => f, f => all.Count(s => Matches(s, f)));
    }

    /// <summary>True when any setting declares a <c>[Field]</c> kind — the mod's own "basic vs advanced" signal.</summary>
    public static bool HasSimpleField(IEnumerable<ConfigEntry> entries) => entries.Any(e => e.Simple.HasValue);

    /// <summary>The basic-settings view: only the settings marked simple, when the mod marks any; otherwise all.</summary>
    public static List<ConfigEntry> SimpleView(IEnumerable<ConfigEntry> entries, bool simple, bool? fieldKnown = null)
    {
        var all = entries.ToList();
        // A caller that already knows whether any field is marked can pass fieldKnown to skip the
        // scan. If the mod marks nothing, the basic view shows everything instead of an empty
        // list.
        if (!simple || !(fieldKnown ?? HasSimpleField(all)))
            return all;
        // Entries marked false and unmarked entries are both left out.
        return all.Where(e => e.Simple == true).ToList();
    }

    public static bool HasGroups(IEnumerable<ConfigEntry> entries)
        => entries.Any(e => !string.IsNullOrWhiteSpace(e.Group));

    /// <summary>The entries in mod order, under their group headings. Ungrouped settings form one untitled group
    /// when nothing is named — so the common case stays a plain list. Keyboard shortcuts go under their own
    /// trailing heading.</summary>
    public static List<SettingGroup> Grouped(IEnumerable<ConfigEntry> entries)
    {
        var all = entries.ToList();
        var result = new List<SettingGroup>();
        // Empty input gives no groups at all, not one empty untitled group.
        if (all.Count == 0) return result;
        if (!HasGroups(all))
        {
            // With no named group, keyboard shortcuts stay in place in mod order and get no "Keys"
            // heading of their own.
            result.Add(new SettingGroup("", false, all));
            return result;
        }

        var order = new List<string>();
        // Case-insensitive keys merge "Visuals" and "visuals" into one group, and the heading
        // keeps the spelling seen first. A null or blank group lands in the "" bucket, which
        // GroupName shows as "Other settings".
        var byGroup = new Dictionary<string, List<ConfigEntry>>(StringComparer.OrdinalIgnoreCase);
        var keys = new List<ConfigEntry>();

        foreach (var e in all)
        {
            // The keyboard shortcuts are gathered under their own trailing "Keys" group below; pulling them out of the
            // way of the ordinary groups keeps them from interleaving with, for instance, "Visuals".
            if (ScopeOf(e) == SettingScope.Key) { keys.Add(e); continue; }
            string g = (e.Group ?? "").Trim();
            // A group's position is fixed by its first entry, so groups appear in mod order even
            // when their members are scattered.
            if (!byGroup.TryGetValue(g, out var bucket)) { bucket = new List<ConfigEntry>(); byGroup[g] = bucket; order.Add(g); }
            bucket.Add(e);
        }

        result.AddRange(order.Select(name => new SettingGroup(name, false, byGroup[name])));
        if (keys.Count > 0) result.Add(new SettingGroup(KeysGroup, true, keys));
        return result;
    }

    public static string FilterName(ScopeFilter filter) => filter switch
    {
        ScopeFilter.Server => Lang.S("Server"),
        ScopeFilter.Yours => Lang.S("Yours"),
        ScopeFilter.FollowsServer => Lang.S("Follows the server"),
        ScopeFilter.Keys => Lang.S(KeysGroup),
        _ => Lang.S("All"),
    };

    /// <summary>The chip with its count, e.g. "Server (12)".</summary>
    public static string ChipText(ScopeFilter filter, int count) => FilterName(filter) + " (" + count + ")";

    /// <summary>The group heading as it reads in the window: a group keeps its name, and only the ungrouped
    /// remainder takes ours. In Russian the group's translation is used when one is known.</summary>
    public static string GroupName(SettingGroup group)
    {
        if (group.IsKeys) return Lang.S(KeysGroup);
        if (group.Name.Length == 0) return Lang.S("Other settings");
        // A Russian translation falls back to the group's own name when none is known.
        return !Lang.IsRussian ? group.Name : Lang.RussianFor(group.Name) ?? group.Name;
    }
}
