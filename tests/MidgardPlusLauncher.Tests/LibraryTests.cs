/*
 * Tests the settings and mod-library logic: version ordering, conflict matching over scanned
 * plugins, the what's-new history and changelog reader, grouping settings for display, and
 * presets. They also cover loading a config together with the built-in setting list, telling the
 * vanilla routes apart, the tour card, and ModInstaller's zip extraction and config seeding. E
 * builds a ConfigEntry whose default, current and original values start equal, with an optional
 * game value. A test can therefore change only what it checks. Tests that touch files each use
 * fresh TestData folders.
 */
using System.IO.Compression;

namespace MidgardPlusLauncher.Tests;

public class LibraryTests
{
    static ConfigEntry E(string section, string key, string type, string value, string? vanilla = null) =>
        new() { Section = section, Key = key, TypeName = type, DefaultValue = value, Value = value, OriginalValue = value, VanillaValue = vanilla };

    [Fact]
    public void VersionOrder_compares_parts_with_missing_parts_as_zero_and_never_ranks_a_non_version()
    {
        Assert.True(VersionOrder.IsNewer("1.10.0", "1.9.9"));
        Assert.True(VersionOrder.IsNewer("1.5.16", "1.5"));
        Assert.False(VersionOrder.IsNewer("1.2.3.0", "1.2.3"));
        Assert.False(VersionOrder.IsNewer("1.2.3", "1.2.3.0"));
        // IsNewer is false whenever either side is not a version, including null and empty.
        Assert.False(VersionOrder.IsNewer("latest", "1.0"));
        Assert.False(VersionOrder.IsNewer("2.0", "unknown"));
        Assert.False(VersionOrder.IsNewer(null, ""));
    }

    [Fact]
    public void KnownConflicts_Find_leaves_a_turned_off_mod_out_and_lists_a_pair_once()
    {
        var game = TestData.Folder();
        TestData.Write(game, "BepInEx/plugins/Azumatt-AzuCraftyBoxes/AzuCraftyBoxes.dll");
        // The .disabled suffix turns this mod off, so only the other two plugins form a pair,
        // reported once with the third plugin as First.
        TestData.Write(game, "BepInEx/plugins/aedenthorn_mods-CraftFromContainers/CraftFromContainers.dll.disabled");
        TestData.Write(game, "BepInEx/plugins/Someone-ValheimPlus_Grant/ValheimPlus.dll");

        var hit = Assert.Single(KnownConflicts.Find(PluginScan.Scan(game)));
        Assert.Equal(("Someone-ValheimPlus_Grant", "Azumatt-AzuCraftyBoxes"), (hit.First.FullName, hit.Second.FullName));

        File.Move(Path.Combine(game, "BepInEx/plugins/aedenthorn_mods-CraftFromContainers/CraftFromContainers.dll.disabled"),
            Path.Combine(game, "BepInEx/plugins/aedenthorn_mods-CraftFromContainers/CraftFromContainers.dll"));
        // Enabling it adds one more conflict, for two in total.
        Assert.Equal(2, KnownConflicts.Find(PluginScan.Scan(game)).Count);
        // Matches handles "*" wildcards and ignores case, but a pattern without wildcards must
        // match the whole name.
        Assert.True(KnownConflicts.Matches("*-ValheimPlus*", "x-valheimplus_fork") && !KnownConflicts.Matches("A-B", "A-BC"));
    }

