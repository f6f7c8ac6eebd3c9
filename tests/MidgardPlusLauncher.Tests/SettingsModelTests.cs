/*
 * Tests SettingsModel loading, saving, exporting and importing a game folder's settings file
 * merged with the mod's own list, and the helpers that compute game values (SettingVanilla), group
 * features (FeatureCatalog), sort settings by scope (SettingScopes) and apply presets. Game builds
 * a fresh folder holding the list, plus a config file when one is given.
 */
namespace MidgardPlusLauncher.Tests;

public class SettingsModelTests
{
    /// <summary>
    /// All three values start equal, so nothing counts as changed; vanilla and synced stay null
    /// unless passed.
    /// </summary>
    static ConfigEntry E(string section, string key, string type, string value, string? vanilla = null, bool? synced = null) =>
        new() { Section = section, Key = key, TypeName = type, DefaultValue = value, Value = value, OriginalValue = value, VanillaValue = vanilla, Synced = synced };

    // A game folder with the mod's own list (Alpha, Beta, Gamma in that order) and optionally a settings file.
    static string Game(string? cfg)
    {
        var game = TestData.Folder("game");
        // The list sits in the plugin folder, where SettingsModel.Load reads it and sets
        // ListFromMod.
        TestData.Write(ValheimLocator.PluginDir(game), SettingsFile.FileName, """
            {"version":"1.5.0","settings":[
              {"section":"1 - A","key":"Alpha","type":"Boolean","default":"false","description":"Alpha text."},
              {"section":"1 - A","key":"Beta","type":"Single","default":"1","min":0,"max":5},
              {"section":"1 - A","key":"Gamma","type":"Boolean","default":"false"}]}
            """);
        // With null no settings file exists, which exercises the write-the-whole-list and
        // nothing-missing paths.
        if (cfg is not null) TestData.Write(game, "BepInEx/config/midgardplus.cfg", cfg);
        return game;
    }

    [Fact]
    public void Load_merges_the_mods_list_with_the_games_file_in_list_order_keeping_file_only_settings()
    {
        // The file lists Gamma before Alpha and holds Mine, which the mod's list does not name.
        var model = SettingsModel.Load(Game("[1 - A]\nMine = 7\nGamma = true\nAlpha = true\n"));

        Assert.True(model.ListFromMod);
        // The list's order wins, and the file-only Mine is kept at the end rather than dropped.
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma", "Mine" }, model.Entries.Select(e => e.Key));
        // Alpha takes its value from the file but its description and type from the list.
        Assert.Equal(("true", "Alpha text.", "Boolean"), (model.Entries[0].Value, model.Entries[0].Description, model.Entries[0].TypeName));
        Assert.Equal((0.0, 5.0), (model.Entries[1].Min!.Value, model.Entries[1].Max!.Value));
        // Beta is the one list setting the file lacks; loading alone leaves nothing changed.
        Assert.Equal(1, model.NotInFileYet);
        Assert.False(model.HasChanges);
    }

    [Fact]
    public void Save_backs_up_once_and_writes_changes_and_with_no_file_writes_the_whole_list()
    {
        var game = Game("[1 - A]\nAlpha = false\n");
        // A lock holding Alpha at "false" lets the first save report one recorded setting.
        TestData.Write(game, "BepInEx/config/" + SettingsLockFile.FileName, """{"settings":{"1 - A/Alpha":"false"}}""");
        var model = SettingsModel.Load(game);
        model.Entries[0].Value = "true";

        var said = model.Save();
        model.Entries[1].Value = "2";
        // A second save with Beta changed must not add a second backup; the single backup below
        // holds the text from before the first save.
        model.Save();

        Assert.StartsWith("Saved 1 setting to ", said);
        Assert.EndsWith(" and recorded 1 setting in the settings lock", said);
        var backups = Directory.GetFiles(Path.Combine(game, "BepInEx", "config", "midgardplus-backups"));
        Assert.Equal("[1 - A]\nAlpha = false\n", File.ReadAllText(Assert.Single(backups)));
        // Beta was not in the file, and this save added it; Gamma, still unchanged, was not
        // written.
        Assert.Equal(new[] { ("Alpha", "true"), ("Beta", "2") }, BepInExConfig.Load(model.CfgPath).Entries.Select(e => (e.Key, e.Value)));

        var fresh = SettingsModel.Load(Game(null));
        fresh.Entries[2].Value = "true";
        Assert.StartsWith("Wrote ", fresh.Save());
        // With no file, Save writes every setting (false, 1, and Gamma's changed true), so nothing
        // is left missing afterwards.
        Assert.Equal(new[] { "false", "1", "true" }, BepInExConfig.Load(fresh.CfgPath).Entries.Select(e => e.Value));
        Assert.Equal(0, fresh.NotInFileYet);
    }

