/*
 * Checks the admin list helpers. Clean turns each accepted way of writing an account into one
 * canonical id, or null when the input is not accepted. Read and Write round-trip the file,
 * keeping comment lines and writing a backup first. PathFor looks for the list in a start script's
 * -savedir, then in a running command line, then in the default save folder.
 */
namespace MidgardPlusLauncher.Tests;

public class AdminListTests
{
    [Fact]
    public void Clean_accepts_the_listed_forms_and_refuses_the_rest()
    {
        // A profile address, a padded bare number and any casing of the prefix all give Steam_
        // plus the digits. Prefixes are recased, as xbox becomes Xbox, while the id part keeps its
        // own case.
        Assert.Equal("Steam_76561197960287930", AdminList.Clean("https://steamcommunity.com/profiles/76561197960287930/"));
        Assert.Equal("Steam_76561197960287930", AdminList.Clean(" 76561197960287930 "));
        Assert.Equal("Steam_76561197960287930", AdminList.Clean("STEAM_76561197960287930"));
        Assert.Equal("Xbox_2535411", AdminList.Clean("xbox_2535411"));
        Assert.Equal("PlayFab_ABCD1234", AdminList.Clean("playfab_ABCD1234"));
        // A short bare number, an unlisted prefix and blank input each give null.
        Assert.Null(AdminList.Clean("12345"));
        Assert.Null(AdminList.Clean("Epic_abcdef"));
        Assert.Null(AdminList.Clean("  "));
    }

    [Fact]
    public void Write_keeps_comments_prefixes_steam_ids_lists_an_account_once_and_takes_a_backup()
    {
        var dir = TestData.Folder();
        var path = TestData.Write(dir, AdminList.FileName, "// my admins\n76561197960287930\n");
        var ids = AdminList.Read(path);
        // The bare number read from the file and this prefixed form are the same account, so Write
        // must list it only once.
        ids.Add("Steam_76561197960287930");
        ids.Add("Xbox_2535411");

        AdminList.Write(path, ids);

        Assert.Equal(new[] { "// my admins", "Steam_76561197960287930", "Xbox_2535411" }, File.ReadAllLines(path));
        Assert.Equal("// my admins\n76561197960287930\n", File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void PathFor_takes_the_savedir_of_a_start_script_then_the_running_command_line()
    {
        var server = TestData.Folder("server");
        // The rem line also carries -savedir, so the parse must skip it and take the relative
        // "saves" under the server folder.
        TestData.Write(server, "start_headless_server.bat", "rem valheim_server -savedir ignored\nvalheim_server -nographics -world \"W\" -savedir \"saves\"\n");

        Assert.Equal(Path.Combine(server, "saves", AdminList.FileName), AdminList.PathFor(server, "/home/u"));
        // A running command line overrides the script. With neither, the path falls back to the
        // default save folder for the given home.
        Assert.Equal(Path.Combine("/srv/other", AdminList.FileName), AdminList.PathFor(server, "/home/u", "valheim_server -savedir /srv/other"));
        Assert.Equal(Path.Combine(ValheimProcesses.DefaultSaveDir("/home/u"), AdminList.FileName), AdminList.PathFor(TestData.Folder(), "/home/u"));
    }
}
