/*
 * Checks how the launcher judges other mods against MidgardPlus, resolves their dependencies,
 * scans the plugins folder and installs or removes mods from zips. Each test works in throwaway
 * folders from TestData. Most start from Game() and then add or delete single files, so that one
 * outcome changes at a time. Time-based checks take the fixed Now, so wording such as "this week"
 * or "2.0 years ago" stays the same on any run.
 */
namespace MidgardPlusLauncher.Tests;

public class ModTests
{
    /// <summary>
    /// Fixed clock for every time-based call. 731 days before it is past the two-year line, while
    /// 730 days shows as exactly 2.0 years.
    /// </summary>
    static readonly DateTimeOffset Now = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // A game folder with BepInEx, Jotunn and MidgardPlus in place.
    static string Game()
    {
        var game = TestData.Folder("game");
        // A later test deletes only this file, with BepInEx/core still present, and the scan then
        // reports BepInEx as missing.
        TestData.Write(game, "winhttp.dll");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "core"));
        TestData.Write(game, "BepInEx/plugins/Jotunn.dll");
        TestData.Write(ValheimLocator.PluginDir(game), "MidgardPlus.dll");
        return game;
    }

    /// <summary>
    /// ShortName is the text after the last hyphen, so "mtnewton-ItemStacks" gives "ItemStacks".
    /// With no hyphen, LastIndexOf is -1 and the whole name is kept.
    /// </summary>
    static ModFacts Facts(string fullName, string description = "") =>
        new(fullName, fullName[(fullName.LastIndexOf('-') + 1)..], description, []);

    [Fact]
    public void FindOverlaps_knows_listed_packages_reads_keywords_and_never_flags_MidgardPlus()
    {
        // A package listed by full name matches with Known certainty even with an empty
        // description.
        var known = Compatibility.FindOverlaps(Facts("mtnewton-ItemStacks"));
        Assert.Equal(("stacks", OverlapCertainty.Known), (known[0].Rule.Id, known[0].Certainty));
        // A keyword match records the phrase it found, here "teleport ores", as Evidence.
        var keyword = Compatibility.FindOverlaps(Facts("Someone-Helper", "Lets you teleport ores through the gate."));
        Assert.Equal(("portals", OverlapCertainty.Keyword, "teleport ores"), (keyword[0].Rule.Id, keyword[0].Certainty, keyword[0].Evidence));
        // MidgardPlus is never flagged against itself, even though its description names a stacks
        // feature.
        Assert.Empty(Compatibility.FindOverlaps(Facts("SoldeTo-MidgardPlus", "bigger stack sizes")));
        Assert.Empty(Compatibility.FindOverlaps(Facts("Someone-Paint", "Colours.")));
    }

    [Fact]
    public void Staleness_goes_by_the_valheim_1_release_and_two_years()
    {
        // The boundary is inclusive: an update exactly on the release date counts as Current, and
        // one day earlier does not.
        Assert.Equal(Staleness.Current, Compatibility.StalenessOf(Compatibility.Valheim10Released, Now));
        Assert.Equal(Staleness.BeforeValheim10, Compatibility.StalenessOf(Compatibility.Valheim10Released.AddDays(-1), Now));
        Assert.Equal(Staleness.Abandoned, Compatibility.StalenessOf(Now.AddDays(-731), Now));
        Assert.Equal("Updated since Valheim 1.0 (this week).", Compatibility.Describe(Staleness.Current, Now.AddDays(-2), Now));
        // 730 days is written with one decimal as 2.0 years.
        Assert.Contains("2.0 years ago", Compatibility.Describe(Staleness.Abandoned, Now.AddDays(-730), Now));
    }

    [Fact]
    public void ResolveDependencies_sorts_each_dependency_once_and_walks_what_will_install()
    {
        var lib = TestData.Package("Some-Lib", "2.0.0", "Some-Deep-1.0.0");
        var deep = TestData.Package("Some-Deep", "1.0.0");
        // The root lists Some-Lib twice and ends with a string that is not a package reference.
        // The expected result keeps Some-Lib once and drops the bad string.
        var root = TestData.Package("Some-Mod", "1.0.0", "denikson-BepInExPack_Valheim-5.4.2202", "ValheimModding-Jotunn-2.0.0",
            "SoldeTo-MidgardPlus-1.0.0", "Some-Lib-1.0.0", "Some-Have-1.0.0", "Some-Ghost-1.0.0", "Some-Lib-1.0.0", "not a ref");
        var catalog = new Dictionary<string, ThunderstorePackage> { ["Some-Lib"] = lib, ["Some-Deep"] = deep };

        // Only "Have" counts as installed. Jotunn is reported present and MidgardPlus absent, so
        // these two core packages take their state from the flags.
        var deps = Compatibility.ResolveDependencies(root, n => catalog.GetValueOrDefault(n), (f, n) => n == "Have", hasJotunn: true, hasMidgardPlus: false);

        // Some-Deep comes before Some-Lib, which needs it. Some-Lib resolves to the catalog's
        // 2.0.0 package even though the reference asks for 1.0.0. Some-Ghost is in neither the
        // catalog nor the game, so it is Missing.
        Assert.Equal(new[] { ("denikson-BepInExPack_Valheim", DependencyState.ProvidedByLauncher), ("ValheimModding-Jotunn", DependencyState.Installed),
                             ("SoldeTo-MidgardPlus", DependencyState.Missing), ("Some-Deep", DependencyState.WillInstall), ("Some-Lib", DependencyState.WillInstall),
                             ("Some-Have", DependencyState.Installed), ("Some-Ghost", DependencyState.Missing) },
            deps.Select(d => (d.Ref.FullName, d.State)));
        // Only the WillInstall entries are kept, in resolved order, as the catalog's package
        // objects.
        Assert.Equal(new[] { deep, lib }, Compatibility.PackInstallList(deps));
        // Pack names leave out the BepInEx pack, Jotunn and MidgardPlus, but keep every other
        // dependency whatever its state, including Installed and Missing ones.
        Assert.Equal(new[] { "Some-Deep", "Some-Lib", "Some-Have", "Some-Ghost" }, Compatibility.PackModNames(deps));
    }

    [Fact]
    public void Check_blocks_core_packages_a_game_without_bepinex_a_hand_installed_mod_and_a_missing_dependency()
    {
        var game = Game();
        var lib = TestData.Package("Some-Lib", "2.0.0");
        var catalog = new ThunderstoreCatalog(new[] { lib }, Now);
        var scan = PluginScan.Scan(game);

        // The dependency Some-Lib is in the catalog and the game has BepInEx, so nothing blocks.
        // The install order puts the dependency before the mod.
        var ok = Compatibility.Check(TestData.Package("Some-Mod", "1.0.0", "Some-Lib-2.0.0"), catalog, scan, Now);
        Assert.Null(ok.Blocker);
        Assert.Equal(new[] { "Some-Lib", "Some-Mod" }, ok.InstallOrder.Select(p => p.FullName));

        Assert.StartsWith("This is part of the main setup.", Compatibility.Check(TestData.Package("ValheimModding-Jotunn", "2.0.0"), catalog, scan, Now).Blocker);
        Assert.StartsWith("It needs Some-Gone.", Compatibility.Check(TestData.Package("Some-Mod", "1.0.0", "Some-Gone-1.0.0"), catalog, scan, Now).Blocker);
        // The folder has no marker, so the launcher treats it as installed by hand. A fresh scan
        // is taken because the earlier scan result does not see this file.
        TestData.Write(game, "BepInEx/plugins/Some-Mod/Mod.dll");
        Assert.StartsWith("Already installed, but not by this launcher", Compatibility.Check(TestData.Package("Some-Mod", "1.0.0"), catalog, PluginScan.Scan(game), Now).Blocker);
        // After this deletion, even a mod with no dependencies is blocked first on BepInEx.
        File.Delete(Path.Combine(game, "winhttp.dll"));
        Assert.StartsWith("BepInEx is not installed yet.", Compatibility.Check(TestData.Package("Other-Mod", "1.0.0"), catalog, PluginScan.Scan(game), Now).Blocker);
    }

    [Fact]
    public void StepAside_lists_each_rule_once_with_its_mods_and_separates_what_runs_both()
    {
        // Two different packages hit the same stacks rule, and each is reported. The repeated
        // mtnewton entry is dropped, and MidgardPlus adds no hit.
        var hits = Compatibility.StepAsideHits(new[] { "mtnewton-ItemStacks", "hyr-ItemStacks", "SoldeTo-MidgardPlus", "ChebGonaz-ChebsMercenaries", "mtnewton-ItemStacks" });
        Assert.Equal(new[] { "stacks", "stacks", "companions" }, hits.Select(h => h.Rule.Id));

        var block = Compatibility.StepAsideBlock(new[] { "mtnewton-ItemStacks", "hyr-ItemStacks", "ChebGonaz-ChebsMercenaries" });
        // Both stack mods share one line, shown by short name, with the rule id in brackets.
        Assert.Contains("•  Bigger item stacks, for ItemStacks, ItemStacks   (stacks)", block);
        Assert.Contains("both keep running:\n•  Companions and followers, for ChebsMercenaries", block);
        // With no hits at all the block is the empty string, not a heading with nothing under it.
        Assert.Equal("", Compatibility.StepAsideBlock(new[] { "Someone-Paint" }));
    }

    [Fact]
    public void PluginScan_reads_folders_loose_and_disabled_dlls_names_versions_and_the_core()
    {
        var game = Game();
        // The display name comes from the manifest with underscores turned into spaces. Version
        // and description are read from the same manifest.
        TestData.Write(game, "BepInEx/plugins/Some-Mod/manifest.json", """{"name":"Nice_Mod","version_number":"1.2.3","description":"Bigger stacks."}""");
        TestData.Write(game, "BepInEx/plugins/Some-Mod/Mod.dll");
        TestData.Write(game, "BepInEx/plugins/Loose.dll.disabled");
        // This folder has a marker in place of a manifest, so its version comes from the marker
        // and it counts as installed by the launcher.
        TestData.Write(game, "BepInEx/plugins/Other-Marked/" + OtherModInstaller.MarkerName,
            """{"FullName":"Other-Marked","Version":"0.9","InstalledAt":"2026-01-01T00:00:00+00:00","HasPatchers":false,"SkippedFiles":0}""");

        var scan = PluginScan.Scan(game);

        Assert.True(scan.HasBepInEx && scan.HasJotunn && scan.HasMidgardPlus);
        // The indexes used below depend on this exact order: MidgardPlus, then the folder mods,
        // then the loose Jotunn.dll and Loose.dll.
        Assert.Equal(new[] { "MidgardPlus", "Marked", "Nice Mod", "Jotunn.dll", "Loose.dll" }, scan.Plugins.Select(p => p.DisplayName));
        // The marker is missing from this folder, so this mod reports InstalledByLauncher false
        // even though it has a manifest.
        var nice = scan.Find("Some-Mod", "Mod")!;
        Assert.Equal(("1.2.3", "Bigger stacks.", false), (nice.Version, nice.Description, nice.InstalledByLauncher));
        Assert.Equal(("0.9", true), (scan.Plugins[1].Version, scan.Plugins[1].InstalledByLauncher));
        Assert.True(scan.Plugins[0].IsCore && scan.Plugins[3].IsCore);
        // The loose file ends in .disabled, so it is listed as Loose.dll and reads as turned off.
        Assert.False(ModToggle.IsEnabled(scan.Plugins[4]));
        Assert.Equal("stacks", Assert.Single(PluginScan.Overlaps(nice)).Rule.Id);
        Assert.Empty(PluginScan.Overlaps(scan.Plugins[0]));
        // Leading space and a "-beta" suffix are dropped and a third part is padded, so "
        // 1.2-beta" becomes "1.2.0". Both "0.0" and a non-number give null.
        Assert.Equal(("1.2.0", (string?)null, (string?)null), (PluginScan.Normalize(" 1.2-beta"), PluginScan.Normalize("0.0"), PluginScan.Normalize("latest")));
    }

    [Fact]
    public void InstallFromZip_routes_files_skips_config_and_escapes_writes_a_marker_and_refuses_a_folder_not_its_own()
    {
        var game = Game();
        var zip = TestData.Zip(Path.Combine(TestData.Folder(), "m.zip"),
            ("plugins/Mod.dll", "dll"), ("BepInEx/patchers/Pre.dll", "pre"), ("config/mod.cfg", "cfg"), ("README.md", "read"), ("assets/a.bin", "a"), ("plugins/../../../evil.txt", "x"));

        var marker = OtherModInstaller.InstallFromZip(game, "Some-Mod", "1.0.0", zip);

        var folder = OtherModInstaller.PluginFolderFor(game, "Some-Mod")!;
        // Only the plugin DLL, README, asset and marker end up under the mod's folder. The config
        // and the climbing entry do not.
        Assert.Equal(new[] { "Mod.dll", "README.md", "a.bin", OtherModInstaller.MarkerName }.Order(), Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
        // Patchers get their own folder, named after the full package name, under
        // BepInEx/patchers.
        Assert.True(File.Exists(Path.Combine(game, "BepInEx", "patchers", "Some-Mod", "Pre.dll")));
        // SkippedFiles counts 1 for this zip, and HasPatchers is set because one entry went to
        // patchers.
        Assert.Equal((true, 1), (marker.HasPatchers, marker.SkippedFiles));
        // Route strips the leading "BepInEx/" and refuses anything under core.
        Assert.Equal((OtherModInstaller.FileTarget.Skip, "core/x.dll"), OtherModInstaller.Route("BepInEx/core/x.dll"));
        Assert.Null(OtherModInstaller.PluginFolderFor(game, "../Evil"));
        // Both a name containing ".." and MidgardPlus's own package name get no plugin folder.
        Assert.Null(OtherModInstaller.PluginFolderFor(game, "SoldeTo-MidgardPlus"));

        TestData.Write(game, "BepInEx/plugins/Mine-Own/Own.dll");
        // The folder exists without a marker, so installing over it and uninstalling it both
        // throw.
        Assert.Throws<InvalidOperationException>(() => OtherModInstaller.InstallFromZip(game, "Mine-Own", "1.0.0", zip));
        Assert.Throws<InvalidOperationException>(() => OtherModInstaller.Uninstall(game, Path.Combine(game, "BepInEx", "plugins", "Mine-Own")));

        OtherModInstaller.Uninstall(game, folder);
        // Uninstall removes the mod's patcher folder along with its plugin folder.
        Assert.False(Directory.Exists(folder) || Directory.Exists(Path.Combine(game, "BepInEx", "patchers", "Some-Mod")));
    }

    [Fact]
    public void A_modpack_keeps_its_members_on_reinstall_and_removes_them_with_itself()
    {
        var game = Game();
        var zip = TestData.Zip(Path.Combine(TestData.Folder(), "m.zip"), ("plugins/A.dll", "a"));
        // Only the pack's marker is given the member list. Some-B is then installed without a
        // pack, and Some-C has nothing to do with it.
        OtherModInstaller.InstallFromZip(game, "Pack-Big", "1.0.0", zip, pack: null, packMods: new[] { "Some-A", "Some-B" });
        OtherModInstaller.InstallFromZip(game, "Some-A", "1.0.0", zip, pack: "Pack-Big");
        OtherModInstaller.InstallFromZip(game, "Some-B", "1.0.0", zip);
        OtherModInstaller.InstallFromZip(game, "Some-C", "1.0.0", zip);

        // A reinstall that names no pack keeps the pack recorded in the existing marker.
        Assert.Equal("Pack-Big", OtherModInstaller.InstallFromZip(game, "Some-A", "1.1.0", zip).Pack);
        Assert.True(OtherModInstaller.AdoptIntoPack(game, "Some-B", "Pack-Big"));
        // Some-B already belongs to Pack-Big, so a second pack cannot adopt it.
        Assert.False(OtherModInstaller.AdoptIntoPack(game, "Some-B", "Other-Pack"));
        // The lowercase pack name still finds both members, so the match ignores case.
        Assert.Equal(new[] { "Some-A", "Some-B" }, OtherModInstaller.PackMembers(game, "pack-big").Select(m => m.Marker.FullName).Order());
        // Some-C is a plain mod, not a pack, so UninstallPack refuses it.
        Assert.Throws<InvalidOperationException>(() => OtherModInstaller.UninstallPack(game, OtherModInstaller.PluginFolderFor(game, "Some-C")!));

        var removed = OtherModInstaller.UninstallPack(game, OtherModInstaller.PluginFolderFor(game, "Pack-Big")!);

        // The returned list names the members removed with the pack, while Some-C stays.
        Assert.Equal(new[] { "Some-A", "Some-B" }, removed.Order());
        Assert.Equal(new[] { "Some-C" }, Directory.GetDirectories(Path.Combine(game, "BepInEx", "plugins")).Select(Path.GetFileName).Where(n => n!.StartsWith("Some")));
    }

    [Fact]
    public void CopyPackConfigs_backs_up_what_it_replaces_and_keeps_MidgardPlus_configs()
    {
        var game = Game();
        TestData.Write(game, "BepInEx/config/a.cfg", "old");
        TestData.Write(game, "BepInEx/config/same.cfg", "same");
        TestData.Write(game, "BepInEx/config/midgardplus.cfg", "mine");
        var pack = TestData.Folder("pack");
        TestData.Write(pack, "config/a.cfg", "new");
        TestData.Write(pack, "BepInEx/config/same.cfg", "same");
        TestData.Write(pack, "config/midgardplus.cfg", "theirs");
        // Pack configs are read from both config/ and BepInEx/config/, and a subfolder is kept
        // under the game's config folder.
        TestData.Write(pack, "config/sub/b.cfg", "b");

        var result = OtherModInstaller.CopyPackConfigs(game, "Pack-Big", pack, new DateTime(2026, 5, 6, 7, 8, 9));

        // a.cfg is replaced, same.cfg is unchanged because its content matches, and sub/b.cfg is
        // new. midgardplus.cfg counts in none of the three.
        Assert.Equal((1, 1, 1), (result.Copied, result.Replaced, result.Unchanged));
        Assert.Equal(new[] { "midgardplus.cfg" }, result.KeptMidgardPlus);
        Assert.Equal("old", File.ReadAllText(Path.Combine(result.BackupFolder!, "a.cfg")));
        // The backup folder name is built from the pack name and the given time as
        // yyyyMMdd-HHmmss.
        Assert.EndsWith("_backup-Pack-Big-20260506-070809", result.BackupFolder);
        Assert.Equal(("new", "mine", "b"), (File.ReadAllText(Path.Combine(game, "BepInEx/config/a.cfg")), File.ReadAllText(Path.Combine(game, "BepInEx/config/midgardplus.cfg")), File.ReadAllText(Path.Combine(game, "BepInEx/config/sub/b.cfg"))));
    }

    [Fact]
    public async Task InstallAsync_refuses_a_link_off_thunderstore_and_a_game_without_bepinex()
    {
        var game = Game();
        var steps = new TestData.Steps();
        // This link is on the right host but uses http, and it is refused.
        var offsite = TestData.Package("Some-Mod", "1.0.0") with { DownloadUrl = "http://thunderstore.io/x.zip" };
        // This host is elsewhere and "thunderstore.io" appears only in the path, which is not
        // enough.
        var elsewhere = TestData.Package("Some-Mod", "1.0.0") with { DownloadUrl = "https://evil.example/thunderstore.io/x.zip" };
        Assert.Contains("does not have a Thunderstore or Hexium download link", (await Assert.ThrowsAsync<InvalidOperationException>(() => OtherModInstaller.InstallAsync(game, new[] { offsite }, steps))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => OtherModInstaller.InstallAsync(game, new[] { elsewhere }, steps));
        // A subdomain of the Hexium host passes, while a host that merely ends in the same letters
        // without a dot does not.
        Assert.True(OtherModInstaller.TrustedHost("valheim.hexium.gg") && !OtherModInstaller.TrustedHost("nothunderstore.io"));

        var bare = TestData.Folder();
        // The same http link is used here, so this message shows that the BepInEx check runs
        // before the link check.
        Assert.StartsWith("BepInEx is not installed.", (await Assert.ThrowsAsync<InvalidOperationException>(() => OtherModInstaller.InstallAsync(bare, new[] { offsite }, steps))).Message);
    }

    [Fact]
    public void IsUpdate_only_for_a_newer_release_of_a_mod_the_launcher_installed()
    {
        var mine = new InstalledPlugin("/p", "Mod", true, "Some-Mod", "1.0.0", "", [], true, false);
        Assert.True(OtherModInstaller.IsUpdate(mine, TestData.Package("Some-Mod", "1.0.1")));
        Assert.False(OtherModInstaller.IsUpdate(mine, TestData.Package("Some-Mod", "1.0.0")));
        // Only a mod the launcher installed can get an update, and its version must read as a
        // version, not "latest". A null package is never an update.
        Assert.False(OtherModInstaller.IsUpdate(mine with { InstalledByLauncher = false }, TestData.Package("Some-Mod", "2.0.0")));
        Assert.False(OtherModInstaller.IsUpdate(mine with { Version = "latest" }, TestData.Package("Some-Mod", "2.0.0")));
        Assert.False(OtherModInstaller.IsUpdate(mine, null));
    }
}
