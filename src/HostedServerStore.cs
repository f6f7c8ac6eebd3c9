using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// The last hosted server used and what going there is worth remembering – the account
/// and where things ended up.
///
/// The password is encrypted with Windows' per-user data protection, so the file is
/// useless anywhere but this machine and this account.
/// </summary>
public sealed class SavedHostedServer
{
    public string Protocol { get; set; } = "SFTP";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";
    public string Folder { get; set; } = "/";

    /// <summary>Windows data protection, Base64. Null when no password is remembered.</summary>
    public string? ProtectedPassword { get; set; }

    public DateTime? LastInstalled { get; set; }
    public string? LastVersion { get; set; }
}

public static class HostedServerStore
{
    public static string DefaultPath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "MidgardPlusLauncher", "hosted-server.json");

    /// <summary>Extra entropy passed to the data protection calls.</summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("MidgardPlusLauncher.HostedServer");

    public static SavedHostedServer? Load(string? path = null)
    {
        try
        {
            string p = path ?? DefaultPath;
            if (!File.Exists(p)) return null;
            var saved = JsonSerializer.Deserialize<SavedHostedServer>(File.ReadAllText(p));
            // A file that fails to read or parse, or one with a blank host, counts as no saved
            // server.
            return saved is null || string.IsNullOrWhiteSpace(saved.Host) ? null : saved;
        }
        catch { return null; }
    }

    /// <summary>
    /// Stores the target, its normalized folder and when it was saved.
    /// </summary>
    public static void Save(HostedTarget target, bool rememberPassword, string? version = null, string? path = null)
    {
        string p = path ?? DefaultPath;
        var saved = new SavedHostedServer
        {
            Protocol = target.Protocol,
            Host = target.Host,
            Port = target.Port,
            User = target.User,
            Folder = HostedInstaller.Normalize(target.Folder),
            ProtectedPassword = rememberPassword && target.Password.Length > 0 ? Protect(target.Password) : null,
            LastInstalled = System.DateTime.UtcNow,
            LastVersion = version
        };

        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Forget(string? path = null)
    {
        try { string p = path ?? DefaultPath; if (File.Exists(p)) File.Delete(p); }
        catch { }
    }

    /// <summary>
    /// The connection to offer again. Null when there is nothing to remember, and also
    /// when the password can no longer be read, e.g. a file copied from another user or
    /// machine.
    /// </summary>
    public static HostedTarget? ReadyTarget(SavedHostedServer? saved)
    {
        if (saved is null) return null;
        string? password = Unprotect(saved.ProtectedPassword);
        // A server saved without a password also gives null here, so it is not offered again for a
        // one-step reconnect.
        return password is null
            ? null
            : new HostedTarget(saved.Protocol, saved.Host, saved.Port, saved.User, password, saved.Folder);
    }

    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        // Bad Base64, another user's or machine's data, or different entropy all end up as null
        // instead of throwing.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