    [Fact]
    public void WriteMissing_writes_only_the_settings_the_file_lacks_and_not_unsaved_changes()
    {
        var model = SettingsModel.Load(Game("[1 - A]\nAlpha = false\n"));
        // An unsaved change that WriteMissing must leave out of the file.
        model.Entries[0].Value = "true";

        // Beta and Gamma are the two settings missing from the file.
        Assert.Equal(2, model.WriteMissing());

        // Beta and Gamma are written at their defaults, and Alpha stays false on disk.
        Assert.Equal(new[] { "false", "1", "false" }, BepInExConfig.Load(model.CfgPath).Entries.Select(e => e.Value));
        Assert.Equal("true", model.Entries[0].Value);
        Assert.True(model.Entries[0].Changed);
        // With no settings file at all, nothing is written and 0 is returned.
        Assert.Equal(0, SettingsModel.Load(Game(null)).WriteMissing());
    }

    [Fact]
    public void Export_then_import_matches_by_key_counts_the_unknown_and_reset_goes_back_to_defaults()
    {
        var model = SettingsModel.Load(Game(null));
        model.Entries[1].Value = "3";
        var file = Path.Combine(TestData.Folder(), "export.cfg");
        // All three list settings are exported, Beta carrying 3.
        Assert.Equal(3, model.ExportTo(file));
        // An entry no loaded model knows, appended so the import has one unknown.
        File.AppendAllText(file, "[Other]\nUnknown = 1\n");

        var other = SettingsModel.Load(Game(null));
        // Three settings match by key and one is counted as unknown.
        Assert.Equal((3, 1), other.ImportFrom(file));
        Assert.Equal("3", other.Entries[1].Value);

        // Beta is a Single with no vanilla value and no multiplier in its name, so its game value
        // is its default of 1.
        other.ResetAllToVanilla();
        Assert.Equal("1", other.Entries[1].Value);
    }

    [Fact]
    public void SettingVanilla_Of_prefers_a_written_vanilla_and_puts_multipliers_at_one()
    {
        // A written vanilla wins over the default and "2.50f" is normalised to "2.5".
        Assert.Equal("2.5", SettingVanilla.Of(E("S", "Speed", "Single", "4", vanilla: "2.50f")));
        // A key ending in "multiplier" gets 1 whatever its default.
        Assert.Equal("1", SettingVanilla.Of(E("S", "Speed multiplier", "Single", "4")));
        Assert.Equal("4", SettingVanilla.Of(E("S", "Range", "Single", "4")));
        // A boolean's game value is false even when its default is true.
        Assert.Equal("false", SettingVanilla.Of(E("S", "On", "Boolean", "true")));
        // With choices and no type, the first choice is taken.
        Assert.Equal("Off", SettingVanilla.Of(new ConfigEntry { Key = "Mode", Value = "On", Choices = ["Off", "On"] }));
    }

