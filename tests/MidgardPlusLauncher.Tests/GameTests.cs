/*
 * Tests how running game processes are recognised, how server arguments and save folders are read,
 * how worlds are backed up, how an install and its mod version are found, and how an old
 * percentage-based config is migrated. Process data comes from the Listed source and file
 * existence from a lambda, so the real machine is never queried.
 */
namespace MidgardPlusLauncher.Tests;

public class GameTests
{
    /// <summary>
    /// Returns a fixed process list so that Find sees exactly these entries.
    /// </summary>
    sealed class Listed(params ProcessSnapshot[] list) : IProcessSource
    {
        public IReadOnlyList<ProcessSnapshot> Snapshot() => list;
    }

    [Fact]
    public void ValheimProcesses_Find_classifies_game_server_helpers_and_a_start_script()
    {
        // Only these two executables exist, which decides which processes count and which folder
        // each crash handler belongs to.
        var files = new HashSet<string> { Path.Combine("/g", "valheim.exe"), Path.Combine("/s", "valheim_server.exe") };
        var exists = (string p) => files.Contains(p);
        // Process 7 is named like the game but runs an unknown file, and notepad sits in the game
        // folder without being a helper, so Find must drop both. The cmd entry is dropped because
        // its script path is not a full one.
        var source = new Listed(
            new ProcessSnapshot(9, "Valheim.exe", "/g/valheim.exe", null),
            new ProcessSnapshot(3, "valheim_server", "/s/valheim_server.exe", "valheim_server -world \"My World\" -savedir /saves"),
            new ProcessSnapshot(4, "UnityCrashHandler64", "/s/UnityCrashHandler64.exe", null),
            new ProcessSnapshot(5, "UnityCrashHandler64", "/g/UnityCrashHandler64.exe", null),
            new ProcessSnapshot(6, "cmd", @"C:\Windows\cmd.exe", @"cmd /c start.bat"),
            new ProcessSnapshot(7, "valheim", "/elsewhere/renamed.exe", null),
            new ProcessSnapshot(8, "notepad", "/g/notepad.exe", null));

        var found = ValheimProcesses.Find(source, exists);

        // Crash handlers are tied to their owner by folder: id 4 sits in the server's folder, id 5
        // in the game's.
        Assert.Equal(new[] { (9, ValheimProcessKind.Game, false), (3, ValheimProcessKind.Server, true), (4, ValheimProcessKind.CrashHandler, true), (5, ValheimProcessKind.CrashHandler, false) },
            found.Select(v => (v.Id, v.Kind, v.ForServer)));
        Assert.Equal("My World", found[1].World);
        // The world name appears only for a server whose arguments supplied one.
        Assert.Equal("Valheim is running, and a Valheim server is running (world My World)", ValheimProcesses.Describe(found));
        Assert.Equal("Nothing running", ValheimProcesses.Describe([]));
        // A start script counts only with a full Windows path (its folder is checked on Windows).
        Assert.Equal(@"C:\s\start server.bat", ValheimProcesses.ScriptPath(@"cmd /c ""C:\s\start server.bat"" -x"));
        Assert.Null(ValheimProcesses.ScriptPath("cmd /c start.bat"));
        // While the server is listed, its handler has a live owner. With the server filtered out,
        // only that handler (id 4) is left over.
        Assert.Empty(ValheimProcesses.LeftoverHelpers(found, true));
        Assert.Equal(new[] { 4 }, ValheimProcesses.LeftoverHelpers(found.Where(v => v.Kind != ValheimProcessKind.Server).ToList(), true).Select(v => v.Id));
    }

