/*
 * Checks that Lang answers in the session language: T fills a keyed message, Or returns its
 * fallback for an unknown key, Has reports whether a key exists, and S translates an English
 * sentence by its own text. Russian checks run inside InRussian, and the English assertions around
 * them show what the default session gives. The tests also check that the English and Russian
 * tables hold the same keys and that helpers in other classes build their text through Lang.
 */
namespace MidgardPlusLauncher.Tests;

public class LangTests
{
    // Runs the check in Russian and puts English back afterwards.
    static void InRussian(Action check)
    {
        // The session language is shared by every later Lang call. The finally puts English back
        // even when the check throws, so a failing assertion cannot leave the following tests
        // reading Russian.
        Lang.UseForThisSession(Lang.Russian);
        try { check(); }
        finally { Lang.UseForThisSession(Lang.English); }
    }

    [Fact]
    public void T_and_Or_answer_in_the_language_in_effect_and_Or_falls_back()
    {
        // The argument "boom" is inserted after "did not finish: " in the English message.
        Assert.Equal("The install did not finish: boom\n\nNothing half-done was left in the game folder. Check your connection and try again.", Lang.T("dlg.installFailed", "boom"));
        Assert.Equal("installing", Lang.Or("doing.installing", "x"));
        Assert.Equal("fallback", Lang.Or("doing.nothing", "fallback"));
        Assert.True(Lang.Has("busy.installing") && !Lang.Has("busy.nothing"));
        InRussian(() =>
        {
            Assert.StartsWith("Установка не завершилась: boom", Lang.T("dlg.installFailed", "boom"));
            Assert.Equal("установкой", Lang.Or("doing.installing", "x"));
            Assert.Equal("fallback", Lang.Or("doing.nothing", "fallback"));
            // S looks up by the English sentence itself rather than by a key.
            Assert.Equal("Установка MidgardPlus", Lang.S("Installing MidgardPlus"));
        });
    }

    [Fact]
    public void Every_key_has_English_and_Russian()
    {
        // Sorting both key lists makes the comparison ignore insertion order, so any key that
        // exists in only one language fails here.
        Assert.Equal(Lang.En.Keys.Order(), Lang.Ru.Keys.Order());
        // Every value in Shortcuts.AllPlaces needs a shortcut.place.<name> key for the texts that
        // name places.
        foreach (var place in Shortcuts.AllPlaces) Assert.True(Lang.Has("shortcut.place." + place));
    }

    [Fact]
    public void S_translates_feature_texts_and_scope_words_in_russian()
    {
        // Single throws unless exactly one catalog feature has this id.
        var feature = FeatureCatalog.All.Single(f => f.Id == "skip-intro");
        InRussian(() =>
        {
            Assert.Equal(feature.LineRu, Lang.S(feature.LineEn));
            Assert.Equal(feature.NameRu, Lang.S(feature.NameEn));
            Assert.Equal(FeatureCatalog.GroupsRu[0], Lang.S(FeatureCatalog.Groups[0]));
            // ChipText puts the count in parentheses after the scope's text.
            Assert.Equal("Как на сервере (3)", SettingScopes.ChipText(ScopeFilter.FollowsServer, 3));
            // A group with an empty name is shown under the catch-all "other settings" text.
            Assert.Equal("Другие настройки", SettingScopes.GroupName(new SettingGroup("", false, [])));
        });
        // Back in English, S returns the English line unchanged.
        Assert.Equal(feature.LineEn, Lang.S(feature.LineEn));
    }

    [Fact]
    public void SettingDescription_is_russian_for_a_built_in_setting_and_english_for_an_unknown_key()
    {
        var builtIn = SettingSchema.Build().First(e => e.Key == "Skip intro");
        InRussian(() =>
        {
            Assert.Equal(FeatureCatalog.All.Single(f => f.Key == "Skip intro").LineRu, Lang.SettingDescription(builtIn.Key, builtIn.Description));
            Assert.Equal("Mine.", Lang.SettingDescription("Not a MidgardPlus setting", "Mine."));
        });
        Assert.Equal(builtIn.Description, Lang.SettingDescription(builtIn.Key, builtIn.Description));
        Assert.Equal(SettingSchema.Build().Select(e => e.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count(), Lang.SettingsRu.Count);
    }

    [Fact]
    public void The_windows_sentences_come_out_in_russian_and_an_unknown_one_in_english()
    {
        var card = new TourRun(TourSteps.Plan(TourSteps.All, null, AppRegistration.Version), AppRegistration.Version, Path.Combine(TestData.Folder(), "state.json"));
        var relaxed = Preset.All().Single(p => p.Name == "Relaxed");
        InRussian(() =>
        {
            Assert.Equal(("Главная", "Сохранить"), (Lang.S("Home"), Lang.S("Save")));
            // The {0} placeholder is filled inside the translated sentence.
            Assert.Equal("Удалён Some-Mod.", Lang.S("Removed {0}.", "Some-Mod"));
            // Count chooses among three Russian plural forms: 1 takes one form, 2 another and 5 a
            // third.
            Assert.Equal(new[] { "1 настройка", "2 настройки", "5 настроек" }, new[] { 1, 2, 5 }.Select(n => Lang.Count(n, "{0} setting", "{0} settings")));
            Assert.Equal(("Вводный тур", "Добро пожаловать в лаунчер"), (TourCard.From(card).Label, TourCard.From(card).Title));
            Assert.Equal("Расслабленно", Lang.S(relaxed.Name));
            // A sentence with no Russian entry comes back in English with its argument still
            // filled in.
            Assert.Equal("No entry for 3 here.", Lang.S("No entry for {0} here.", 3));
        });
    }

    [Fact]
    public void Summary_names_the_shortcut_places_in_the_language_in_effect()
    {
        Assert.Equal("Cleaned up 1 old launcher copy and fixed your Start menu and desktop shortcuts.",
            LauncherCopies.Summary(1, [ShortcutPlace.StartMenu, ShortcutPlace.Desktop]));
        // Summary names the shortcut places through Lang, so in Russian the Start menu appears
        // under its Russian name.
        InRussian(() => Assert.Contains("меню «Пуск»", LauncherCopies.Summary(0, [ShortcutPlace.StartMenu])));
    }
}