    [Fact]
    public void NewSettings_StartMissingOff_TurnOff_and_AtVanilla()
    {
        var before = new[] { E("S", "Old", "Boolean", "true") };
        var after = new[] { E("S", "Old", "Boolean", "true"), E("S", "New", "Boolean", "true"), E("S", "Mine", "Boolean", "true", synced: false),
                            E("S", SettingVanilla.StartOffKey, "Boolean", "true"), E("S", "new", "Boolean", "true") };
        // New is the only key that is new, synced and not the switch itself; Synced null counts as
        // synced, Mine is left out as unsynced, and "new" repeats New's key in different case.
        Assert.Equal(new[] { "New" }, SettingVanilla.NewSettings(before, after).Select(e => e.Key));
        Assert.Equal(new[] { "New", "Mine" }, SettingVanilla.NewSettings(before, after, syncedOnly: false).Select(e => e.Key));
        // With no earlier list there is nothing to compare, so nothing counts as new.
        Assert.Empty(SettingVanilla.NewSettings(null, after));

        var switchOff = after.Select(e => E(e.Section, e.Key, e.TypeName, e.Value, synced: e.Synced)).ToList();
        // The switch key set to false, both current and saved, turns the start-off step off.
        switchOff[3].Value = switchOff[3].OriginalValue = "false";
        Assert.Equal(0, SettingVanilla.StartMissingOff(switchOff));
        Assert.Equal(3, SettingVanilla.StartMissingOff(after)); // Old, New, new: unsaved, in no file, synced
        // New is set to false with its original value too, so it does not show as an unsaved
        // change; the unsynced Mine keeps true.
        Assert.Equal(("false", "true", "false"), (after[1].Value, after[2].Value, after[1].OriginalValue));

        var list = new[] { E("S", "A", "Boolean", "true"), E("S", "B multiplier", "Single", "1") };
        // Only A is turned off; B multiplier already sits at its game value of 1.
        Assert.Equal(1, SettingVanilla.TurnOff(list));
        list[0].LineIndex = 4;
        var copy = SettingVanilla.AtVanilla(new[] { E("S", "C multiplier", "Single", "3") }).Single();
        // AtVanilla returns a copy at the multiplier's game value of 1 with no file line and no
        // pending change.
        Assert.Equal(("1", "1", -1, false), (copy.Value, copy.OriginalValue, copy.LineIndex, copy.Changed));
    }

    [Fact]
    public void FeatureCatalog_tells_vanilla_and_scope_and_builds_features_that_have_their_setting()
    {
        Assert.True(FeatureCatalog.DiffersFromVanilla(E("S", "X", "Single", "2.0", vanilla: "1")));
        // Values are compared as numbers, so "1.0f" equals vanilla "1".
        Assert.False(FeatureCatalog.DiffersFromVanilla(E("S", "X", "Single", "1.0f", vanilla: "1")));
        // Synced null counts as server-wide and Synced false as the player's own.
        Assert.Equal(FeatureScope.Server, FeatureCatalog.ScopeOf(E("S", "X", "Boolean", "true")));
        Assert.Equal(FeatureScope.Yours, FeatureCatalog.ScopeOf(E("S", "X", "Boolean", "true", synced: false)));
        var follows = E("S", "X", "Boolean", "true", synced: false);
        // The follows-server mark in the description outranks Synced false.
        follows.Description = "Set by the " + FeatureCatalog.FollowsServerMark + ".";
        Assert.Equal(FeatureScope.FollowsServer, FeatureCatalog.ScopeOf(follows));

        var companions = FeatureCatalog.All.Single(f => f.Id == "companions");
        var levels = FeatureCatalog.All.Single(f => f.Id == "companion-levels");
        // The companions toggle, a new max-level key and a setting named in companion-levels'
        // Related list; companion-levels' own key is absent.
        var entries = new List<ConfigEntry> { E(companions.Section, companions.Key, "Boolean", "true"), E("7 - Companions", "Companion max level", "Int32", "5"), E("x", levels.Related[0], "Single", "1") };
        var states = FeatureCatalog.Build(entries, new[] { "7 - Companions/Companion max level" });

        // Only companions is built, because companion-levels lacks its own setting.
        var only = Assert.Single(states);
        Assert.Equal(("companions", false, true), (only.Feature.Id, only.IsNew, only.On));
        Assert.Equal((1, 1), (FeatureCatalog.OnCount(states), FeatureCatalog.AtGameValueCount(states)));
    }

