/*
 * Unit tests for reading the mod's settings list, rewriting and recording the settings lock, and
 * the free-text setting search, using in-memory JSON or files under TestData folders and no
 * servers.
 */
namespace MidgardPlusLauncher.Tests;

public class SettingsListTests
{
    [Fact]
    public void SettingsFile_Parse_reads_ranges_and_choices_out_of_a_description_loose_values_and_drops_duplicates()
    {
        // Speed's default "1.50f" and its description, which is the source text of a
        // ConfigDescription with an escaped quote and a float range, must come out as plain
        // values. The lower-case "speed" repeats a key and "Nameless" has an empty section, so
        // only two of the four entries survive.
        var json = """
            {"version":"1.4.0","settings":[
              {"section":"1 - A","key":"Speed","type":"Single","default":"1.50f",
               "description":"new ConfigDescription(\"Fast \\\"very\\\".\", new AcceptableValueRange<float>(0.5f, 4f))",
               "vanilla":1,"synced":"true","scope":"server","simple":true},
              {"section":"1 - A","key":"Mode","type":"String","default":"Off",
               "description":"new ConfigDescription(\"Pick.\", new AcceptableValueList<string>(\"Off\", \"On\"))"},
              {"section":"1 - A","key":"speed","type":"Single","default":"9"},
              {"section":"","key":"Nameless","type":"Int32","default":"1"}
            ]}
            """;
        var loaded = SettingsFile.Parse(json)!;

        Assert.Equal("1.4.0", loaded.ModVersion);
        Assert.Equal(2, loaded.Entries.Count);
        var speed = loaded.Entries[0];
        // "1.50f" becomes "1.5", the escaped quotes are unescaped, and the range 0.5f to 4f
        // becomes Min 0.5 and Max 4.
        Assert.Equal(("1.5", "Fast \"very\".", 0.5, 4.0), (speed.Value, speed.Description, speed.Min!.Value, speed.Max!.Value));
        // The number 1 becomes the string "1" and the string "true" becomes the boolean true.
        Assert.Equal(("1", true, "server", true), (speed.VanillaValue, speed.Synced, speed.Scope, speed.Simple));
        Assert.Equal(new[] { "Off", "On" }, loaded.Entries[1].Choices);
        Assert.Equal("Pick.", loaded.Entries[1].Description);

        // A settings object instead of an array, an empty array, text that is not JSON and a
        // missing file all give null rather than an empty list.
        Assert.Null(SettingsFile.Parse("""{"settings":{}}"""));
        Assert.Null(SettingsFile.Parse("""{"settings":[]}"""));
        Assert.Null(SettingsFile.Parse("not json"));
        Assert.Null(SettingsFile.Load(Path.Combine(TestData.Folder(), "missing.json")));
    }

    [Fact]
    public void SettingsLockFile_Rewrite_replaces_only_differing_settings_and_keeps_other_fields()
    {
        var json = """{"version":"2.0","note":{"a":1},"settings":{"S/A":"1","S/B":"x"}}""";
        // S/A differs from the lock's "1", S/B matches, and S/C is not in the lock at all.
        var written = new Dictionary<string, string> { ["S/A"] = "5", ["S/B"] = "x", ["S/C"] = "9" };

        var text = SettingsLockFile.Rewrite(json, written, out var updated, out var version)!;

        // Only S/A counts as updated: S/B already matches and S/C is not added, as checked below.
        Assert.Equal((1, "2.0"), (updated, version));
        using var doc = System.Text.Json.JsonDocument.Parse(text);
        Assert.Equal("5", doc.RootElement.GetProperty("settings").GetProperty("S/A").GetString());
        Assert.False(doc.RootElement.GetProperty("settings").TryGetProperty("S/C", out _));
        Assert.Equal(1, doc.RootElement.GetProperty("note").GetProperty("a").GetInt32());
        // A root that is not a JSON object gives null.
        Assert.Null(SettingsLockFile.Rewrite("[1]", written, out _, out _));
    }

    [Fact]
    public void SettingsLockFile_Record_says_how_each_case_went()
    {
        var dir = TestData.Folder();
        var cfg = Path.Combine(dir, SettingsLockFile.ConfigName);
        var lockPath = Path.Combine(dir, SettingsLockFile.FileName);
        var set = new Dictionary<string, string> { ["S/A"] = "2" };

        // Both calls run before any lock file exists, so each reports NoFile.
        Assert.Equal(LockOutcome.NoFile, SettingsLockFile.Record(cfg, set).Outcome);
        Assert.Equal(LockOutcome.NoFile, SettingsLockFile.Record(Path.Combine(dir, "other.cfg"), set).Outcome);
        File.WriteAllText(lockPath, "{broken");
        Assert.Equal(LockOutcome.Unreadable, SettingsLockFile.Record(cfg, set).Outcome);
        File.WriteAllText(lockPath, """{"version":"1","settings":{"S/A":"2"}}""");
        // The lock already holds S/A at "2", so there is nothing to record.
        Assert.Equal(LockOutcome.NothingToDo, SettingsLockFile.Record(cfg, set).Outcome);
        Assert.Equal(new LockNote(LockOutcome.Updated, 1, "1"), SettingsLockFile.Record(cfg, new Dictionary<string, string> { ["S/A"] = "3" }));
        // No file with the temporary suffix is left beside the lock after an update.
        Assert.False(File.Exists(lockPath + SettingsLockFile.TempSuffix));
    }

    [Fact]
    public void SettingSearch_ranks_key_over_section_over_description_and_reads_past_filler_and_related_words()
    {
        var inKey = new ConfigEntry { Section = "1 - Misc", Key = "Portal carry ore" };
        var inSection = new ConfigEntry { Section = "Portal", Key = "Something" };
        var inText = new ConfigEntry { Section = "2 - Misc", Key = "Other", Description = "Lets a portal take metal." };
        var none = new ConfigEntry { Section = "3", Key = "Stamina" };
        var all = new[] { none, inText, inSection, inKey };

        Assert.Equal(new[] { inKey, inSection, inText }, SettingSearch.Find(all, "how do I change the portals").Select(h => h.Entry));
        Assert.Equal(inKey, SettingSearch.Find(all, "teleport")[0].Entry);
        // Every word must match: no entry mentions both portals and stamina, so nothing is found.
        Assert.Empty(SettingSearch.Find(all, "portal stamina"));
        Assert.Empty(SettingSearch.Find(all, ""));
        var plural = new ConfigEntry { Section = "3 - Building", Key = "Free pieces" };
        // The singular "piece" still finds the key "Free pieces".
        Assert.Equal(plural, Assert.Single(SettingSearch.Find([plural], "piece")).Entry);
    }
}
