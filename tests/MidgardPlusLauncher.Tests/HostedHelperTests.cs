/*
 * Checks the pure helpers behind installing onto a hosted server. They parse a panel address,
 * normalise and join remote paths, and tell Linux servers from Windows ones by their files. They
 * also choose which files to upload, merge local settings into the server's config text, and store
 * a server's details without its password.
 */
namespace MidgardPlusLauncher.Tests;

public class HostedHelperTests
{
    static ConfigEntry E(string section, string key, string type, string value) =>
        new() { Section = section, Key = key, TypeName = type, DefaultValue = value, Value = value, OriginalValue = value };

    [Fact]
    public void Addresses_folders_and_server_kinds_read_as_a_host_panel_gives_them()
    {
        // Scheme, user and path are stripped, sftp sets the protocol and the port is kept.
        Assert.Equal(((string?)HostedInstaller.Sftp, "host.example", (int?)2022), HostedInstaller.ParseAddress(" sftp://me@host.example:2022/home/x "));
        // A port outside the valid range leaves the whole text as the host with no port. An
        // unknown scheme gives no protocol but keeps a valid port.
        Assert.Equal(((string?)null, "host:99999", (int?)null), HostedInstaller.ParseAddress("host:99999"));
        Assert.Equal(((string?)null, "host", (int?)21), HostedInstaller.ParseAddress("gopher://host:21"));
        // Backslashes become slashes, doubled and trailing separators go, a leading slash is
        // added, and empty text means the root.
        Assert.Equal("/home/valheim", HostedInstaller.Normalize(@"home\\valheim//"));
        Assert.Equal("/", HostedInstaller.Normalize(""));
        Assert.Equal(("/BepInEx/core", "/srv/BepInEx/core"), (HostedInstaller.Join("/", @"\BepInEx\core"), HostedInstaller.Join("/srv", "BepInEx/core")));
        // The Linux executable wins when both are present, matched regardless of case. A client
        // executable alone gives null.
        Assert.Equal("Linux", HostedInstaller.ServerKind(new[] { "VALHEIM_SERVER.X86_64", "valheim_server.exe" }));
        Assert.Equal("Windows", HostedInstaller.ServerKind(new[] { "valheim_server.exe" }));
        Assert.Null(HostedInstaller.ServerKind(new[] { "valheim.exe" }));
        // A config already on the server is kept, while plugin files are replaced.
        Assert.True(HostedInstaller.KeepIfPresent(@"BepInEx\config\midgardplus.cfg") && !HostedInstaller.KeepIfPresent("BepInEx/plugins/x.dll"));
        // Only loader files such as winhttp.dll and BepInEx/core count as pack files, not plugin
        // dlls.
        Assert.True(HostedInstaller.IsPackFile("winhttp.dll") && HostedInstaller.IsPackFile("BepInEx/core/BepInEx.dll") && !HostedInstaller.IsPackFile("/BepInEx/plugins/Jotunn.dll"));
        // The given folder is normalised and tried first, then the usual host locations.
        Assert.Equal(new[] { "/valheim", "/", "/home/container", "/server", "/serverfiles", "/game" }, HostedInstaller.Candidates("valheim/"));
    }

    [Fact]
    public void Merge_changes_and_adds_what_differs_and_never_sends_key_bindings()
    {
        // The server text lacks both New settings. Only the one moved off its default is added,
        // and the keyboard shortcut must never be sent.
        var server = "[1 - A]\n\n# Setting type: Single\nSpeed = 1\nSame = true\n\n[2 - B]\nOther = x\n";
        var mine = new List<ConfigEntry>
        {
            E("1 - A", "Speed", "Single", "1"), E("1 - A", "Same", "Boolean", "true"),
            E("2 - B", "New at default", "Boolean", "false"), E("2 - B", "New changed", "Boolean", "false"),
            E("2 - B", "Open", "KeyboardShortcut", "F1"),
        };
        mine[0].Value = "2";
        mine[3].Value = "true";

        var merged = HostedSettings.Merge(server, mine, out var changed, out var added, out var unchanged);

        // Speed is the one change and New changed is the one addition.
        Assert.Equal((1, 1, 2), (changed, added, unchanged));
        var entries = HostedSettings.ParseConfig(merged)!;
        // Other is kept even though the local list lacks it, and the added key appears after it in
        // the same section.
        Assert.Equal(new[] { ("Speed", "2"), ("Same", "true"), ("Other", "x"), ("New changed", "true") }, entries.Select(e => (e.Key, e.Value)));
        Assert.Null(HostedSettings.ParseConfig(null));
        Assert.False(HostedSettings.Sendable(mine[4]));
        // A setting without a section is not sendable either.
        Assert.False(HostedSettings.Sendable(E("", "No section", "Boolean", "true")));
    }

    [Fact]
    public void ForValues_gives_sendable_copies_at_the_given_values_or_the_defaults()
    {
        var page = new[] { E("1", "A", "Single", "1"), E("1", "B", "Single", "2"), E("1", "K", "KeyboardShortcut", "F1") };
        // Only keys given a value come back, and the shortcut is dropped even though a value was
        // given for it.
        Assert.Equal(new[] { ("A", "5") }, HostedSettings.ForValues(page, new Dictionary<string, string> { ["A"] = "5", ["K"] = "F2" }.AsReadOnly()).Select(e => (e.Key, e.Value)));
        var defaults = HostedSettings.ForValues(page, null);
        // Copies at their defaults carry LineIndex -1 and are new objects, not the page's own
        // entries.
        Assert.Equal(new[] { ("A", "1", -1), ("B", "2", -1) }, defaults.Select(e => (e.Key, e.Value, e.LineIndex)));
        Assert.NotSame(page[0], defaults[0]);
    }

    [Fact]
    public void HostedServerStore_keeps_a_server_without_its_password_and_forgets_it()
    {
        var path = Path.Combine(TestData.Folder(), "hosted.json");
        Assert.Null(HostedServerStore.Load(path));
        // The folder is normalised on save. With rememberPassword false, the password never
        // reaches the file.
        HostedServerStore.Save(new HostedTarget(HostedInstaller.Ftp, "host", 21, "me", "secret", @"srv\valheim\"), rememberPassword: false, "1.5.0", path);

        var saved = HostedServerStore.Load(path)!;
        Assert.Equal(("FTP", "host", 21, "me", "/srv/valheim", (string?)null, "1.5.0"), (saved.Protocol, saved.Host, saved.Port, saved.User, saved.Folder, saved.ProtectedPassword, saved.LastVersion));
        Assert.DoesNotContain("secret", File.ReadAllText(path));
        // A saved server without a password is not ready, and a missing record gives null too.
        Assert.Null(HostedServerStore.ReadyTarget(saved));
        Assert.Null(HostedServerStore.ReadyTarget(null));
        HostedServerStore.Forget(path);
        Assert.Null(HostedServerStore.Load(path));
    }
}
