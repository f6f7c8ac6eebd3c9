using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Who counts as an admin on the server: a plain text list, one ID per line,
/// kept in the save folder beside the world.
///
/// An absent list is treated as empty.
///
/// Steam IDs are written as Steam_ plus the 17 digits. A bare ID is still
/// recognised as Steam and compared as the same account, but is never
/// written out without the prefix. Xbox and PlayFab IDs are recognised and
/// kept as typed.
/// </summary>
public static class AdminList
{
    public const string FileName = "adminlist.txt";

    public const string Header = "// List admin players ID  ONE per line";

    /// <summary>
    /// Whatever was typed, in one of the forms the list accepts - or null
    /// when it is none of them.
    ///
    /// Accepted: a Steam profile URL, a bare 17-digit Steam ID, a "Steam_"
    /// ID, or "Xbox_"/"PlayFab_" followed by the platform's own ID. A URL is
    /// reduced to the ID it names.
    ///
    /// Every other format is refused.
    /// </summary>
    public static string? Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();

        // A profile URL names its own account, so the ID is read out of it.
        var url = Regex.Match(text, @"steamcommunity\.com/profiles/(7656119\d{10})", RegexOptions.IgnoreCase);
        // The match is not anchored, so text around the profile part of the URL is ignored. The
        // prefix is written as Steam_ whatever case the URL used.
        if (url.Success) return $"Steam_{url.Groups[1].Value}";

        // A bare Steam ID, or one already carrying the prefix in any case.
        if (Regex.IsMatch(text, @"^7656119\d{10}$")) return $"Steam_{text}";
        var typed = Regex.Match(text, @"^steam_(7656119\d{10})$", RegexOptions.IgnoreCase);
        if (typed.Success) return $"Steam_{typed.Groups[1].Value}";

        // The other platforms keep their own ID, letters and digits, with
        // the prefix written in its usual case.
        var platform = Regex.Match(text, @"^(xbox|playfab)_([A-Za-z0-9]{4,40})$", RegexOptions.IgnoreCase);
        if (platform.Success)
        {
            // Group 1 matched without regard to case, so "XBOX_abcd" becomes "Xbox_abcd". Anything
            // else that matched is PlayFab.
            var name = platform.Groups[1].Value.Equals("xbox", StringComparison.OrdinalIgnoreCase) ? "Xbox" : "PlayFab";
            return $"{name}_{platform.Groups[2].Value}";
        }

        return null;
    }

    /// <summary>
    /// One ID in the form written out: a bare Steam ID gets the Steam_
    /// prefix, anything else is returned as it is.
    /// </summary>
    public static string Normal(string id) =>
        Regex.IsMatch(id, @"^7656119\d{10}$") ? $"Steam_{id}" : id;

    /// <summary>
    /// True when any ID would be written differently from how it was typed.
    /// </summary>
    public static bool NeedsNormal(IEnumerable<string> ids) =>
        ids.Any(i => !string.Equals(Normal(i), i, StringComparison.Ordinal));

    /// <summary>
    /// The ID without any Steam_ prefix, so both forms of one account
    /// compare as the same player.
    /// </summary>
    public static string Bare(string id) =>
        id.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? id.Substring(6) : id;

    /// <summary>
    /// The IDs in the file, in file order: blank lines and // comments out,
    /// surrounding spaces off, duplicates removed.
    /// </summary>
    public static List<string> Parse(IEnumerable<string> lines)
    {
        var ids = new List<string>();
        foreach (var l in lines)
        {
            var trimmed = l.Trim();
            // The header and other comments are dropped here; Write takes them back from the file.
            if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal)) continue;

            // Two forms of one account are one player.
            if (!ids.Any(i => Bare(i).Equals(Bare(trimmed), StringComparison.OrdinalIgnoreCase)))
                ids.Add(trimmed);
        }
        return ids;
    }

    /// <summary>The IDs listed in the file. A missing file is an empty list.</summary>
    public static List<string> Read(string path) =>
        File.Exists(path) ? Parse(File.ReadAllLines(path)) : new List<string>();

    /// <summary>
    /// Whether either form of this account is listed.
    /// </summary>
    public static bool Contains(IEnumerable<string> ids, string id) =>
        ids.Any(i => Bare(i).Equals(Bare(id), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes the list back with Steam_ on each bare Steam ID, keeping the
    /// comment lines and taking a .bak of what is replaced. Writes through a
    /// .tmp beside it.
    /// </summary>
    public static void Write(string path, IEnumerable<string> ids)
    {
        // Only comment lines survive from the old file. The IDs come from ids alone, so an ID left
        // out of ids drops out of the file.
        var lines = File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.TrimStart().StartsWith("//", StringComparison.Ordinal)).ToList()
            : new List<string>();
        // The header is added only when the old file had no comment lines at all.
        if (lines.Count == 0) lines.Add(Header);

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The .bak is overwritten each time, so it only ever holds the list as it was before this
        // write.
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);

        var temp = path + ".tmp";
        // Parse runs before Normal, so two forms of one account collapse to the first one given,
        // and the file never holds both. IDs always follow every kept comment line.
        File.WriteAllLines(temp, lines.Concat(Parse(ids).Select(Normal)));
        // If writing the .tmp throws, this line is never reached and the old list stays as it was.
        File.Move(temp, path, true);
    }

    /// <summary>
    /// The -savedir the server is set up to start with, read from the batch
    /// files in its folder, or null when none of them gives one.
    /// </summary>
    public static string? SaveDirArgFromScripts(string serverFolder)
    {
        if (!Directory.Exists(serverFolder)) return null;

        // OrderByDescending on a bool puts start_headless_server.bat first, because true sorts
        // above false. The other scripts keep enumeration order, since the sort is stable.
        foreach (var bat in Directory.EnumerateFiles(serverFolder, "*.bat")
                                     .OrderByDescending(p => Path.GetFileName(p)
                                         .Equals("start_headless_server.bat", StringComparison.OrdinalIgnoreCase)))
        {
            string[] lines;
            try { lines = File.ReadAllLines(bat); }
            catch (IOException) { continue; }

            foreach (var raw in lines)
            {
                // A rem line is skipped, so a commented-out launch line cannot supply a savedir.
                if (raw.TrimStart().StartsWith("rem", StringComparison.OrdinalIgnoreCase)) continue;
                if (raw.IndexOf("valheim_server", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var saveDir = ValheimProcesses.ParseServerArgs(raw).SaveDir;
                // The first launch line that names a savedir wins; later lines and scripts are not
                // read.
                if (saveDir != null) return saveDir;
            }
        }
        return null;
    }

    /// <summary>
    /// Where the list lives: in the save folder, taking the -savedir of the
    /// running server's command line first and the start scripts' after.
    /// </summary>
    public static string PathFor(string serverFolder, string userProfile, string? runningCommandLine = null) =>
        Path.Combine(
            ValheimProcesses.SaveDirFor(
                ValheimProcesses.ParseServerArgs(runningCommandLine).SaveDir ?? SaveDirArgFromScripts(serverFolder),
                serverFolder,
                userProfile),
            FileName);
}
