/*
 * Checks reading a mod manager profile, meaning mods.yml plus its BepInEx folder, and importing it
 * into a game folder. Profile() builds mods that are enabled, disabled or renamed away, a
 * MidgardPlus folder, a folder that is no package, a DLL name that clashes with a mod installed by
 * hand, and two configs. The import test then runs again with and without the launcher's marker.
 */
namespace MidgardPlusLauncher.Tests;

public class ProfileImportTests
{
    [Fact]
    public void ParseModsYml_reads_both_version_forms_enabled_flags_and_either_indentation()
    {
        var versions = new Dictionary<string, string>();
        // The list covers both version forms (nested major/minor/patch or a dotted string),
        // quoting, trailing comments, "yes" for true, and a nested dependencies list that must not
        // be read as a mod.
        var mods = ProfileImport.ParseModsYml("""
            - manifestVersion: 1
              name: "Some-Mod"
              enabled: false
              versionNumber:
                major: 1
                minor: 2
                patch: 3
            -
                name: Other-Mod # a comment
                versionNumber: 4.5.6
                enabled: yes
                dependencies:
                  - name: Not-A-Mod
            - name: 'Third-Mod'
            """.Split('\n'), versions);

        // Third-Mod gives no enabled flag and counts as enabled. It gives no version either, so it
        // is left out of the versions map.
        Assert.Equal(new Dictionary<string, bool> { ["Some-Mod"] = false, ["Other-Mod"] = true, ["Third-Mod"] = true }, mods);
        Assert.Equal(new Dictionary<string, string> { ["Some-Mod"] = "1.2.3", ["Other-Mod"] = "4.5.6" }, versions);
    }

    static string Profile()
    {
        var dir = TestData.Folder("Default");
        TestData.Write(dir, "mods.yml", "- name: Some-Off\n  enabled: false\n");
        TestData.Write(dir, "BepInEx/plugins/Some-Mod/Mod.dll", "mod");
        TestData.Write(dir, "BepInEx/plugins/Some-Mod/manifest.json", """{"version_number":"1.0.0"}""");
        TestData.Write(dir, "BepInEx/patchers/Some-Mod/Pre.dll", "pre");
        TestData.Write(dir, "BepInEx/plugins/Some-Off/Off.dll");
        // This folder holds only a renamed-away DLL, so the mod reads as turned off.
        TestData.Write(dir, "BepInEx/plugins/Moved-Away/Gone.dll.old");
        TestData.Write(dir, "BepInEx/plugins/SoldeTo-MidgardPlus/manifest.json", """{"version_number":"9.9.9"}""");
        TestData.Write(dir, "BepInEx/plugins/loose folder/x.dll");
        // The game later holds Hand/Shared.dll, so this DLL name clashes with a mod installed by
        // hand.
        TestData.Write(dir, "BepInEx/plugins/Dup-Copy/Shared.dll");
        TestData.Write(dir, "BepInEx/config/new.cfg", "profile");
        TestData.Write(dir, "BepInEx/config/kept.cfg", "profile");
        return dir;
    }

    [Fact]
    public void ReadProfile_notes_turned_off_mods_MidgardPlus_and_what_is_no_package()
    {
        var profile = ProfileImport.ReadProfile("r2modman", Profile())!;

        var by = profile.Mods.ToDictionary(m => m.FullName);
        Assert.Equal(("1.0.0", true, true), (by["Some-Mod"].Version, by["Some-Mod"].Enabled, by["Some-Mod"].Importable));
        Assert.False(by["Some-Off"].Enabled);
        Assert.False(by["Moved-Away"].Enabled);
        // MidgardPlus is not imported as a mod, but its manifest version is still read for the
        // version note.
        Assert.Equal((false, "comes with Install MidgardPlus"), (by["SoldeTo-MidgardPlus"].Importable, by["SoldeTo-MidgardPlus"].Why));
        Assert.Equal((false, "not a Thunderstore package folder"), (by["loose folder"].Importable, by["loose folder"].Why));
        Assert.Equal(("9.9.9", 2), (profile.MidgardPlusVersion, profile.Importable));
        // An empty folder is not a profile and gives null.
        Assert.Null(ProfileImport.ReadProfile("r2modman", TestData.Folder()));
    }

    [Fact]
    public void Import_copies_with_a_marker_skips_what_is_there_or_not_ours_and_only_adds_configs()
    {
        var game = TestData.Folder("game");
        TestData.Write(game, "winhttp.dll");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "core"));
        TestData.Write(ValheimLocator.PluginDir(game), "MidgardPlus.dll");
        TestData.Write(ValheimLocator.VersionMarker(game), "", "1.5.0");
        TestData.Write(game, "BepInEx/plugins/Hand/Shared.dll");
        TestData.Write(game, "BepInEx/config/kept.cfg", "mine");
        var profile = ProfileImport.ReadProfile("Gale", Profile())!;
        var steps = new TestData.Steps();

        var result = ProfileImport.Import(game, profile, steps);

        // One mod is installed and five are skipped. Only new.cfg is copied, because kept.cfg
        // already exists in the game.
        Assert.Equal((1, 5, 1, 0), (result.Installed, result.Skipped, result.Configs, result.Failed));
        var target = OtherModInstaller.PluginFolderFor(game, "Some-Mod")!;
        Assert.Equal(("Some-Mod", "1.0.0", true), (OtherModInstaller.ReadMarker(target)!.FullName, OtherModInstaller.ReadMarker(target)!.Version, OtherModInstaller.ReadMarker(target)!.HasPatchers));
        Assert.True(File.Exists(Path.Combine(game, "BepInEx", "patchers", "Some-Mod", "Pre.dll")));
        Assert.Equal(("profile", "mine"), (File.ReadAllText(Path.Combine(game, "BepInEx/config/new.cfg")), File.ReadAllText(Path.Combine(game, "BepInEx/config/kept.cfg"))));
        // Present lists mods found in the game after import, including Dup-Copy, which was already
        // there under another folder.
        Assert.Equal(new[] { "Dup-Copy", "Some-Mod" }, result.Present.Order());
        Assert.Contains(result.Notes, n => n.StartsWith("The profile has MidgardPlus 9.9.9 and you have 1.5.0."));
        // The note mixes literal backslashes with the platform's own separator from Path.Combine.
        Assert.Contains(result.Notes, n => n.StartsWith("Dup-Copy is already in BepInEx\\plugins\\" + Path.Combine("Hand", "Shared.dll")));
        Assert.Equal(string.Join("\n\n", result.Notes), ProfileImport.Report(result));

        // The marker shows the launcher owns Some-Mod, so it is installed again.
        Assert.Equal(1, ProfileImport.Import(game, profile).Installed);
        File.Delete(Path.Combine(target, OtherModInstaller.MarkerName));
        var again = ProfileImport.Import(game, profile);
        Assert.Equal(0, again.Installed);
        // Once the marker is gone, the folder counts as not the launcher's, and the import leaves
        // it alone and adds a note.
        Assert.Contains("Some-Mod is already in BepInEx\\plugins and the launcher didn't put it there, so I left it alone.", again.Notes);
        Assert.Throws<InvalidOperationException>(() => ProfileImport.Import(TestData.Folder(), profile));
    }
}