    [Fact]
    public void FeatureCatalog_Select_ranks_name_over_keys_over_lines_and_offers_related_words_only_without_a_direct_hit()
    {
        // One false boolean for every catalogue feature, so every feature is built and none is on.
        var entries = FeatureCatalog.All.Select(f => E(f.Section, f.Key, "Boolean", "false")).ToList();
        var states = FeatureCatalog.Build(entries);
        var byId = states.ToDictionary(s => s.Feature.Id);

        // A query matching the feature's name is direct.
        var (name, direct) = FeatureCatalog.QueryScore(byId["skip-intro"], "skip intro");
        Assert.True(direct);
        Assert.True(name > FeatureCatalog.QueryScore(byId["companions"], "gatherer").Score);
        Assert.True(FeatureCatalog.QueryScore(byId["companions"], "gatherer").Score > FeatureCatalog.QueryScore(byId["companions"], "warrior").Score);
        // An unmatched query scores 0 and is not direct.
        Assert.Equal((0, false), FeatureCatalog.QueryScore(byId["skip-intro"], "zzzz"));

        Assert.Equal("skip-intro", FeatureCatalog.Select(states, FeatureFilter.All, "skip intro")[0].Feature.Id);
        // "pet" matches no feature directly, so the result holds only related-word matches,
        // companions among them.
        var related = FeatureCatalog.Select(states, FeatureFilter.All, "pet");
        Assert.Contains(related, s => s.Feature.Id == "companions");
        Assert.All(related, s => Assert.False(FeatureCatalog.QueryScore(s, "pet").Direct));
        // Every feature is off, so the On filter yields nothing.
        Assert.Empty(FeatureCatalog.Select(states, FeatureFilter.On, ""));
    }

    [Fact]
    public void SettingScopes_take_the_mods_tag_then_key_bindings_then_the_catalogue_and_filter_and_count()
    {
        var tagged = E("S", "A", "KeyboardShortcut", "F1");
        tagged.Scope = "Yours";
        var key = E("S", "B", "KeyboardShortcut", "F2");
        var server = E("S", "C", "Single", "2", vanilla: "1");
        var mine = E("S", "D", "Boolean", "false", synced: false);
        mine.Simple = true;
        var all = new[] { tagged, key, server, mine };

        // The mod's tag wins over the key-binding type; an untagged key binding is Key; the synced
        // Single is Server and the unsynced boolean is Yours.
        Assert.Equal(new[] { SettingScope.Yours, SettingScope.Key, SettingScope.Server, SettingScope.Yours }, all.Select(SettingScopes.ScopeOf));
        // onlyChanged keeps only C, whose value 2 differs from its game value 1.
        Assert.Equal(new[] { server }, SettingScopes.Filter(all, ScopeFilter.All, onlyChanged: true));
        Assert.Equal(new[] { tagged, mine }, SettingScopes.Filter(all, ScopeFilter.Yours));
        // One count per filter, in the order SettingScopes.Filters lists them.
        Assert.Equal(new[] { 4, 1, 2, 0, 1 }, SettingScopes.Filters.Select(f => SettingScopes.Counts(all)[f]));
        // The simple view shows only entries marked Simple when on, and everything when off.
        Assert.Equal(new[] { mine }, SettingScopes.SimpleView(all, true));
        Assert.Equal(4, SettingScopes.SimpleView(all, false).Count);
        Assert.Equal("Server (1)", SettingScopes.ChipText(ScopeFilter.Server, 1));
    }

    [Fact]
    public void Value_presets_set_their_values_by_key_and_know_when_they_or_the_reset_are_active()
    {
        var gentle = Preset.All().Single(p => p.Name == "Gentle");
        var entries = new List<ConfigEntry> { E("1", "stack size multiplier", "Single", "1"), E("1", "Carry weight bonus", "Single", "0"), E("1", "Other", "Single", "9") };

        Assert.False(gentle.IsActive(entries));
        // Two of the three entries match the preset's keys; Other keeps 9.
        Assert.Equal(2, gentle.ApplyTo(entries));
        Assert.Equal(new[] { "2", "100", "9" }, entries.Select(e => e.Value));
        Assert.True(gentle.IsActive(entries));

        var shipped = Preset.All().Single(p => p.ResetsEverything);
        // The reset preset is active only once every entry is back at its default.
        Assert.False(shipped.IsResetActive(entries));
        foreach (var e in entries) e.ResetToDefault();
        Assert.True(shipped.IsResetActive(entries));
    }
}