    [Fact]
    public void WhatsNew_records_the_first_look_then_reports_new_keys_and_steps_through_its_history()
    {
        var store = Path.Combine(TestData.Folder(), "seen.json");
        var game = TestData.Folder("game");
        var v1 = new List<ConfigEntry> { E("1 - A", "Old", "Boolean", "false") };
        var v2 = v1.Append(E("2 - B", "Fresh", "Boolean", "false")).ToList();

        // The first check on a game records its version as both seen and current, with nothing
        // new.
        var first = WhatsNew.Check(game, "1.0", v1, store);
        Assert.Equal(("1.0", "1.0", true), (first.SeenVersion, first.ModVersion, first.FirstLook));
        Assert.Empty(first.New);
        // Checking 1.1 reports the key that was missing from the recorded list.
        var second = WhatsNew.Check(game, "1.1", v2, store);
        Assert.Equal(("1.0", "1.1", false), (second.SeenVersion, second.ModVersion, second.FirstLook));
        Assert.Equal("Fresh", Assert.Single(second.New).Key);

        // Before any MarkSeen there is no earlier record to go back to.
        Assert.False(WhatsNew.CanMarkNotSeen(game, store));
        Assert.True(WhatsNew.MarkSeen(game, "1.1", v2, store));
        Assert.Empty(WhatsNew.Check(game, "1.1", v2, store).New);
        // ShowSince sets the recorded mod version to 0.9. Each MarkNotSeen then steps back one
        // record: first to 1.1, then to the state where Fresh is new again. Once the history runs
        // out, MarkNotSeen returns false.
        Assert.True(WhatsNew.ShowSince(game, "0.9", store));
        Assert.Equal("0.9", WhatsNew.Load(game, store)!.ModVersion);
        Assert.True(WhatsNew.MarkNotSeen(game, store));
        Assert.Equal("1.1", WhatsNew.Load(game, store)!.ModVersion);
        Assert.True(WhatsNew.MarkNotSeen(game, store));
        Assert.Equal("Fresh", Assert.Single(WhatsNew.Check(game, "1.1", v2, store).New).Key);
        Assert.False(WhatsNew.MarkNotSeen(game, store));
    }

    [Fact]
    public void WhatsNew_reads_the_changelog_between_versions_links_settings_and_counts_by_section()
    {
        // "## v" headings start a version, and an indented continuation line joins its bullet.
        var md = "# Changelog\n## v1.2.0\n- Added `Fresh` and **more**\n  continued\n## v1.1.0\n- Fixed `nothing`\n## v1.0.0\n- First\n";
        Assert.Equal(new[] { "1.2.0", "1.1.0", "1.0.0" }, WhatsNew.Versions(md));
        // Between excludes the from-version and includes the to-version, newest first. With an
        // empty from, only 1.1.0 comes back.
        var entries = WhatsNew.Between(md, "1.0.0", "1.2.0");
        Assert.Equal(new[] { "1.2.0", "1.1.0" }, entries.Select(e => e.Version));
        // Backticks and bold markers are removed, and the bullet gets a "•" prefix.
        Assert.Equal("•  Added Fresh and more continued", entries[0].Lines.Single());
        Assert.Equal("1.1.0", Assert.Single(WhatsNew.Between(md, "", "1.1.0")).Version);
        var game = TestData.Folder();
        // ReadInstalled reads the changelog from the plugin folder, and keepCode keeps backticks
        // while bold markers still go. A folder without the file yields nothing.
        TestData.Write(ValheimLocator.PluginDir(game), WhatsNew.ChangelogName, md);
        Assert.Equal("•  Added `Fresh` and more continued", WhatsNew.ReadInstalled(game, "1.1.0", "1.2.0", keepCode: true).Single().Lines.Single());
        Assert.Empty(WhatsNew.ReadInstalled(TestData.Folder(), "1.1.0", "1.2.0"));

        // LinkSettings splits text at backticked names. A name found in the list, matched ignoring
        // case, becomes a span carrying the list's key. An unknown name loses its backticks and
        // merges into the plain text around it.
        var spans = WhatsNew.LinkSettings("Added `Fresh` and `nothing`.", new[] { "fresh" });
        Assert.Equal(new[] { new ChangelogSpan("Added ", null), new ChangelogSpan("Fresh", "fresh"), new ChangelogSpan(" and nothing.", null) }, spans);

        // BySection lists the given section order first (A, then B) and other sections after (Z),
        // each with its count.
        var counts = WhatsNew.BySection(new[] { E("B", "1", "", ""), E("Z", "2", "", ""), E("A", "3", "", ""), E("B", "4", "", "") }, new[] { "A", "B" });
        Assert.Equal(new[] { new SectionCount("A", 1), new SectionCount("B", 2), new SectionCount("Z", 1) }, counts);
        // "new" appears only with the first section.
        Assert.Equal("1 new in A, 2 in B", WhatsNew.SectionSummary(counts.Take(2).ToList(), s => s));
    }

