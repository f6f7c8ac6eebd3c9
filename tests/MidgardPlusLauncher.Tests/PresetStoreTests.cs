/*
 * Checks saved presets, the undo stack and settings locks, each stored as JSON under a folder id.
 * Entries() gives four settings in two sections, each with Value, DefaultValue and OriginalValue
 * equal. Tests change Value to create differences, and they write broken store files to check that
 * a store that cannot be read is left as it was.
 */
namespace MidgardPlusLauncher.Tests;

public class PresetStoreTests
{
    static ConfigEntry E(string section, string key, string type, string value) =>
        new() { Section = section, Key = key, TypeName = type, DefaultValue = value, Value = value, OriginalValue = value };

    static List<ConfigEntry> Entries() =>
        [E("1 - A", "Speed multiplier", "Single", "2"), E("1 - A", "Compass", "Boolean", "false"), E("2 - B", "Open", "KeyboardShortcut", "F1"), E("2 - B", "Walls", "Boolean", "true")];

    [Fact]
    public void Save_cleans_the_name_overwrites_by_name_and_refuses_past_the_limit()
    {
        var store = Path.Combine(TestData.Folder(), "presets.json");
        // This id is written with a trailing slash. It is looked up later without one and still
        // matches.
        var id = PresetStore.FolderId("/games/valheim/");
        var p = PresetStore.Snapshot("  My\tfast   one ", Entries(), "1.5.0", DateTime.Now);
        Assert.Equal("My fast one", p.Name);
        // The keybind "Open" is left out of Knew. Values leaves out Compass even though Knew lists
        // it.
        Assert.Equal(new[] { "Speed multiplier", "Compass", "Walls" }, p.Knew);
        Assert.Equal(new Dictionary<string, string> { ["Speed multiplier"] = "2", ["Walls"] = "true" }, p.Values);

        Assert.True(PresetStore.Save(id, p, store));
        // The same name in different case overwrites, so one preset stays and it carries the newer
        // version.
        Assert.True(PresetStore.Save(id, PresetStore.Snapshot("my FAST one", Entries().Take(1), "1.5.1", DateTime.Now), store));
        Assert.Equal("1.5.1", Assert.Single(PresetStore.List(id, store)).ModVersion);
        Assert.True(PresetStore.Exists(PresetStore.FolderId("/games/valheim"), "MY FAST ONE", store));
        Assert.Empty(PresetStore.List("folder:other", store));

        // One preset already exists, so the loop fills the store exactly to PresetLimit.
        for (int i = 1; i < PresetStore.PresetLimit; i++) Assert.True(PresetStore.Save(id, new SavedPreset { Name = "P" + i }, store));
        Assert.True(PresetStore.IsFull(id, store));
        Assert.False(PresetStore.Save(id, new SavedPreset { Name = "One more" }, store));
        Assert.Equal("no room for another preset", PresetStore.LastSaveError);
        // Overwriting a name that already exists still works when the store is full. A name that
        // is only whitespace is refused.
        Assert.True(PresetStore.Save(id, new SavedPreset { Name = "P1" }, store));
        Assert.False(PresetStore.Save(id, new SavedPreset { Name = " \t " }, store));

        // The null entry and the other folder's preset are both in the file. Saving keeps "Theirs"
        // and lists no null.
        File.WriteAllText(store, """{"folder:other": {"presets": [null, {"name": "Theirs"}]}}""");
        Assert.True(PresetStore.Save(id, new SavedPreset { Name = "Mine" }, store));
        Assert.Equal("Theirs", Assert.Single(PresetStore.List("folder:other", store)).Name);
        File.WriteAllText(store, "{ not json");
        // The store cannot be parsed, so the save fails and the file keeps its old text.
        Assert.False(PresetStore.Save(id, new SavedPreset { Name = "Mine" }, store));
        Assert.Equal("{ not json", File.ReadAllText(store));
    }

    [Fact]
    public void Plan_lists_the_changes_what_came_since_and_what_is_gone_and_Apply_makes_it_active()
    {
        var preset = PresetStore.Snapshot("p", Entries(), "1", DateTime.Now);
        preset.Values["Removed setting"] = "5";
        var now = Entries();
        now[0].Value = "3";
        now[1].Value = "true";
        now.Add(E("3 - C", "Brand new", "Boolean", "true"));

        var plan = PresetStore.Plan(preset, now);

        // Each change is section, key, current value, preset value. The unknown "Removed setting"
        // is reported as Gone, not as a change.
        Assert.Equal(new[] { new PresetChange("1 - A", "Speed multiplier", "3", "2"), new PresetChange("1 - A", "Compass", "true", "false") }, plan.Changes);
        Assert.Equal("Brand new", Assert.Single(plan.AddedSince).Key);
        Assert.Equal(new[] { "Removed setting" }, plan.Gone);
        Assert.False(PresetStore.IsActive(preset, now));
        Assert.Equal(2, PresetStore.Apply(preset, now));
        Assert.True(PresetStore.IsActive(preset, now));
        Assert.Equal("true", now[^1].Value);
        // Counts follow the given section order. Section 1 - A counts only Speed multiplier, since
        // Compass has no saved value.
        Assert.Equal(new[] { new SectionCount("2 - B", 1), new SectionCount("1 - A", 1) }, PresetStore.BySection(preset, now, new[] { "2 - B", "1 - A" }));
    }

