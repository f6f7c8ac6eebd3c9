/*
 * Describes a plugin found in an installation and decides whether it matches a catalog entry. It
 * does this by comparing squashed forms of every name the plugin can be known by.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MidgardPlusLauncher.Core;

public sealed record InstalledPlugin(
    string Path,
    string DisplayName,
    bool IsFolder,
    string? FullName,
    string? Version,
    string? Description,
    IReadOnlyList<string> Dlls,
    bool InstalledByLauncher,
    bool IsCore)
{
    /// <summary>
    /// For a full name like Author-Mod the list gets both Author-Mod and Mod. A name without a dash
    /// adds itself again, which is then deduplicated case-insensitively.
    /// </summary>
    internal IReadOnlyList<string> Names
    {
        get
        {
            List<string> names = new() { DisplayName };
            if (FullName is not null)
            {
                names.Add(FullName);
                names.Add(FullName[(FullName.LastIndexOf('-') + 1)..]);
            }
            if (IsFolder)
            {
                string folder = System.IO.Path.GetFileName(Path);
                names.Add(folder);
                names.Add(folder[(folder.LastIndexOf('-') + 1)..]);
            }
            names.AddRange(Dlls);
            return names.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public bool Matches(string? fullName, string? name)
    {
        string a = ThunderstoreCatalog.Squash(fullName);
        string b = ThunderstoreCatalog.Squash(name);
        // Empty squashed names are skipped so that two blank names never count as a match.
        return Names.Select(ThunderstoreCatalog.Squash)
            .Any(n => n.Length > 0 && (n == a || n == b));
    }
}