    [Fact]
    public void ValheimProcesses_read_server_arguments_save_folders_and_back_a_world_up()
    {
        // A -savedir followed by another flag yields no save folder instead of taking -public as
        // its value. The quoted world keeps its space.
        Assert.Equal(("W 1", (string?)null), ValheimProcesses.ParseServerArgs("valheim_server -world \"W 1\" -savedir -public 1"));
        // A relative save dir resolves against the server folder, while an absolute one stands as
        // given.
        Assert.Equal(Path.Combine("/srv", "saves"), ValheimProcesses.SaveDirFor("saves", "/srv", "/home/u"));
        Assert.Equal("/abs", ValheimProcesses.SaveDirFor("/abs", "/srv", "/home/u"));

        var save = TestData.Folder();
        TestData.Write(save, "worlds/W.db", "db");
        TestData.Write(save, "worlds/W.fwl", "fwl");
        TestData.Write(save, "worlds/Other.db", "x");
        // The worlds folder that holds the named world is chosen. For an unknown world the answer
        // is worlds_local under the save dir.
        var worlds = ValheimProcesses.WorldsFolder(save, "W");
        Assert.Equal(Path.Combine(save, "worlds"), worlds);
        Assert.Equal(Path.Combine(save, "worlds_local"), ValheimProcesses.WorldsFolder(save, "Nope"));

        // The backup folder is the world name plus a stamp of the given time. Only W.db and W.fwl
        // are copied, not Other.db.
        var (folder, count) = ValheimProcesses.BackupWorld(worlds, "W", new DateTime(2026, 1, 2, 3, 4, 5));
        Assert.Equal((Path.Combine(worlds, "W_backup-20260102-030405"), 2), (folder, count));
        Assert.Equal("db", File.ReadAllText(Path.Combine(folder, "W.db")));
        // A world with no files throws FileNotFoundException instead of producing an empty backup.
        Assert.Throws<FileNotFoundException>(() => ValheimProcesses.BackupWorld(worlds, "Nope", DateTime.Now));
    }

    [Fact]
    public void ValheimLocator_picks_a_client_before_a_server_and_reads_the_installed_version()
    {
        // The first predicate is preferred, so /b wins over /a. When nothing passes it, the second
        // predicate decides.
        Assert.Equal("/b", ValheimLocator.Pick(new[] { "/a", "/b" }, d => d == "/b", d => d == "/a"));
        Assert.Equal("/a", ValheimLocator.Pick(new[] { "/a", "/b" }, _ => false, d => d == "/a"));

        var game = TestData.Folder();
        // With no plugin the version is null, a plugin without a marker gives UnknownVersion, and
        // once the marker exists its trimmed text is the version.
        Assert.Null(ValheimLocator.InstalledModVersion(game));
        TestData.Write(ValheimLocator.PluginDir(game), "MidgardPlus.dll", "not a real dll");
        Assert.Equal(ValheimLocator.UnknownVersion, ValheimLocator.InstalledModVersion(game));
        File.WriteAllText(ValheimLocator.VersionMarker(game), "1.4.2\n");
        Assert.Equal("1.4.2", ValheimLocator.InstalledModVersion(game));
    }

    [Fact]
    public void ValheimPlusMigrator_turns_percentages_into_multipliers_clamps_averages_and_lists_the_rest()
    {
        var game = TestData.Folder();
        Assert.Null(ValheimPlusMigrator.FindConfig(game));
        // Percentages become multipliers: 100 gives 2. The yield takes the mean of wood 1.5 and
        // stone 2, which is 1.75, so the zero tinOre is left out. Wagon is disabled and so not
        // reported, while Hotkeys is enabled but has no counterpart.
        TestData.Write(game, "BepInEx/config/" + ValheimPlusMigrator.FileName, """
            [Items]
            enabled = true
            itemStackMultiplier = 100
            [Building]
            enabled=true
            maximumPlacementDistance = 200
            [Gathering]
            enabled = true
            wood = 50
            stone = 100
            tinOre = 0
            [Hotkeys]
            enabled = true
            [Wagon]
            enabled = false
            """);
        var report = ValheimPlusMigrator.Plan(ValheimPlusMigrator.FindConfig(game)!);

        var by = report.Applied.ToDictionary(m => m.Setting);
        Assert.Equal("2", by["Stack size multiplier"].Value);
        Assert.Equal("10", by["Build range multiplier"].Value);
        Assert.Contains("Clamped to 10", by["Build range multiplier"].Note);
        Assert.Equal("1.75", by["Resource yield multiplier"].Value);
        Assert.Equal(new[] { "Hotkeys" }, report.NotCovered);

        var entries = new[] { new ConfigEntry { Key = "stack size multiplier", Value = "1" } };
        // Apply matches keys regardless of case and returns how many entries it set.
        Assert.Equal(1, ValheimPlusMigrator.Apply(report, entries));
        Assert.Equal("2", entries[0].Value);
    }
}
