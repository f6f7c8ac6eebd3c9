/*
 * Exercises the launcher's housekeeping decisions. These cover spotting and deleting old copies of
 * its own exe, judging shortcuts, and reading and applying the self-update feed. They also cover
 * deciding what a second start does, the supporters and conflicts feeds with their cached copies,
 * the tour planner, and refusing a server-only game folder. Most checks are pure functions that
 * take paths and versions as arguments; the ones that touch files work in fresh TestData folders.
 * The feed tests first read a file written to LauncherCopies.DataDir, then call
 * TestData.Unpublish, write different files under TestData.Sites and read them with the site
 * override variable set by OnTheStandIn.
 */
using System.Security.Cryptography;

namespace MidgardPlusLauncher.Tests;

public class LauncherTests
{
    /// <summary>
    /// The product name, company and file version that ShouldDelete and Clean compare against to
    /// tell a copy of this launcher from any other exe.
    /// </summary>
    static readonly ExeInfo Ours = new("MidgardPlus Launcher", "SoldeTo", "1.5.0.0");

    [Fact]
    public void LauncherCopies_recognise_old_copies_and_update_folders()
    {
        // A version suffix, a "(n)" copy number or a ".old" marker makes an old-copy name, matched
        // ignoring case. The folder part of the path does not stop the match.
        Assert.True(LauncherCopies.IsOldCopyName(Path.Combine("x", "MidgardPlusLauncher-1.4.2.exe")));
        Assert.True(LauncherCopies.IsOldCopyName("MidgardPlusLauncher (2).exe") && LauncherCopies.IsOldCopyName("midgardpluslauncher.old.exe"));
        // The plain launcher name and a suffix that is not a version, such as "beta", are not old
        // copies.
        Assert.False(LauncherCopies.IsOldCopyName("MidgardPlusLauncher.exe") || LauncherCopies.IsOldCopyName("MidgardPlusLauncher-beta.exe"));
        // "updates/" with a trailing slash and launcher-<version> count as update folders;
        // launcher-new does not.
        Assert.True(LauncherCopies.IsUpdateFolderName("updates/") && LauncherCopies.IsUpdateFolderName("launcher-1.5"));
        Assert.False(LauncherCopies.IsUpdateFolderName("launcher-new"));
    }

    [Fact]
    public void ShouldDelete_only_an_old_copy_of_ours_that_is_not_running_not_installed_and_not_newer()
    {
        const string path = "/d/MidgardPlusLauncher-1.4.0.exe";
        Assert.True(LauncherCopies.ShouldDelete(path, Ours, "/d/MidgardPlusLauncher.exe", "/i/MidgardPlusLauncher.exe", "1.5.16"));
        // The same path as the running exe is kept.
        Assert.False(LauncherCopies.ShouldDelete(path, Ours, path, null, "1.5.16"));
        // The same path as the installed exe is kept.
        Assert.False(LauncherCopies.ShouldDelete(path, Ours, null, path, "1.5.16"));
        // A file whose version info names a different product is kept.
        Assert.False(LauncherCopies.ShouldDelete(path, new ExeInfo("Other", "Someone", "1.0"), null, null, "1.5.16"));
        Assert.False(LauncherCopies.ShouldDelete(path, Ours with { FileVersion = "1.6.0.0" }, null, null, "1.5.16"));
        // The plain launcher name is not an old-copy name, so the file is kept even though every
        // other condition passes.
        Assert.False(LauncherCopies.ShouldDelete("/d/MidgardPlusLauncher.exe", Ours, null, null, "1.5.16"));
    }

