/*
 * Tests small helpers that keep choices between sessions: the setup quiz, the side and folder
 * store, settings-view choices, the tour, the language, and package references. Each test that
 * writes passes its own path under a TestData folder, so the stores never touch each other.
 */
namespace MidgardPlusLauncher.Tests;

public class StoreTests
{
    [Fact]
    public void SetupQuiz_applies_the_values_of_the_picked_answers_by_key()
    {
        var entries = new[] { new ConfigEntry { Key = "Guilds", Value = "false" }, new ConfigEntry { Key = "Day length in seconds", Value = "1800" } };
        // The answer is upper case and one question is unknown; neither stops the answers from
        // being applied.
        var picked = new Dictionary<string, string> { ["who"] = "SERVER", ["nonsense"] = "x" };

        // Looking up "guilds" in lower case finds the value meant for the Guilds entry.
        Assert.Equal("true", SetupQuiz.Decide(picked)["guilds"]);
        // Both entries are set: Guilds to true and the day length from 1800 to 2400.
        Assert.Equal(2, SetupQuiz.ApplyTo(entries, picked));
        Assert.Equal(("true", "2400"), (entries[0].Value, entries[1].Value));
        // Answering "alone" decides no values.
        Assert.Empty(SetupQuiz.Decide(new Dictionary<string, string> { ["who"] = "alone" }));
        Assert.Equal("1", SetupQuiz.Decide(new Dictionary<string, string> { ["fights"] = "same" })["Skill loss on death multiplier"]);
    }

    [Fact]
    public void SideStore_keeps_the_side_and_folders_and_picks_a_folder_that_fits_the_side()
    {
        var path = Path.Combine(TestData.Folder(), "sides.json");
        var store = SideStore.Load(path);
        // A missing file gives the player side.
        Assert.Equal(LauncherSide.Player, store.Current);
        // The side is set as a string and read back through Current.
        store.Side = "Server";
        store.Remember(LauncherSide.Server, "/srv/v");
        store.Save(path);
        var back = SideStore.Load(path);
        Assert.Equal((LauncherSide.Server, "/srv/v", (string?)null), (back.Current, back.ServerFolder, back.PlayerFolder));

        Func<string, bool> client = d => d.EndsWith("game"), server = d => d.EndsWith("srv");
        // The current folder is a client folder, so the first candidate that fits the server side
        // is chosen.
        Assert.Equal("/a/srv", SideStore.FolderFor(LauncherSide.Server, "/a/game", new[] { "/b/game", "/a/srv" }, client, server));
        // The current folder already fits the player side, so it is kept.
        Assert.Equal("/c/game", SideStore.FolderFor(LauncherSide.Player, "/c/game", new[] { "/b/game" }, client, server));
        // No current folder and no fitting candidate gives null.
        Assert.Null(SideStore.FolderFor(LauncherSide.Player, null, new[] { "/a/srv" }, client, server));
        File.WriteAllText(path, "{broken");
        // A file that is not valid JSON falls back to the player side instead of throwing.
        Assert.Equal(LauncherSide.Player, SideStore.Load(path).Current);
    }

    [Fact]
    public void SettingsView_keeps_each_choice_in_the_store_without_touching_the_others()
    {
        var store = Path.Combine(TestData.Folder(), "state.json");
        Assert.Equal(ScopeFilter.All, SettingsView.LoadScope(SettingsView.ScopeKey, store));
        SettingsView.SaveScope(SettingsView.ScopeKey, ScopeFilter.Keys, store);
        SettingsView.SaveSimple(true, store);
        SettingsView.SaveModsCollapsed(true, store);
        Assert.Equal(ScopeFilter.Keys, SettingsView.LoadScope(SettingsView.ScopeKey, store));
        // Saving under ScopeKey leaves FeatureScopeKey at its default.
        Assert.Equal(ScopeFilter.All, SettingsView.LoadScope(SettingsView.FeatureScopeKey, store));
        Assert.True(SettingsView.LoadSimple(store) && SettingsView.LoadModsCollapsed(store));
    }

    [Fact]
    public void TourRun_moves_through_the_steps_and_marks_a_full_tour_seen_once_but_never_a_page_tour()
    {
        var store = Path.Combine(TestData.Folder(), "state.json");
        var steps = new[] { new TourStep("a", "", "", "A", "", "1.0"), new TourStep("b", "", "", "B", "", "1.0") };
        var run = new TourRun(new TourPlan(TourKind.Full, steps), "1.5.16", store);

        // On the first step there is nothing to go back to.
        Assert.False(run.Back());
        Assert.True(run.Next());
        Assert.Equal(("2 of 2", true), (run.Counter, run.IsLast));
        Assert.True(run.Back());
        // Moving between steps marks nothing as seen.
        Assert.Null(TourState.SeenVersion(store));
        run.Next();
        // Next past the last step ends the tour, which marks the launcher version as seen.
        Assert.False(run.Next());
        Assert.True(run.Ended);
        Assert.Equal("1.5.16", TourState.SeenVersion(store));
        TourState.MarkSeen("0.1", store);
        // Skipping a tour that has already ended does not mark it again, so "0.1" stays.
        run.Skip();
        Assert.Equal("0.1", TourState.SeenVersion(store));

        var page = new TourRun(new TourPlan(TourKind.Page, steps), "1.5.16", store);
        // A page tour never marks the version, even when skipped.
        page.Skip();
        Assert.Equal("0.1", TourState.SeenVersion(store));
    }

    [Fact]
    public void Lang_keeps_the_saved_choice_over_the_system_language_and_counts_in_russian()
    {
        var store = Path.Combine(TestData.Folder(), "state.json");
        // With nothing saved, the system language is used when it is Russian, and German falls
        // back to English.
        Assert.Equal("ru", Lang.Read(store, "ru"));
        Assert.Equal("en", Lang.Read(store, "de"));
        try
        {
            // The upper-case code is accepted and saved.
            Assert.True(Lang.Set("RU", store));
            Assert.Equal("ru", Lang.Read(store, "en"));
            // Russian counts: 21 is one, 3 is few, and 12 and 5 are many.
            Assert.Equal(("one", "few", "many", "many", "one"), (Lang.PluralForm("ru", 21), Lang.PluralForm("ru", 3), Lang.PluralForm("ru", 12), Lang.PluralForm("ru", 5), Lang.PluralForm("en", 1)));
            // Count uses the Russian text and picks the form by number: few for 22 and many for
            // 11.
            Assert.Equal("22 проблемы", Lang.Count(22, "{0} problem", "{0} problems"));
            Assert.Equal("11 проблем", Lang.Count(11, "{0} problem", "{0} problems"));
        }
        finally { Lang.UseForThisSession("en"); }
        Assert.Equal("1 problem", Lang.Count(1, "{0} problem", "{0} problems"));
    }

    [Fact]
    public void PackageRef_parses_namespace_name_and_version()
    {
        // Spaces around the text are trimmed, and the last two dashes split off the name and the
        // version.
        Assert.Equal(new PackageRef("denikson", "BepInExPack_Valheim", "5.4.2202"), PackageRef.Parse(" denikson-BepInExPack_Valheim-5.4.2202 "));
        // Dashes before the name stay in the full name.
        Assert.Equal("Some-Team-Mod", PackageRef.Parse("Some-Team-Mod-1.0")!.FullName);
        // Two parts are too few, a non-numeric version is refused, and null gives null.
        Assert.Null(PackageRef.Parse("Mod-1.0"));
        Assert.Null(PackageRef.Parse("A-Mod-latest"));
        Assert.Null(PackageRef.Parse(null));
    }
}