    [Fact]
    public void SettingScopes_Grouped_puts_key_bindings_last_and_ungrouped_settings_in_one_group()
    {
        // Settings with no Group all fall into one unnamed group that is not a key group.
        var plain = new[] { E("1", "A", "Boolean", "false"), E("1", "B", "Boolean", "false") };
        var only = Assert.Single(SettingScopes.Grouped(plain));
        Assert.Equal(("", false, 2), (only.Name, only.IsKeys, only.Entries.Count));

        var key = E("1", "Open", "KeyboardShortcut", "F1");
        var grouped = new[] { E("1", "A", "Boolean", "false"), key, E("1", "B", "Boolean", "false") };
        // The named group comes first, then the unnamed one, and last a key group holding the
        // KeyboardShortcut entry.
        grouped[0].Group = "Visuals";
        var groups = SettingScopes.Grouped(grouped);
        Assert.Equal(new[] { ("Visuals", false), ("", false), (groups[2].Name, true) }, groups.Select(g => (g.Name, g.IsKeys)));
        Assert.Same(key, Assert.Single(groups[2].Entries));
        // The unnamed group is shown as Other settings.
        Assert.Equal("Other settings", SettingScopes.GroupName(groups[1]));
    }

    /// <summary>
    /// Builds a new list on each call because ApplyTo changes the entries in place. None of the
    /// entries has a game value.
    /// </summary>
    static List<ConfigEntry> PresetEntries() =>
    [
        E("1 - Quality of Life", "Compass", "Boolean", "true"),
        E("1 - Quality of Life", "Stack size multiplier", "Single", "3"),
        E("1 - Quality of Life", "Panel scale", "String", "Big"),
        E("1 - Quality of Life", "Open map", "KeyboardShortcut", "M"),
        E("3 - Building", "Free building", "Boolean", "false"),
        E("9 - Discord", "Post deaths", "Boolean", "true"),
        E("1 - Quality of Life", "Language", "String", "ru"),
    ];

    [Fact]
    public void Everything_off_puts_the_mods_settings_at_the_game_value_and_keeps_yours()
    {
        var entries = PresetEntries();
        var off = Preset.All().Single(p => p.Name == Preset.EverythingOffName);
        Assert.False(off.IsActive(entries));

        // Two values change: Compass becomes false and the stack multiplier becomes 1. The text,
        // shortcut, Post deaths and language entries keep their values, and Free building was
        // already false.
        Assert.Equal(2, off.ApplyTo(entries));

        Assert.Equal(new[] { "false", "1", "Big", "M", "false", "true", "ru" }, entries.Select(e => e.Value));
        Assert.True(off.IsActive(entries));
    }

    [Fact]
    public void Everything_on_turns_switches_on_and_a_section_preset_only_its_own()
    {
        var entries = PresetEntries();
        var qol = Preset.All().Single(p => p.Name == "All the quality of life");
        // The quality-of-life preset already matches, so it changes nothing and reports itself
        // active.
        Assert.Equal(0, qol.ApplyTo(entries));
        Assert.True(qol.IsActive(entries));

        var on = Preset.All().Single(p => p.Name == "Everything on");
        Assert.False(on.IsActive(entries));
        // The first preset that has its own values is not active on a list holding only the Post
        // deaths switch.
        Assert.False(Preset.All().First(p => p.Values.Count > 0 && !p.ToVanilla && !p.ToEverythingOn).IsActive([E("9 - Discord", "Post deaths", "Boolean", "true")]));
        // Only Free building changes to true, because Compass is already on and non-switch values
        // are left alone.
        Assert.Equal(1, on.ApplyTo(entries));
        Assert.Equal(new[] { "true", "3", "Big", "M", "true", "true", "ru" }, entries.Select(e => e.Value));
        // Limited to Quality of Life, only the Compass switch is reported, with its old and new
        // values; the building switch lies outside that section.
        Assert.Equal(new PresetChange("1 - Quality of Life", "Compass", "false", "true"),
            Assert.Single(SettingsCheck.EverythingOnChanges([E("1 - Quality of Life", "Compass", "Boolean", "false"), E("3 - Building", "X", "Boolean", "false")], "Quality of Life")));
    }

    [Fact]
    public void SettingsModel_Load_fills_in_the_built_in_list_when_the_mod_ships_none_and_keeps_the_files_own_settings()
    {
        var game = TestData.Folder();
        var feature = FeatureCatalog.All[0];
        // The config holds one built-in setting plus a section of the user's own.
        TestData.Write(game, "BepInEx/config/midgardplus.cfg", $"[{feature.Section}]\n{feature.Key} = true\n\n[Mine]\nOwn = 5\n");

        var model = SettingsModel.Load(game);

        Assert.False(model.ListFromMod);
        var own = model.Entries.Single(e => e.Key == feature.Key);
        // The built-in entry keeps the file's value but takes its type and English description
        // from the catalog.
        Assert.Equal(("true", "Boolean", feature.LineEn), (own.Value, own.TypeName, own.Description));
        Assert.Contains(model.Entries, e => e.Key == "Own" && e.Value == "5");
        // Every built-in setting except the one in the file counts as not yet in the file. Build
        // returns new objects on each call, so callers can change them.
        Assert.Equal(SettingSchema.Build().Count - 1, model.NotInFileYet);
        Assert.NotSame(SettingSchema.Build()[0], SettingSchema.Build()[0]);
    }

