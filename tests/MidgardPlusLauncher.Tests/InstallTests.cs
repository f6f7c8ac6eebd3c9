/*
 * Drives installs end to end against packages published to the local test site through TestData.
 * It covers the mod with its loader and library, updates that keep settings, staging the same
 * layout for a hosted server, failures that leave the game untouched, other mods and modpacks with
 * dependencies and configs, and the launcher updating itself from a feed with a checksum. Each
 * test publishes or clears what it needs first, because the site is shared between tests.
 */
namespace MidgardPlusLauncher.Tests;

// Installing MidgardPlus end to end, through the stand-in for Thunderstore.
public class InstallTests
{
    /// <summary>
    /// The only thing these tests put in a game folder is valheim.exe.
    /// </summary>
    static string Game()
    {
        var game = TestData.Folder("game");
        TestData.Write(game, "valheim.exe");
        return game;
    }

    [Fact]
    public async Task InstallAsync_lays_out_BepInEx_Jotunn_and_MidgardPlus_with_settings_at_the_game_values()
    {
        // Publishes release 1.5.0 of the mod setup for InstallAsync to fetch.
        TestData.PublishModSetup("1.5.0");
        var game = Game();
        var steps = new TestData.Steps();

        await new ModInstaller().InstallAsync(game, steps);

        Assert.True(ValheimLocator.BepInExInstalled(game) && ValheimLocator.JotunnInstalled(game));
        Assert.True(File.Exists(Path.Combine(game, "doorstop_config.ini")));
        // The plugin folder must hold exactly these four files. They are sorted ordinally so the
        // order does not depend on the file system.
        Assert.Equal(new[] { "CHANGELOG.md", "MidgardPlus.dll", "installed-version.txt", "midgardplus-settings.json" },
            Directory.GetFiles(ValheimLocator.PluginDir(game)).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("1.5.0", ValheimLocator.InstalledModVersion(game));
        // The generated config holds each setting at the game's value.
        Assert.Equal(new[] { ("Speed multiplier", "1"), ("Compass", "false") }, BepInExConfig.Load(ValheimLocator.ConfigPath(game)).Entries.Select(e => (e.Key, e.Value)));
        Assert.Equal(new[] { "1.5.0" }, WhatsNew.InstalledVersions(game));
        // The installed version is reported through one of the steps.
        Assert.Contains(steps.All, s => s.Detail == "1.5.0");
        Assert.Equal(VanillaRoute.Doorstop, VanillaPlay.LoaderState(game));
    }

    [Fact]
    public async Task Updating_brings_the_newer_release_and_keeps_the_players_settings()
    {
        TestData.PublishModSetup("1.5.0");
        var game = Game();
        await new ModInstaller().InstallAsync(game, new TestData.Steps());
        // The Compass change is saved before the newer release is published, so the update must
        // carry it over.
        var model = SettingsModel.Load(game);
        model.Entries.Single(e => e.Key == "Compass").Value = "true";
        model.Save();

        TestData.PublishMidgardPlus("1.6.0");
        // LatestModAsync must see 1.6.0, and the reinstall must replace the dll's contents.
        Assert.Equal("1.6.0", (await new ModInstaller().LatestModAsync()).Version);
        await new ModInstaller().InstallAsync(game, new TestData.Steps());

        Assert.Equal("1.6.0", ValheimLocator.InstalledModVersion(game));
        Assert.Equal("mod 1.6.0", File.ReadAllText(Path.Combine(ValheimLocator.PluginDir(game), "MidgardPlus.dll")));
        Assert.Equal("true", SettingsModel.Load(game).Entries.Single(e => e.Key == "Compass").Value);
    }

    [Fact]
    public async Task StageAsync_lays_out_the_same_files_for_a_server()
    {
        TestData.PublishModSetup("1.5.0");
        var work = TestData.Folder();

        // StageAsync lays out the files in a work folder and includes the config file.
        var (staged, version) = await HostedInstaller.StageAsync(work, new TestData.Steps());

        Assert.Equal("1.5.0", version);
        Assert.Equal(new[] { "BepInEx/config/midgardplus.cfg", "BepInEx/core/BepInEx.dll", "BepInEx/plugins/Jotunn.dll", "BepInEx/plugins/MidgardPlus/CHANGELOG.md",
                             "BepInEx/plugins/MidgardPlus/MidgardPlus.dll", "BepInEx/plugins/MidgardPlus/installed-version.txt",
                             "BepInEx/plugins/MidgardPlus/midgardplus-settings.json", "doorstop_config.ini", "winhttp.dll" },
            Directory.GetFiles(staged, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(staged, f).Replace('\\', '/')).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Without_a_MidgardPlus_release_the_install_fails_plainly_and_leaves_the_game_as_it_was()
    {
        TestData.PublishModSetup("1.5.0");
        // With the mod archive removed, the site answers 404 for it while the loader parts stay
        // available.
        File.Delete(Path.Combine(TestData.Sites, "SoldeTo-MidgardPlus-1.5.0.zip"));
        var game = Game();

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => new ModInstaller().InstallAsync(game, new TestData.Steps()));

        Assert.Equal("Thunderstore has no MidgardPlus release to install (it answered 404).", failure.Message);
        // The game folder must still hold only its executable.
        Assert.Equal(new[] { "valheim.exe" }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName));
        // DownloadAsync names the address and the status code when the site has no such package.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new ModInstaller().DownloadAsync("https://thunderstore.io/package/download/A/B/1.0.0/", Path.Combine(TestData.Folder(), "x.zip")));
        Assert.EndsWith("/package/download/A/B/1.0.0/ failed: the server answered 404.", missing.Message);
    }

    [Fact]
    public async Task Other_mods_and_a_modpack_download_from_Thunderstore_and_install_with_their_configs()
    {
        // Unpublish clears earlier packages so that only what this test publishes is listed.
        TestData.Unpublish();
        TestData.Publish("Some-Lib", "2.0.0", ("plugins/Lib.dll", "lib"));
        TestData.Publish("Some-Pack", "1.0.0", ("config/lib.cfg", "from the pack"), ("README.md", "pack"));
        var game = GameWithBepInEx();
        var lib = TestData.Package("Some-Lib", "2.0.0");
        // The pack depends on Some-Lib 2.0.0 and ships a config file for it.
        var pack = TestData.Package("Some-Pack", "1.0.0", "Some-Lib-2.0.0");

        // Some-Lib is installed on its own first, so the pack install finds it already present.
        await OtherModInstaller.InstallAsync(game, [lib], new TestData.Steps());
        Assert.Equal("lib", File.ReadAllText(Path.Combine(OtherModInstaller.PluginFolderFor(game, "Some-Lib")!, "Lib.dll")));

        // The pack install copies the pack's config into BepInEx/config and records the pack on
        // Some-Lib's marker.
        var result = await OtherModInstaller.InstallPackAsync(game, pack, [lib], ["Some-Lib"], new TestData.Steps());

        Assert.Equal(new[] { "Some-Lib" }, result.Installed);
        Assert.Equal(1, result.Configs!.Copied);
        Assert.Equal("from the pack", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "lib.cfg")));
        Assert.Equal("Some-Pack", OtherModInstaller.ReadMarker(OtherModInstaller.PluginFolderFor(game, "Some-Lib")!)!.Pack);
        // UninstallPack returns the names of the pack's mods.
        Assert.Equal(new[] { "Some-Lib" }, OtherModInstaller.UninstallPack(game, OtherModInstaller.PluginFolderFor(game, "Some-Pack")!));
    }

    /// <summary>
    /// Gives a game folder with winhttp.dll and BepInEx/core, on which the other-mod installs run.
    /// </summary>
    static string GameWithBepInEx()
    {
        var game = Game();
        TestData.Write(game, "winhttp.dll");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "core"));
        return game;
    }

    [Fact]
    public async Task The_catalogue_lists_the_stand_ins_packages_and_a_search_installs_one_with_its_dependency()
    {
        TestData.Unpublish();
        TestData.Publish("Some-Dep", "1.0.0", ("plugins/Dep.dll", "dep"));
        // Two versions of Some-Browser both need Some-Dep, and the search must pick 1.1.0.
        TestData.Publish("Some-Browser", "1.0.0", ["Some-Dep-1.0.0"], "", ("plugins/Browser.dll", "old"));
        TestData.Publish("Some-Browser", "1.1.0", ["Some-Dep-1.0.0"], "", ("plugins/Browser.dll", "browser"));
        var game = GameWithBepInEx();

        var catalog = await ThunderstoreCatalog.LoadAsync(refresh: true);
        Assert.False(catalog.IsOfflineCopy);
        var found = catalog.Search("browser").First();
        Assert.Equal(("Some-Browser", "1.1.0"), (found.FullName, found.Version));
        // Some-Dep is not installed yet, so it is marked WillInstall and InstallOrder includes it
        // along with the browser.
        var report = Compatibility.Check(found, catalog, PluginScan.Scan(game), DateTimeOffset.Now);
        Assert.Equal(DependencyState.WillInstall, Assert.Single(report.Dependencies).State);
        await OtherModInstaller.InstallAsync(game, report.InstallOrder, new TestData.Steps());

        Assert.Equal("browser", File.ReadAllText(Path.Combine(OtherModInstaller.PluginFolderFor(game, "Some-Browser")!, "Browser.dll")));
        Assert.Equal("dep", File.ReadAllText(Path.Combine(OtherModInstaller.PluginFolderFor(game, "Some-Dep")!, "Dep.dll")));
    }

    [Fact]
    public async Task Updating_a_modpack_brings_the_mod_its_new_version_adds_and_lists_it_on_the_marker()
    {
        TestData.Unpublish();
        TestData.Publish("Some-Lib", "2.0.0", ("plugins/Lib.dll", "lib"));
        TestData.Publish("Some-Pack", "1.0.0", ["Some-Lib-2.0.0"], "Modpacks", ("README.md", "pack"));
        var game = GameWithBepInEx();
        // Runs the whole pack flow on a freshly loaded catalogue. It asserts that the pack is
        // either absent or counts as an update before installing.
        async Task InstallPack()
        {
            var catalog = await ThunderstoreCatalog.LoadAsync(refresh: true);
            var pack = catalog.Find("Some-Pack")!;
            var plugin = PluginScan.Scan(game).Plugins.FirstOrDefault(p => p.FullName == "Some-Pack");
            Assert.True(plugin is null || OtherModInstaller.IsUpdate(plugin, pack));
            var deps = Compatibility.Check(pack, catalog, PluginScan.Scan(game), DateTimeOffset.Now).Dependencies;
            await OtherModInstaller.InstallPackAsync(game, pack, Compatibility.PackInstallList(deps), Compatibility.PackModNames(deps), new TestData.Steps());
        }
        await InstallPack();

        // Pack 1.1.0 adds Some-Extra, which must be installed, listed on the pack's marker and
        // marked as belonging to the pack.
        TestData.Publish("Some-Extra", "1.0.0", ("plugins/Extra.dll", "extra"));
        TestData.Publish("Some-Pack", "1.1.0", ["Some-Lib-2.0.0", "Some-Extra-1.0.0"], "Modpacks", ("README.md", "pack"));
        await InstallPack();

        var marker = OtherModInstaller.ReadMarker(OtherModInstaller.PluginFolderFor(game, "Some-Pack")!)!;
        Assert.Equal("1.1.0", marker.Version);
        Assert.Equal(new[] { "Some-Lib", "Some-Extra" }, marker.PackMods);
        Assert.Equal("Some-Pack", OtherModInstaller.ReadMarker(OtherModInstaller.PluginFolderFor(game, "Some-Extra")!)!.Pack);
    }

    [Fact]
    public async Task The_launcher_updates_itself_from_its_feed_and_refuses_a_file_that_does_not_match_the_checksum()
    {
        TestData.Unpublish();
        var site = Environment.GetEnvironmentVariable(ModInstaller.ThunderstoreOverrideVariable)!;
        // The feed names this file. Feed rewrites launcher.json with whatever checksum it is
        // given.
        var newer = TestData.Write(TestData.Sites, "MidgardPlusLauncher-9.0.0.exe", "launcher 9.0.0");
        void Feed(string sha) => File.WriteAllText(Path.Combine(TestData.Sites, "launcher.json"),
            $$"""{"version":"9.0.0","sha256":"{{sha}}","url":"{{site}}/MidgardPlusLauncher-9.0.0.exe","notes":"Faster."}""");
        Feed(SelfUpdate.Sha256Of(newer));
        var dir = TestData.Folder("app");
        var current = TestData.Write(dir, "MidgardPlusLauncher.exe", "launcher 1.5.16");
        // The override points CheckAsync at the local feed, and the finally clears it for later
        // tests.
        Environment.SetEnvironmentVariable(SelfUpdate.FeedOverrideVariable, site + "/launcher.json");
        try
        {
            var release = (await SelfUpdate.CheckAsync())!;
            Assert.Equal(("9.0.0", "Faster."), (release.Version, release.Notes));
            Assert.True(VersionOrder.IsNewer(release.Version, AppRegistration.Version));

            var downloaded = await SelfUpdate.DownloadAsync(release, dir);
            Assert.Equal(Path.Combine(dir, SelfUpdate.NewName), downloaded);
            // With restart false, the downloaded file replaces the current one without being
            // started. CleanUpAsync then leaves only the launcher in the folder.
            Assert.True(SelfUpdate.InstallAndRestart(current, downloaded, AppRegistration.Version, restart: false));
            Assert.Equal("launcher 9.0.0", File.ReadAllText(current));
            await SelfUpdate.CleanUpAsync(current);
            Assert.Equal(new[] { "MidgardPlusLauncher.exe" }, Directory.GetFiles(dir).Select(Path.GetFileName));

            // When the published checksum does not match the file, DownloadAsync throws
            // InvalidDataException and deletes what it downloaded.
            Feed(new string('0', 64));
            var failure = await Assert.ThrowsAsync<InvalidDataException>(async () => await SelfUpdate.DownloadAsync((await SelfUpdate.CheckAsync())!, dir));
            Assert.StartsWith("The download does not match the checksum published with it, so it was deleted.", failure.Message);
            Assert.False(File.Exists(Path.Combine(dir, SelfUpdate.NewName)));
        }
        finally { Environment.SetEnvironmentVariable(SelfUpdate.FeedOverrideVariable, null); }
    }
}
