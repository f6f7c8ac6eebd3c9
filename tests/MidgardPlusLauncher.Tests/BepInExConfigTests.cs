/*
 * Runs BepInExConfig against a small sample with two described settings and one bare key. Load
 * must parse each key with its section, description, type, default, range or choices. Save must
 * write back only what changed, insert new settings at the end of their own section, back up the
 * original and update the settings lock file beside it.
 */
namespace MidgardPlusLauncher.Tests;

public class BepInExConfigTests
{
    /// <summary>
    /// The Loose line has no comment block above it, so it covers a setting whose metadata is all
    /// empty.
    /// </summary>
    const string Cfg = """
        ## Settings file was created by plugin MidgardPlus v1.0
        ## Plugin GUID: midgardplus

        [1 - Quality of Life]

        ## [Synced] How far you can carry.
        # Setting type: Single
        # Default value: 1
        # Acceptable value range: From 0.5 to 10
        Carry weight multiplier = 2

        ## Pick one.
        # Setting type: String
        # Default value: Off
        # Acceptable values: Off, Low, High
        Mode = Low

        [2 - Other]

        Loose = 1
        """;

    [Fact]
    public void Load_reads_each_setting_with_its_metadata()
    {
        var path = TestData.Write(TestData.Folder(), "mod.cfg", Cfg);
        var cfg = BepInExConfig.Load(path);

        var carry = cfg.Entries[0];
        Assert.Equal(("1 - Quality of Life", "Carry weight multiplier", "2"), (carry.Section, carry.Key, carry.Value));
        Assert.Equal("How far you can carry.", carry.Description);
        // Min and Max come from the "From 0.5 to 10" line, and a Single with a range gives the
        // Number kind.
        Assert.Equal(("Single", "1", 0.5, 10.0), (carry.TypeName, carry.DefaultValue, carry.Min!.Value, carry.Max!.Value));
        Assert.Equal(SettingKind.Number, carry.Kind);
        // The "Acceptable values" line gives both the choice list and the Choice kind.
        Assert.Equal(new[] { "Off", "Low", "High" }, cfg.Entries[1].Choices);
        Assert.Equal(SettingKind.Choice, cfg.Entries[1].Kind);
        Assert.Equal(("2 - Other", "", ""), (cfg.Entries[2].Section, cfg.Entries[2].Description, cfg.Entries[2].TypeName));
        Assert.False(cfg.HasChanges);
    }

    [Fact]
    public void Save_rewrites_only_changed_lines_adds_missing_settings_keeps_a_backup_and_tells_the_lock()
    {
        var dir = TestData.Folder();
        var path = TestData.Write(dir, "midgardplus.cfg", Cfg);
        // The lock records 2 for the carry key, so saving 3 must count as one updated lock entry
        // and keep the recorded version 1.2.
        TestData.Write(dir, SettingsLockFile.FileName, """{"version":"1.2","settings":{"1 - Quality of Life/Carry weight multiplier":"2"}}""");
        var cfg = BepInExConfig.Load(path);
        cfg.Entries[0].Value = "3";
        cfg.Entries.Add(new ConfigEntry { Section = "1 - Quality of Life", Key = "New one", TypeName = "Boolean", DefaultValue = "false", Value = "true", Description = "Added." });

        var (updated, added) = cfg.Save();

        Assert.Equal((1, 1), (updated, added));
        var lines = File.ReadAllLines(path);
        Assert.Contains("Carry weight multiplier = 3", lines);
        Assert.Contains("Mode = Low", lines);
        var at = Array.IndexOf(lines, "New one = true");
        // The new setting lands after the last line of its own section and before the next header,
        // with its description, type and default written above it.
        Assert.True(at > Array.IndexOf(lines, "Mode = Low") && at < Array.IndexOf(lines, "[2 - Other]"));
        Assert.Equal(new[] { "## Added.", "# Setting type: Boolean", "# Default value: false" }, lines[(at - 3)..at]);
        Assert.Equal(Cfg, File.ReadAllText(path + ".launcher-backup"));
        Assert.Equal(new LockNote(LockOutcome.Updated, 1, "1.2"), cfg.LastLockNote);
        Assert.Contains("\"3\"", File.ReadAllText(Path.Combine(dir, SettingsLockFile.FileName)));
        // After a save the written values become the baseline, so nothing is pending.
        Assert.False(cfg.HasChanges);
    }
}