    [Fact]
    public void Clean_removes_what_the_reader_says_is_an_old_copy_of_ours_and_empty_update_folders()
    {
        var downloads = TestData.Folder();
        var old = TestData.Write(downloads, "MidgardPlusLauncher-1.4.0.exe");
        var newer = TestData.Write(downloads, "MidgardPlusLauncher-9.0.0.exe");
        var inUpdate = TestData.Write(downloads, "update/MidgardPlusLauncher.new.exe");
        var stranger = TestData.Write(downloads, "MidgardPlusLauncher (1).exe");
        Directory.CreateDirectory(Path.Combine(downloads, "launcher-1.2.0"));
        // Candidates returns the versioned, numbered and update-folder exes but not the empty
        // launcher-1.2.0 folder, and it skips a root that does not exist without throwing.
        Assert.Equal(new[] { newer, old, stranger, inUpdate }.Order(), LauncherCopies.Candidates(new[] { downloads, "/nowhere" }).Order());

        // The last argument supplies the exe info for each path: stranger reads as another
        // product, newer reads as 9.0.0, and anything else reads as Ours.
        var removed = LauncherCopies.Clean(new[] { downloads }, null, null, "1.5.16",
            p => p == stranger ? new ExeInfo("Else", "Else", "1.0") : p == newer ? Ours with { FileVersion = "9.0.0" } : Ours);

        // Only the 1.4.0 copy and the exe inside the update folder are removed.
        Assert.Equal(new[] { old, inUpdate }.Order(), removed.Order());
        Assert.True(File.Exists(newer) && File.Exists(stranger));
        // Afterwards the emptied update folder and the empty launcher-1.2.0 folder are also gone,
        // leaving just the two kept files.
        Assert.Equal(new[] { "MidgardPlusLauncher (1).exe", "MidgardPlusLauncher-9.0.0.exe" }, Directory.GetFileSystemEntries(downloads).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Plan_and_Summary_say_how_the_running_copy_stands_to_the_installed_one()
    {
        Assert.Equal(CopyPlan.RunningInstalled, LauncherCopies.Plan("/i/a.exe", "/i/a.exe", "1.0", "1.0"));
        Assert.Equal(CopyPlan.NotInstalled, LauncherCopies.Plan("/d/a.exe", "/i/a.exe", null, "1.0"));
        Assert.Equal(CopyPlan.InstalledIsOlder, LauncherCopies.Plan("/d/a.exe", "/i/a.exe", "1.4", "1.5.16"));
        Assert.Equal(CopyPlan.InstalledIsNewer, LauncherCopies.Plan("/d/a.exe", "/i/a.exe", "1.6", "1.5.16"));
        Assert.Equal(CopyPlan.InstalledIsSame, LauncherCopies.Plan("/d/a.exe", "/i/a.exe", "1.5.16.0", "1.5.16"));
        // Summary uses the plural for 2 and returns an empty string when nothing was cleaned and
        // no place was fixed.
        Assert.Equal("Cleaned up 2 old launcher copies.", LauncherCopies.Summary(2, []));
        Assert.Equal("", LauncherCopies.Summary(0, []));
    }

    [Fact]
    public void Shortcut_rules_name_ours_tell_their_state_and_what_needs_a_fix()
    {
        // Link names match ignoring case, and the "- Shortcut" and "(2)" decorations that Windows
        // adds are allowed. A name without "Launcher" is not ours.
        Assert.True(Shortcuts.IsOurLinkName("MidgardPlus Launcher - Shortcut (2).lnk") && Shortcuts.IsOurLinkName("midgardpluslauncher.lnk"));
        Assert.False(Shortcuts.IsOurLinkName("MidgardPlus.lnk"));
        // An empty path is not a launcher exe.
        Assert.True(Shortcuts.IsLauncherExe("/x/MidgardPlusLauncher-1.2.exe") && !Shortcuts.IsLauncherExe("/x/valheim.exe") && !Shortcuts.IsLauncherExe(""));

        var link = new LinkInfo("/l.lnk", "/i/MidgardPlusLauncher.exe", true, "1.5.16.0");
        // StateOf normalises paths, so /i/../i/ equals the link's target, and an existing target
        // with the current version is UpToDate.
        Assert.Equal(ShortcutState.UpToDate, Shortcuts.StateOf(link, "/i/../i/MidgardPlusLauncher.exe", "1.5.16"));
        // The outcomes shown: a target that no longer exists gives TargetGone, an older target
        // version gives OldCopy, a current target at a different path gives OtherCopy, and a null
        // link gives Missing.
        Assert.Equal(ShortcutState.TargetGone, Shortcuts.StateOf(link with { TargetExists = false }, "/i/MidgardPlusLauncher.exe", "1.5.16"));
        Assert.Equal(ShortcutState.OldCopy, Shortcuts.StateOf(link with { TargetVersion = "1.4" }, "/d/MidgardPlusLauncher.exe", "1.5.16"));
        Assert.Equal(ShortcutState.OtherCopy, Shortcuts.StateOf(link, "/d/MidgardPlusLauncher.exe", "1.5.16"));
        Assert.Equal(ShortcutState.Missing, Shortcuts.StateOf(null!, "/d/MidgardPlusLauncher.exe", "1.5.16"));
        // OtherCopy needs a fix only when the flag is true, TargetGone needs one even when it is
        // false, and UpToDate needs none with the flag set.
        Assert.True(Shortcuts.NeedsFix(ShortcutState.OtherCopy, true) && Shortcuts.NeedsFix(ShortcutState.TargetGone, false));
        Assert.False(Shortcuts.NeedsFix(ShortcutState.OtherCopy, false) || Shortcuts.NeedsFix(ShortcutState.UpToDate, true));
        Assert.Equal("Desktop shortcut: points at an old copy, fix it", Shortcuts.StateText(ShortcutPlace.Desktop, ShortcutState.OldCopy));
        // PreferredTarget picks the first path when the flag is true and the third path when it is
        // false.
        Assert.Equal(("/i/a.exe", "/d/a.exe"), (Shortcuts.PreferredTarget("/i/a.exe", true, "/d/a.exe"), Shortcuts.PreferredTarget("/i/a.exe", false, "/d/a.exe")));
        Assert.False(Shortcuts.SamePath("/a", "/b"));
    }

    [Fact]
    public void SelfUpdate_reads_a_feed_only_with_a_version_a_checksum_and_an_allowed_download()
    {
        const string feed = "http://127.0.0.1:5000/launcher.json";
        var sha = new string('a', 64);
        // Under the built-in FeedUrl an https download on the launcher site passes and the http
        // one does not. Under a loopback feed, http on that same host and port passes. Another
        // host fails under either feed.
        Assert.True(SelfUpdate.IsAllowedDownload("https://launcher-site.example/MidgardPlusLauncher.exe", SelfUpdate.FeedUrl));
        Assert.True(SelfUpdate.IsAllowedDownload("http://127.0.0.1:5000/MidgardPlusLauncher.exe", feed));
        Assert.False(SelfUpdate.IsAllowedDownload("http://launcher-site.example/MidgardPlusLauncher.exe", SelfUpdate.FeedUrl));
        Assert.False(SelfUpdate.IsAllowedDownload("https://elsewhere.example/x.exe", SelfUpdate.FeedUrl));
        Assert.False(SelfUpdate.IsAllowedDownload("https://elsewhere.example/x.exe", feed));

        // An upper-case checksum is accepted and comes back lower-case, and the notes pass through
        // unchanged.
        var release = SelfUpdate.Parse($$"""{"version":"1.6.0","sha256":"{{sha.ToUpperInvariant()}}","url":"http://127.0.0.1:5000/x.exe","notes":"n","published":"2026-12-01"}""", feed)!;
        Assert.Equal(("1.6.0", sha, "n"), (release.Version, release.Sha256, release.Notes));
        // Parse returns null for a non-numeric version, a checksum containing a non-hex character,
        // a download from a host that is not allowed, or text that is not JSON.
        Assert.Null(SelfUpdate.Parse($$"""{"version":"new","sha256":"{{sha}}","url":"http://127.0.0.1:5000/x.exe"}""", feed));
        Assert.Null(SelfUpdate.Parse($$"""{"version":"1.6.0","sha256":"{{sha[1..]}}z","url":"http://127.0.0.1:5000/x.exe"}""", feed));
        Assert.Null(SelfUpdate.Parse($$"""{"version":"1.6.0","sha256":"{{sha}}","url":"https://elsewhere.example/x.exe"}""", feed));
        Assert.Null(SelfUpdate.Parse("nope", feed));
    }

    [Fact]
    public async Task SelfUpdate_swaps_files_installs_a_verified_copy_and_cleans_up_leftovers()
    {
        var dir = TestData.Folder();
        var current = TestData.Write(dir, "MidgardPlusLauncher.exe", "v1");
        var downloaded = TestData.Write(dir, SelfUpdate.NewName, "v2");
        // Sha256Of gives the lower-case hex SHA-256 of the file's bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData("v2"u8)).ToLowerInvariant(), SelfUpdate.Sha256Of(downloaded));

        // Swap puts the downloaded content at the current path, keeps the previous content under
        // OldName, and removes the downloaded file.
        SelfUpdate.Swap(current, downloaded);
        Assert.Equal(("v2", "v1", false), (File.ReadAllText(current), File.ReadAllText(Path.Combine(dir, SelfUpdate.OldName)), File.Exists(downloaded)));

        var installed = Path.Combine(TestData.Folder(), "app", "MidgardPlusLauncher.exe");
        // InstallCopy creates the missing app folder. The second call overwrites an existing
        // install with the new content.
        SelfUpdate.InstallCopy(current, installed);
        Assert.Equal("v2", File.ReadAllText(installed));
        File.WriteAllText(current, "v3");
        SelfUpdate.InstallCopy(current, installed);
        Assert.Equal("v3", File.ReadAllText(installed));

        // CleanUpAsync removes the OldName leftover beside the given exe, so only the exe remains.
        await SelfUpdate.CleanUpAsync(current);
        Assert.Equal(new[] { "MidgardPlusLauncher.exe" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void SingleInstance_decides_who_opens_a_window_and_names_the_lock_per_user()
    {
        // With no other instance running, the launcher opens its window. When another instance is
        // running, a plain start hands over to it and an --updated-from start waits, then opens.
        // --update-launcher still opens, and it is recognised after trimming and ignoring case.
        Assert.Equal(StartDecision.Open, SingleInstance.Decide([], anotherIsRunning: false));
        Assert.Equal(StartDecision.HandOver, SingleInstance.Decide([], anotherIsRunning: true));
        Assert.Equal(StartDecision.WaitThenOpen, SingleInstance.Decide(["--updated-from", "1.5.0"], anotherIsRunning: true));
        Assert.Equal(StartDecision.Open, SingleInstance.Decide([" --UPDATE-LAUNCHER "], anotherIsRunning: true));
        // --install-app opens no window. --moved-from counts as a restart hand-over but --updated
        // does not.
        Assert.False(SingleInstance.OpensAWindow(["--install-app"]));
        Assert.True(SingleInstance.IsRestartHandover(["--moved-from", "x"]) && !SingleInstance.IsRestartHandover(["--updated"]));
        // The mutex name comes from the user id after trimming and ignoring case, so different ids
        // get different locks. It is always NamePrefix plus 16 characters, even for an empty id.
        Assert.Equal(SingleInstance.MutexName("S-1-5-21"), SingleInstance.MutexName(" s-1-5-21 "));
        Assert.NotEqual(SingleInstance.MutexName("S-1-5-21"), SingleInstance.MutexName("S-1-5-22"));
        Assert.StartsWith(SingleInstance.NamePrefix, SingleInstance.MutexName(""));
        Assert.Equal(SingleInstance.NamePrefix.Length + 16, SingleInstance.MutexName("x").Length);
    }

    [Fact]
    public async Task Support_thanks_once_a_version_never_for_latest_or_unknown_and_falls_back_to_its_cache()
    {
        // A random version makes sure no earlier thank-you mark exists for it.
        var version = "9.9." + Guid.NewGuid().GetHashCode();
        Assert.True(Support.ShouldThank(version));
        Support.MarkThanked(version);
        Assert.False(Support.ShouldThank(version));
        // "latest", "unknown" and blank versions are not thanked.
        Assert.False(Support.ShouldThank("latest") || Support.ShouldThank("unknown") || Support.ShouldThank(" "));

        // This data-folder copy is what FetchSupportersAsync returns in this test.
        TestData.Write(LauncherCopies.DataDir, "supporters.json", """{"goal":{"current":3,"target":10,"text":"Server"},"supporters":[{"name":"Ada"}]}""");
        var feed = (await Support.FetchSupportersAsync())!;
        Assert.Equal(("Ada", 10.0), (feed.Supporters.Single().Name, feed.Goal!.Target));

        TestData.Unpublish();
        // The site copy uses a different supporter name than the cached one, so the assertion
        // below shows which source was read.
        TestData.Write(TestData.Sites, "supporters.json", """{"goal":{"current":3,"target":10,"text":"Server"},"supporters":[{"name":"Astrid"}]}""");
        TestData.Write(TestData.Sites, "stats.php", """{"modDownloads":1200,"likes":7}""");
        await OnTheStandIn(async () =>
        {
            Assert.Equal("Astrid", (await Support.FetchSupportersAsync())!.Supporters.Single().Name);
            var stats = (await Support.FetchStatsAsync())!;
            Assert.Equal((1200L, 7L), (stats.ModDownloads, stats.Likes));
        });
    }

    // With the site's reads pointed at the stand-in (stubs/Sites).
    static async Task OnTheStandIn(Func<Task> reads)
    {
        // For the duration of the reads, the site override takes the value of the mod installer's
        // override variable. The finally clears it so that a failing read cannot leave later tests
        // using it.
        Environment.SetEnvironmentVariable(Support.SiteOverrideVariable, Environment.GetEnvironmentVariable(ModInstaller.ThunderstoreOverrideVariable));
        try { await reads(); }
        finally { Environment.SetEnvironmentVariable(Support.SiteOverrideVariable, null); }
    }

    [Fact]
    public async Task KnownConflicts_fall_back_to_the_cached_feed_when_the_network_does_not_answer()
    {
        // RefreshAsync picks up the data-folder rules and adds them to BuiltIn, so the total grows
        // by exactly one.
        TestData.Write(LauncherCopies.DataDir, "conflicts.json", """{"rules":[{"a":"Cached-One","b":"Cached-Two","why":"w","fix":"f"}]}""");
        await KnownConflicts.RefreshAsync();
        Assert.Contains(KnownConflicts.Rules, r => r.A == "Cached-One" && r.B == "Cached-Two");
        Assert.Equal(KnownConflicts.BuiltIn.Count + 1, KnownConflicts.Rules.Count);

        TestData.Unpublish();
        TestData.Write(TestData.Sites, "conflicts.json", """{"rules":[{"a":"Some-One","b":"Some-Two","why":"Both move the map.","fix":"Keep one."}]}""");
        // The two mods installed below match the site's rule, so Find reports one hit with rule
        // side a as First and side b as Second.
        await OnTheStandIn(() => KnownConflicts.RefreshAsync());
        var game = TestData.Folder("game");
        var zip = TestData.Zip(Path.Combine(TestData.Folder(), "m.zip"), ("plugins/A.dll", "a"));
        OtherModInstaller.InstallFromZip(game, "Some-One", "1.0.0", zip);
        OtherModInstaller.InstallFromZip(game, "Some-Two", "1.0.0", zip);
        var hit = Assert.Single(KnownConflicts.Find(PluginScan.Scan(game)));
        Assert.Equal(("Some-One", "Some-Two", "Both move the map."), (hit.First.FullName, hit.Second.FullName, hit.Rule.Why));
    }

    [Fact]
    public void TourSteps_plan_the_full_tour_nothing_or_only_the_newer_steps()
    {
        // Each step records the version it was added in, and step c has no page.
        var steps = new[] { new TourStep("a", "home", "", "", "", "1.5.13"), new TourStep("b", "home", "", "", "", "1.5.16"), new TourStep("c", "", "", "", "", "1.6.0") };
        // No seen version gives the full tour, and having seen the current version gives none.
        // Coming from 1.5.13 gives only steps newer than 1.5.13 and not newer than 1.5.16: step b,
        // but not a or c.
        Assert.Equal(TourKind.Full, TourSteps.Plan(steps, null, "1.5.16").Kind);
        Assert.Equal(TourKind.None, TourSteps.Plan(steps, "1.5.16", "1.5.16").Kind);
        var update = TourSteps.Plan(steps, "1.5.13", "1.5.16");
        Assert.Equal((TourKind.WhatsNew, "b"), (update.Kind, Assert.Single(update.Steps).Id));
        // No step was added between these two versions, so there is no tour.
        Assert.Equal(TourKind.None, TourSteps.Plan(steps, "1.5.15.9", "1.5.15.9.1").Kind);
        // The real step list must include at least one step added in the current app version.
        Assert.Contains(TourSteps.All, s => s.AddedIn == AppRegistration.Version);
    }

    [Fact]
    public void TourSteps_ForPage_gives_a_pages_own_steps_building_adds_Save_and_other_pages_the_general_ones()
    {
        var home = TourSteps.ForPage(TourPages.Home);
        Assert.NotEmpty(home);
        Assert.All(home, s => Assert.Equal(TourPages.Home, s.Page));
        // The building page's steps end with the save-reset step.
        Assert.Equal("save-reset", TourSteps.ForPage(TourPages.Building)[^1].Id);
        // An unknown page gets the general steps, whose Page is empty.
        var general = TourSteps.ForPage("nowhere");
        Assert.NotEmpty(general);
        Assert.All(general, s => Assert.Equal("", s.Page));

        // ParseTargets splits alternatives on "|", targets within one alternative on "+", and kind
        // from value on ":". A target with no colon gets an empty value.
        Assert.Equal(new List<List<(string, string)>> { new() { ("nav", "building"), ("card", "*") }, new() { ("heading", "") } },
            TourSteps.ParseTargets("nav:building+card:*|heading"));
    }

    [Fact]
    public void GameLauncher_refuses_a_server_only_folder()
    {
        var server = TestData.Folder();
        TestData.Write(server, "valheim_server.exe");
        // A folder holding only valheim_server.exe makes Play throw InvalidOperationException
        // instead of launching.
        Assert.StartsWith("This is a dedicated server folder.", Assert.Throws<InvalidOperationException>(() => GameLauncher.Play(server)).Message);
    }
}
