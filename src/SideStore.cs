using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidgardPlusLauncher.Core;

/// <summary>The chosen side and the last folder each side used.</summary>
public sealed class SideStore
{
    public string Side { get; set; } = "Player";
    public string? PlayerFolder { get; set; }
    public string? ServerFolder { get; set; }

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidgardPlusLauncher");
    public static string DefaultPath => Path.Combine(DataDir, "sides.json");

    public static string RentedWorkspace => Path.Combine(DataDir, "rented-server");

    /// <summary>
    /// Anything other than "Server", in any case, means Player. That includes null and
    /// misspellings.
    /// </summary>
    public LauncherSide Current => string.Equals(Side, "Server", StringComparison.OrdinalIgnoreCase) ? LauncherSide.Server : LauncherSide.Player;

    public static SideStore Load(string? path = null)
    {
        try
        {
            string file = path ?? DefaultPath;
            if (File.Exists(file))
                return JsonSerializer.Deserialize<SideStore>(File.ReadAllText(file)) ?? new SideStore();
        }
        catch { /* A damaged store must never stop the launcher, remembering is optional. */ }
        return new SideStore();
    }

    /// <summary>
    /// Save failures are swallowed, so the choice is then simply not remembered.
    /// </summary>
    public void Save(string? path = null)
    {
        try
        {
            string file = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void Remember(LauncherSide side, string folder)
    {
        if (side == LauncherSide.Server) ServerFolder = folder; else PlayerFolder = folder;
    }

    /// <summary>
    /// Whether the folder is an install of the chosen side, a player folder is no server install and the other way round.
    /// </summary>
    public static bool Fits(LauncherSide side, string folder, Func<string, bool> isClient, Func<string, bool> isServer) =>
        !string.IsNullOrWhiteSpace(folder) && (side != LauncherSide.Server ? isClient(folder) : isServer(folder));

    /// <summary>
    /// The remembered folder when it still fits the chosen side, else the first candidate that does.
    /// </summary>
    public static string? FolderFor(LauncherSide side, string? saved, IEnumerable<string> candidates,
        Func<string, bool> isClient, Func<string, bool> isServer)
    {
        // A null saved folder is checked as "", which never fits, so the candidates are tried.
        if (Fits(side, saved ?? "", isClient, isServer)) return saved;
        // Null when no candidate fits the side.
        return candidates.FirstOrDefault(c => Fits(side, c, isClient, isServer));
    }

    public string? FolderFor(LauncherSide side) =>
        FolderFor(side, side == LauncherSide.Server ? ServerFolder : PlayerFolder, ValheimLocator.Candidates(),
            ValheimLocator.IsClientFolder, ValheimLocator.IsServerFolder);
}