    [Fact]
    public void VanillaPlay_tells_no_mods_loader_off_and_doorstop_apart()
    {
        var game = TestData.Folder();
        // A folder with no loader files gives NoMods.
        Assert.Equal(VanillaRoute.NoMods, VanillaPlay.LoaderState(game));
        TestData.Write(game, "winhttp.dll");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "core"));
        var ini = TestData.Write(game, "doorstop_config.ini", "[General]\nenabled = true\n");
        // winhttp.dll, BepInEx/core and an enabled doorstop_config.ini give Doorstop, and
        // enabled=false without spaces reads as AlreadyOff.
        Assert.Equal(VanillaRoute.Doorstop, VanillaPlay.LoaderState(game));
        File.WriteAllText(ini, "[General]\nenabled=false\n");
        Assert.Equal(VanillaRoute.AlreadyOff, VanillaPlay.LoaderState(game));
    }

    [Fact]
    public void TourCard_shows_the_runs_first_and_last_step()
    {
        var steps = new[] { new TourStep("a", "", "", "First", "One.", "1.0"), new TourStep("b", "", "", "Last", "Two.", "1.0") };
        var run = new TourRun(new TourPlan(TourKind.Page, steps), "1.0", Path.Combine(TestData.Folder(), "s.json"));
        // The first two flags go from false to true between the first and last step, while the
        // third stays true.
        Assert.Equal(new TourCard("This page", "1 of 2", "First", "One.", false, false, true), TourCard.From(run));
        run.Next();
        Assert.Equal(new TourCard("This page", "2 of 2", "Last", "Two.", true, true, true), TourCard.From(run));
    }

    [Fact]
    public void ModInstaller_Extract_skips_an_entry_that_leaves_the_folder_and_FindFile_ignores_case()
    {
        var dir = TestData.Folder();
        var zip = Path.Combine(dir, "p.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry("plugins/Sub/Mod.DLL").Open())) w.Write("dll");
            // An entry whose path climbs out of the target folder with "../".
            using (var w = new StreamWriter(archive.CreateEntry("../escaped.txt").Open())) w.Write("bad");
        }
        // Extract returns the folder it unpacked into, and the escaping entry is not written
        // beside it.
        var root = ModInstaller.Extract(zip, Path.Combine(dir, "out"));

        // FindFile searches subfolders ignoring case, returns the path with the archive's own
        // spelling, and returns null when nothing matches.
        Assert.Equal(Path.Combine(root, "plugins", "Sub", "Mod.DLL"), ModInstaller.FindFile(root, "mod.dll"));
        Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
        Assert.Null(ModInstaller.FindFile(root, "other.dll"));
    }

    [Fact]
    public void ModInstaller_SeedConfig_writes_game_values_only_when_there_is_no_file()
    {
        var root = TestData.Folder();
        // The multiplier has no game value and the switch has a game value of false.
        TestData.Write(ValheimLocator.PluginDir(root), SettingsFile.FileName,
            """{"settings":[{"section":"1 - A","key":"Speed multiplier","type":"Single","default":"2"},{"section":"1 - A","key":"On","type":"Boolean","default":"true","vanilla":"false"}]}""");
        var log = new TestData.Steps();

        // SeedConfig writes game values: the multiplier becomes 1 although no game value was
        // given, and the switch takes false. It records one log step.
        ModInstaller.SeedConfig(root, log);

        var cfg = BepInExConfig.Load(ValheimLocator.ConfigPath(root));
        Assert.Equal(new[] { "1", "false" }, cfg.Entries.Select(e => e.Value));
        Assert.Single(log.All);
        File.WriteAllText(ValheimLocator.ConfigPath(root), "mine");
        // When a config file already exists, SeedConfig leaves it untouched.
        ModInstaller.SeedConfig(root, log);
        Assert.Equal("mine", File.ReadAllText(ValheimLocator.ConfigPath(root)));
    }
}
