/*
 * Runs the hosted installer and hosted-settings code against live SFTP, FTP and FTPS logins whose
 * host, ports, account, password and home folder come from environment variables. Each test builds
 * a fresh server folder in that home with Server, calls an install, probe, push, status or read,
 * and then checks both the returned record and the files themselves, read straight from the local
 * disk. Env fails a test at once when a variable is unset. The known-hosts test replaces the
 * launcher's key file and puts it back in a finally block, so later connections still match what
 * was recorded.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MidgardPlusLauncher.Tests;

// The rented-server jobs against the real SFTP (openssh) and FTP (vsftpd) servers that
// tests/servers.sh starts on 127.0.0.1 for a test account.
public class RentedServerTests
{
    /// <summary>
    /// The pattern rejects both null and the empty string, so a run without the servers fails with
    /// this message instead of connecting to an empty host name.
    /// </summary>
    static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
        ? value : throw new InvalidOperationException(name + " is not set: the test servers run with tests/run.sh.");

    /// <summary>
    /// Only Sftp takes the SFTP port; every other protocol, Ftps included, takes the FTP port. The
    /// password override lets the wrong-password test reuse the rest of the real account, and
    /// int.Parse throws if a port variable is not a number.
    /// </summary>
    static HostedTarget Target(string protocol, string folder, string? password = null) =>
        new(protocol, Env("MIDGARDPLUS_TEST_HOST"), int.Parse(Env(protocol == HostedInstaller.Sftp ? "MIDGARDPLUS_TEST_SFTP_PORT" : "MIDGARDPLUS_TEST_FTP_PORT")),
            Env("MIDGARDPLUS_TEST_USER"), password ?? Env("MIDGARDPLUS_TEST_PASSWORD"), folder);

    // A server folder in the test account's home, holding the server's executable and the given files.
    static string Server(string exe, params (string Path, string Text)[] files)
    {
        // Eight hex digits of a new GUID give each call its own folder, so no test sees files left
        // by another.
        var dir = Path.Combine(Env("MIDGARDPLUS_TEST_HOME"), "server-" + Guid.NewGuid().ToString("N")[..8]);
        // The executable name is what marks the folder as a server; a folder holding only some
        // other file fails the probe, as the connection test shows.
        TestData.Write(dir, exe, "server");
        foreach (var (path, text) in files) TestData.Write(dir, path, text);
        // The files are created by the test process, so they are handed to the test account before
        // any upload; the trailing colon in "user:" makes chown also set the group to that user's
        // login group. The wait ensures ownership is in place before the folder is returned.
        using var chown = Process.Start("chown", ["-R", Env("MIDGARDPLUS_TEST_USER") + ":", dir])!;
        chown.WaitForExit();
        return dir;
    }

    /// <summary>
    /// Default, current and original values all start equal, so an entry counts as unchanged until
    /// a test assigns Value.
    /// </summary>
    static ConfigEntry E(string section, string key, string type, string value) =>
        new() { Section = section, Key = key, TypeName = type, DefaultValue = value, Value = value, OriginalValue = value };

    [Fact]
    public async Task Install_over_SFTP_lays_out_the_mod_removes_stray_copies_and_makes_the_start_script_executable()
    {
        // Puts BepInEx, Jotunn and mod 1.5.0 where the installer downloads packages from,
        // replacing whatever an earlier test published.
        TestData.PublishModSetup("1.5.0");
        var dir = Server(HostedInstaller.LinuxServer, ("start_server_bepinex.sh", "#!/bin/sh\n"), ("BepInEx/plugins/MidgardPlus.dll", "old"),
            ("BepInEx/plugins/Other/MidgardPlus.dll", "old"), ("BepInEx/plugins/Other/Other.dll", "other"));

        var result = await HostedInstaller.InstallAsync(Target(HostedInstaller.Sftp, dir), new TestData.Steps());

        // A Linux server with no BepInEx of its own and no settings file: nothing is kept, the
        // existing shell start script is reported, and the installed version is the published
        // 1.5.0.
        Assert.Equal((9, 0, false, "Linux", "start_server_bepinex.sh", dir, "1.5.0"), (result.Uploaded, result.KeptConfig, result.KeptHostBepInEx, result.Platform, result.StartScript, result.Folder, result.ModVersion));
        // Order() sorts the removed paths, so the check does not depend on the order the installer
        // found them in; both stray MidgardPlus.dll copies go, while Other.dll beside one of them
        // stays (checked below).
        Assert.Equal(new[] { dir + "/BepInEx/plugins/MidgardPlus.dll", dir + "/BepInEx/plugins/Other/MidgardPlus.dll" }, result.Removed.Order());
        Assert.Equal("mod 1.5.0", File.ReadAllText(Path.Combine(ValheimLocator.PluginDir(dir), "MidgardPlus.dll")));
        Assert.True(ValheimLocator.JotunnInstalled(dir) && File.Exists(Path.Combine(dir, "winhttp.dll")) && File.Exists(ValheimLocator.ConfigPath(dir)));
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx/plugins/Other/Other.dll")));
        // The start script was written without an execute bit, so this flag can only come from the
        // install over SFTP.
        Assert.True(File.GetUnixFileMode(Path.Combine(dir, "start_server_bepinex.sh")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task Install_over_FTP_leaves_the_hosts_BepInEx_and_an_existing_settings_file_alone()
    {
        TestData.PublishModSetup("1.5.0");
        // A Windows server that already has its own loader, core and settings file.
        var dir = Server(HostedInstaller.WindowsServer, ("winhttp.dll", "host loader"), ("BepInEx/core/BepInEx.dll", "host core"), ("BepInEx/config/midgardplus.cfg", "[1 - A]\nCompass = true\n"));

        var result = await HostedInstaller.InstallAsync(Target(HostedInstaller.Ftp, dir), new TestData.Steps());

        // KeptConfig of 1 and KeptHostBepInEx true mean the existing settings file and the host's
        // BepInEx were left in place; the start script name follows the Windows platform.
        Assert.Equal((1, true, "Windows", "start_server_bepinex.bat"), (result.KeptConfig, result.KeptHostBepInEx, result.Platform, result.StartScript));
        Assert.Equal(("host loader", "host core", "[1 - A]\nCompass = true\n"), (File.ReadAllText(Path.Combine(dir, "winhttp.dll")), File.ReadAllText(Path.Combine(dir, "BepInEx/core/BepInEx.dll")), File.ReadAllText(ValheimLocator.ConfigPath(dir))));
        // The host's own loader stays, so the pack's doorstop_config.ini is not laid beside it.
        Assert.False(File.Exists(Path.Combine(dir, "doorstop_config.ini")));
        // The mod itself is still installed even though BepInEx was not replaced.
        Assert.Equal("1.5.0", ValheimLocator.InstalledModVersion(dir));
    }

    [Fact]
    public async Task Test_connection_reports_the_server_and_a_folder_without_one_says_what_it_holds()
    {
        var dir = Server(HostedInstaller.WindowsServer, ("BepInEx/core/BepInEx.dll", "core"), ("BepInEx/plugins/MidgardPlus/installed-version.txt", "1.4.0\n"));
        // The probe returns the folder, the platform, a true flag and the version read from
        // installed-version.txt, with its trailing newline gone.
        Assert.Equal(new HostedProbe(dir, "Windows", true, "1.4.0"), await HostedInstaller.ProbeAsync(Target(HostedInstaller.Sftp, dir)));

        // Passing "notes.txt" as the executable gives a folder with one file and no server
        // executable.
        var empty = Server("notes.txt");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => HostedInstaller.ProbeAsync(Target(HostedInstaller.Ftp, empty)));
        // Only the start is compared, so the message may carry more after the list of the folder's
        // contents.
        Assert.StartsWith($"No Valheim server was found in {empty} or in the usual places hosts use, so nothing was uploaded. The launcher looks for valheim_server.exe or valheim_server.x86_64. {empty} holds: notes.txt.", failure.Message);
    }

    [Fact]
    public async Task Sending_settings_changes_and_adds_them_keeps_a_backup_and_tells_the_servers_lock()
    {
        // The server's file holds only Speed multiplier, at 1.
        const string cfg = "[1 - A]\n\n# Setting type: Single\nSpeed multiplier = 1\n";
        var dir = Server(HostedInstaller.LinuxServer, ("BepInEx/config/midgardplus.cfg", cfg),
            ("BepInEx/config/midgardplus-locked.json", """{"version":"1.5.0","settings":{"1 - A/Speed multiplier":"1"}}"""));
        var mine = new List<ConfigEntry> { E("1 - A", "Speed multiplier", "Single", "1"), E("1 - A", "Compass", "Boolean", "false"), E("1 - A", "Open map", "KeyboardShortcut", "M") };
        // Speed multiplier goes 1 to 3 (a change), Compass is absent from the server file (an
        // addition), and Open map is a key binding changed to N.
        mine[0].Value = "3";
        mine[1].Value = "true";
        mine[2].Value = "N";

        var result = await HostedSettings.PushAsync(Target(HostedInstaller.Sftp, dir), mine);

        // Changed 1 and Added 1 with nothing unchanged: the key binding is not counted, and the
        // file check below shows it was not written either.
        Assert.Equal((1, 1, 0, dir, true), (result.Changed, result.Added, result.Unchanged, result.Folder, result.HadConfig));
        // The lock held Speed multiplier at "1"; the pushed 3 differs, so one setting is recorded
        // and the lock's version 1.5.0 is reported back.
        Assert.Equal(new LockNote(LockOutcome.Updated, 1, "1.5.0"), result.Lock);
        // The backup beside the config holds the text the server had before the push.
        Assert.Equal(cfg, File.ReadAllText(ValheimLocator.ConfigPath(dir) + ".launcher-backup"));
        Assert.Equal(new[] { ("Speed multiplier", "3"), ("Compass", "true") }, BepInExConfig.Load(ValheimLocator.ConfigPath(dir)).Entries.Select(e => (e.Key, e.Value)));
        Assert.Contains("\"3\"", File.ReadAllText(Path.Combine(dir, "BepInEx/config/midgardplus-locked.json")));
    }

    [Fact]
    public async Task Status_counts_what_differs_and_ReadServer_reads_the_servers_list_and_file()
    {
        var dir = Server(HostedInstaller.LinuxServer, ("BepInEx/config/midgardplus.cfg", "[1 - A]\nSpeed multiplier = 2\nCompass = true\n"),
            ("BepInEx/plugins/MidgardPlus/midgardplus-settings.json", """{"version":"1.5.0","settings":[{"section":"1 - A","key":"Compass","type":"Boolean","default":"false"}]}"""));
        var mine = new[] { E("1 - A", "Speed multiplier", "Single", "2"), E("1 - A", "Compass", "Boolean", "false"), E("1 - A", "New", "Boolean", "true") };
        // New is absent from the server, with a value that differs from its default.
        mine[2].DefaultValue = "false";

        var status = await HostedSettings.StatusAsync(Target(HostedInstaller.Ftp, dir), mine);
        var read = await HostedSettings.ReadServerAsync(Target(HostedInstaller.Ftp, dir));

        // The count of 2 is Compass, which the server holds as true against false here, plus New,
        // which the server lacks; Speed multiplier matches at 2.
        Assert.Equal((true, 2), (status.HasConfig, status.Differ));
        Assert.Equal(2, status.Config!.Count);
        Assert.Equal((dir, "1.5.0"), (read.Folder, read.ModVersion));
        Assert.Equal("Compass", Assert.Single(read.List!).Key);
        // The server's list names only Compass, while its config file holds both values in file
        // order.
        Assert.Equal(new[] { "2", "true" }, read.Config!.Select(e => e.Value));
    }

    [Fact]
    public async Task A_server_showing_another_key_or_certificate_than_the_first_time_is_refused()
    {
        var dir = Server(HostedInstaller.LinuxServer);
        // Ftps goes through the FTP port in Target, so the same FTP server is checked for both a
        // host key and a certificate.
        foreach (var protocol in new[] { HostedInstaller.Sftp, HostedInstaller.Ftps })
        {
            // The first probe succeeds and records what the server showed in KnownHostsPath.
            Assert.Equal(dir, (await HostedInstaller.ProbeAsync(Target(protocol, dir))).Folder);
            var known = File.ReadAllText(HostedInstaller.KnownHostsPath);
            // The entry key is the protocol, then host:port, matching the form the test writes
            // below.
            var id = $"{protocol} {Env("MIDGARDPLUS_TEST_HOST")}:{Env(protocol == HostedInstaller.Sftp ? "MIDGARDPLUS_TEST_SFTP_PORT" : "MIDGARDPLUS_TEST_FTP_PORT")}";
            // The whole file is replaced by one entry for this server holding a value the server
            // can never show, so the next probe must see a mismatch.
            File.WriteAllText(HostedInstaller.KnownHostsPath, JsonSerializer.Serialize(new Dictionary<string, string> { [id] = "another" }));
            try
            {
                // The finally block puts the recorded file back so the next protocol and later
                // tests still connect.
                var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => HostedInstaller.ProbeAsync(Target(protocol, dir)));
                Assert.StartsWith($"{Env("MIDGARDPLUS_TEST_HOST")} answered with another key or certificate than the first time", failure.Message);
            }
            finally { File.WriteAllText(HostedInstaller.KnownHostsPath, known); }
        }
    }

    [Fact]
    public async Task A_wrong_password_gives_the_could_not_connect_message()
    {
        // The folder "/" is never reached because login fails first; SFTP must give the full
        // could-not-connect message, while FTP is only required to throw the same exception type.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => HostedInstaller.ProbeAsync(Target(HostedInstaller.Sftp, "/", password: "wrong")));
        Assert.StartsWith($"Could not connect to {Env("MIDGARDPLUS_TEST_HOST")}:{Env("MIDGARDPLUS_TEST_SFTP_PORT")} over SFTP.", failure.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => HostedInstaller.ProbeAsync(Target(HostedInstaller.Ftp, "/", password: "wrong")));
    }
}