    [Fact]
    public void Undo_is_taken_pushed_restored_and_popped_keeping_the_last_five()
    {
        var store = Path.Combine(TestData.Folder(), "presets.json");
        var entries = Entries();
        Assert.Null(PresetStore.LatestUndo("x", store));
        // The loop pushes UndoLimit + 1 snapshots, so the oldest one must be dropped.
        for (int i = 0; i <= PresetStore.UndoLimit; i++)
        {
            entries[0].Value = i.ToString();
            Assert.True(PresetStore.PushUndo("x", PresetStore.TakeUndo("before " + i, entries, DateTime.Now), store));
        }
        entries[0].Value = "9";

        var latest = PresetStore.LatestUndo("x", store)!;
        Assert.Equal("before 5", latest.Name);
        Assert.False(latest.Values.ContainsKey("Open"));
        // Only Speed multiplier differs, from 9 back to 5, so one setting is restored. The keybind
        // is not part of undo.
        Assert.Equal(1, PresetStore.Restore(latest, entries));
        Assert.Equal("5", entries[0].Value);
        // Exactly UndoLimit pops succeed before the stack is empty.
        for (int i = 0; i < PresetStore.UndoLimit; i++) Assert.True(PresetStore.PopUndo("x", store));
        Assert.False(PresetStore.PopUndo("x", store));
    }

    [Fact]
    public void Rename_refuses_a_taken_name_and_Delete_removes_by_name()
    {
        var store = Path.Combine(TestData.Folder(), "presets.json");
        PresetStore.Save("x", new SavedPreset { Name = "One" }, store);
        PresetStore.Save("x", new SavedPreset { Name = "Two" }, store);

        // "two" clashes with "Two" regardless of case. The failed rename leaves its reason in
        // LastSaveError.
        Assert.False(PresetStore.Rename("x", "One", "two", store));
        Assert.Equal("that name is taken", PresetStore.LastSaveError);
        Assert.True(PresetStore.Rename("x", "one", "Three", store));
        // The renamed preset keeps its place ahead of "Two".
        Assert.Equal(new[] { "Three", "Two" }, PresetStore.List("x", store).Select(p => p.Name));
        Assert.True(PresetStore.Delete("x", "THREE", store));
        Assert.False(PresetStore.Delete("x", "Three", store));
        Assert.Equal("Two", Assert.Single(PresetStore.List("x", store)).Name);
    }

    [Fact]
    public void Settings_lock_snapshots_lists_changes_and_what_came_since_and_restores()
    {
        var store = Path.Combine(TestData.Folder(), "locks.json");
        var id = SettingsLocks.FolderId("/games/valheim");
        var pinned = SettingsLocks.Snapshot(Entries(), "1.5.0", DateTime.Now);
        Assert.False(pinned.Values.ContainsKey("Open"));
        SettingsLocks.Save(id, pinned, store);

        var now = Entries();
        now[0].Value = "4";
        // The keybind changes too, but it is not locked, so only the speed change is reported.
        now[2].Value = "F2";
        now.Add(E("3 - C", "Brand new", "Boolean", "true"));
        // The lock saved under SettingsLocks' id loads under PresetStore's id for the same path
        // with a trailing slash.
        var locked = SettingsLocks.Load(PresetStore.FolderId("/games/valheim/"), store)!;

        Assert.Equal(new LockedChange("1 - A", "Speed multiplier", "2", "4"), Assert.Single(SettingsLocks.Changes(locked, now)));
        Assert.Equal("Brand new", Assert.Single(SettingsLocks.AddedSince(locked, now)).Key);
        var copies = SettingsLocks.ForRestore(locked, now);
        // ForRestore returns copies holding the locked value and leaves the live entry at "4".
        Assert.Equal(("2", "4"), (Assert.Single(copies).Value, now[0].Value));
        Assert.Equal(1, SettingsLocks.Restore(locked, now));
        Assert.Empty(SettingsLocks.Changes(locked, now));

        Assert.True(SettingsLocks.Forget(id, store));
        Assert.Null(SettingsLocks.Load(id, store));
        Assert.False(SettingsLocks.Forget(id, store));

        // One entry is not an object, so Load gives null even for the well-formed "other".
        File.WriteAllText(store, "{\"other\": {\"values\": {\"a\": \"1\"}}, \"broken\": 5}");
        Assert.Null(SettingsLocks.Load("other", store));
        Assert.ThrowsAny<Exception>(() => SettingsLocks.Save(id, pinned, store));
        Assert.ThrowsAny<Exception>(() => SettingsLocks.Forget("other", store));
        // Save and Forget both throw on that file and leave its text as it was.
        Assert.EndsWith("\"broken\": 5}", File.ReadAllText(store));
    }
}
