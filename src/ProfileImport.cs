using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// The outcome of importing a profile. <c>Notes</c> is what the user reads afterwards.
/// </summary>
/// <param name="Configs">Config files written. Counted apart from Installed so "N mods, M configs" doesn't
/// read back as one number.</param>
/// <param name="Failed">Mods that were chosen and could not be copied.</param>
/// <param name="Present">Packages that are in the game afterwards: the ones copied, and the ones
/// skipped because a copy was already there.</param>
/// <param name="StepAsides">The step-aside mods <see cref="Compatibility"/> knows about in
/// <paramref name="Present"/>.</param>
public sealed record ImportResult(int Installed, int Skipped, int Configs, IReadOnlyList<string> Notes)
{
    public int Failed { get; init; }
    public IReadOnlyList<string> Present { get; init; } = Array.Empty<string>();
    public IReadOnlyList<StepAsideHit> StepAsides { get; init; } = Array.Empty<StepAsideHit>();
}

/// <summary>
/// Reads the mod profiles kept by other Valheim mod managers (r2modmanPlus, Thunderstore Mod
/// Manager, Gale) and copies the chosen mods out of one of them into plugins and patchers here,
/// the game's real BepInEx.
///
/// A profile is a folder with its own BepInEx tree; when it has a mods.yml, that says which
/// packages are on, and the ones turned off are not copied. Skipped and written down instead:
///
///   - Packages that come with Install MidgardPlus, and folders that are not Thunderstore packages.
///   - A mod that is off. Copying it on would change what the user did not ask for.
///   - A mod whose DLL the game already has elsewhere, or whose folder the launcher didn't put there.
///     Two copies of a plugin both load.
///
/// Config files are only added, never overwritten, and nothing is taken from the other manager.
/// </summary>
public static class ProfileImport
{
    /// <summary>Managers we know, in the order we list them when several have a profile.</summary>
    public static IEnumerable<(string Manager, string Path)> ProfileRoots()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        yield return ("r2modman", Path.Combine(appData, "r2modmanPlus-local", "Valheim", "profiles"));

        yield return ("Thunderstore Mod Manager",
            Path.Combine(appData, "Thunderstore Mod Manager", "DataFolder", "Valheim", "profiles"));

        // Gale uses the same BepInEx shape and costs nothing when the folder is missing.
        yield return ("Gale", Path.Combine(appData, "com.kesomannen.gale", "valheim", "profiles"));
    }

    /// <summary>Every profile that exists, with what it would bring. Empty if none of them exist,
    /// which is the usual case and not an error.
    /// A profile is one subfolder under the root, and nothing else belongs in the list: loose files
    /// next to them are not profiles.</summary>
    public static IReadOnlyList<ModProfile> Discover()
    {
        List<ModProfile> found = new();
        foreach (var (manager, root) in ProfileRoots())
        {
            if (!Directory.Exists(root)) continue;
            // Sorted by name, ignoring case, so the list comes out in the same order each time.
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                ModProfile? profile;
                // A profile that can't be read is left out rather than hiding the others.
                try { profile = ReadProfile(manager, dir); } catch { continue; }
                if (profile != null) found.Add(profile);
            }
        }
        return found;
    }

    /// <summary>One profile, or null if the folder has no BepInEx plugins or patchers folder at all.</summary>
    public static ModProfile? ReadProfile(string manager, string dir)
    {
        var pluginRoot = Path.Combine(dir, "BepInEx", "plugins");
        var patcherRoot = Path.Combine(dir, "BepInEx", "patchers");
        // Needs either folder. A profile with only patchers is still listed.
        if (!Directory.Exists(pluginRoot) && !Directory.Exists(patcherRoot)) return null;

        var list = Path.Combine(dir, "mods.yml");
        bool hasList = File.Exists(list);
        Dictionary<string, string> versions = new(StringComparer.OrdinalIgnoreCase);
        // Versions are only filled when mods.yml exists. Otherwise the lookups below just miss.
        Dictionary<string, bool> onList = hasList
            ? ParseModsYml(File.ReadLines(list), versions)
            : new(StringComparer.OrdinalIgnoreCase);

        // A package can be patcher-only, so the folder name is the key rather than the DLL inside.
        SortedSet<string> packages = new(StringComparer.OrdinalIgnoreCase);
        // The union of folder names from plugins and patchers. A package in both appears once.
        foreach (var root in new[] { pluginRoot, patcherRoot })
            if (Directory.Exists(root))
                foreach (var folder in Directory.GetDirectories(root))
                    packages.Add(Path.GetFileName(folder));

        List<ProfileMod> mods = new();
        string? midgardPlus = null;
        foreach (var name in packages)
        {
            var plugin = Path.Combine(pluginRoot, name);
            var patcher = Path.Combine(patcherRoot, name);
            var patcherSource = Directory.Exists(patcher) ? patcher : null;

            // A mod is on unless mods.yml lists it unticked, or its files look renamed away. A mod
            // missing from mods.yml, or no mods.yml at all, counts as on.
            bool on = !(onList.TryGetValue(name, out var ticked) && !ticked)
                      && !LooksDisabled(plugin, patcherSource);

            string? version = ReadVersion(plugin) ?? (patcherSource is null ? null : ReadVersion(patcherSource));

            // A manifest without version_number falls back to mods.yml, then to the DLL itself.
            version ??= versions.TryGetValue(name, out var listed)
                ? listed
                : PluginScan.DllVersion(plugin) ?? (patcherSource is null ? null : PluginScan.DllVersion(patcherSource));

            string why = "";
            bool copy = true;
            if (!FullNameRx.IsMatch(name))
            {
                copy = false;
                why = "not a Thunderstore package folder";
            }
            else if (OtherModInstaller.PluginFolderFor("C:\\x", name) == null)
            {
                copy = false;
                why = "comes with Install MidgardPlus";

                if (name.EndsWith("-MidgardPlus", StringComparison.OrdinalIgnoreCase))
                    midgardPlus = version ?? "unknown";
            }

            mods.Add(new ProfileMod(name, plugin, version, on, copy, why) { PatcherFolder = patcherSource });
        }

        // Counts only files sitting directly in plugins, not in subfolders.
        int loose = Directory.Exists(pluginRoot)
            ? Directory.GetFiles(pluginRoot).Length
            : 0;

        return new ModProfile(manager, Path.GetFileName(dir), dir, mods)
        {
            HasModList = hasList,
            MidgardPlusVersion = midgardPlus,
            LooseFiles = loose,
        };
    }

    /// <summary>
    /// Whether a package is switched off rather than missing. A manager that turns a mod off
    /// renames its files rather than deleting them, so a package with a `.old` file and no live
    /// DLL in either of its folders is off. One that still has a DLL is not turned off.
    /// </summary>
    public static bool LooksDisabled(string pluginFolder, string? patcherFolder)
    {
        bool moved = false;
        foreach (var folder in new[] { pluginFolder, patcherFolder })
        {
            if (folder is null || !Directory.Exists(folder)) continue;

            // Any live DLL in either folder, at any depth, means not off, even when .old files sit
            // beside it.
            if (Directory.EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories).Any())
                return false;

            moved = moved || Directory.EnumerateFiles(folder, "*.old", SearchOption.AllDirectories).Any();
        }
        // Both folders missing gives false: nothing is there to look renamed.
        return moved;
    }

    /// <summary>mod name → enabled, from the file r2modmanPlus writes for a profile. A
    /// missing file means nothing to read, which is not the same as every mod being off,
    /// so that comes back empty and the caller keeps everything.</summary>
    public static Dictionary<string, bool> ReadModsYml(string path)
    {
        if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
        return ParseModsYml(File.ReadLines(path));
    }

    /// <summary>
    /// mods.yml is YAML in one fixed shape: a top-level list of mods, each with a "name", an
    /// "enabled" flag and a "versionNumber", either as a map of major, minor and patch or as one
    /// dotted value. Other keys are ignored. This reads that shape rather than arbitrary YAML;
    /// a mod with no readable "enabled" counts as on.
    /// </summary>
    public static Dictionary<string, bool> ParseModsYml(IEnumerable<string> lines) => ParseModsYml(lines, null);

    /// <summary>The same file, and the version of each mod as well, for mods whose own files
    /// don't say what release they are.</summary>
    public static Dictionary<string, bool> ParseModsYml(IEnumerable<string> lines, Dictionary<string, string>? versions)
    {
        bool inVersion = false;
        int? major = null, minor = null, patch = null;
        Dictionary<string, bool> result = new(StringComparer.OrdinalIgnoreCase);
        string? name = null;
        bool? on = null;

        void Flush()
        {
            // An entry with no name, or an empty one, is dropped.
            if (!string.IsNullOrEmpty(name))
            {
                // No readable "enabled" means on. A version is kept only when major, minor and
                // patch were all read.
                result[name] = on ?? true;
                if (versions is not null && major is not null && minor is not null && patch is not null)
                    versions[name] = $"{major}.{minor}.{patch}";
            }
            name = null;
            on = null;
            inVersion = false;
            major = minor = patch = null;
        }

        // -1 until a list item "- " is seen: YAML indentation is free-form, so recognising keys by
        // raw column gets half-indented mod entries wrong. Keys are recognised by their depth inside
        // that list item instead, which holds for either style.
        int item = -1, depth = -1;
        bool pending = false;
        // A dash with nothing after it names no key, so the column of what comes next is not known
        // until a later line arrives.
        foreach (var raw in lines)
        {
            // Tabs count as four columns, so a tab-indented line compares with space-indented
            // ones.
            var line = raw.Replace("\t", "    ").TrimEnd();
            var text = line.TrimStart();
            // A "#" line is skipped only when '#' is its first non-blank character.
            if (text.Length == 0 || text.StartsWith("#") || text == "---") continue;

            int column = line.Length - text.Length;

            // A new list entry begins no deeper than the previous one. A list nested inside an entry
            // is not a new mod, so a deeper "- " must not walk item out to where that list's items sit.
            if ((text == "-" || text.StartsWith("- ")) && (item < 0 || column <= item))
            {
                Flush();
                item = column;
                string body = text[1..];
                string trimmed = body.TrimStart();
                if (trimmed.Length == 0) { pending = true; continue; }
                pending = false;
                // Depth is the column where the item's first key starts. For "  - name: X" the
                // dash is at column 2, one space follows it, so depth is 2 + 1 + 1 = 4, and a
                // following "    enabled: true" at column 4 is read as a key of the same mod.
                depth = column + 1 + (body.Length - trimmed.Length);
                text = trimmed;
                column = depth;
            }

            if (item >= 0)
            {
                // A non-dash line at or left of the item's column ends the list. The last mod is
                // flushed and keys are read by plain column again until the next "- ".
                if (column <= item) { Flush(); item = -1; depth = -1; pending = false; continue; }
                // After a bare "-", the first line that follows sets the key column for that item.
                if (pending) { depth = column; pending = false; }
                // Lines at any other column are ignored, except deeper lines right after an empty
                // versionNumber, which hold its major, minor and patch.
                if (column != depth) { if (inVersion && column > depth) VersionPart(text, ref major, ref minor, ref patch); continue; }
            }

            int c = text.IndexOf(':');
            if (c <= 0) continue;
            string key = text[..c].Trim().Trim('"', '\''), value = YamlScalar(text[(c + 1)..]);
            // Any other key at item depth clears this, so a later deeper line is not taken as a
            // version part.
            inVersion = key.Equals("versionNumber", StringComparison.OrdinalIgnoreCase) && value.Length == 0;

            // versionNumber written on one line as MAJOR.MINOR.PATCH.
            if (key.Equals("versionNumber", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
            {
                string[] vparts = value.Split('.');
                if (vparts.Length >= 3 &&
                    int.TryParse(vparts[0], out int mj) &&
                    int.TryParse(vparts[1], out int mi) &&
                    int.TryParse(vparts[2], out int pa))
                {
                    major = mj; minor = mi; patch = pa;
                }
            }

            if (key.Equals("name", StringComparison.OrdinalIgnoreCase))
            {
                // Outside a list item, a second name closes the previous mod.
                if (item < 0 && name != null) Flush();
                name = value;
            }
            else if (key.Equals("enabled", StringComparison.OrdinalIgnoreCase)) { on = YamlBool(value) ?? on; }
        }

        Flush();
        return result;
    }

    /// <summary>The value of a one-line YAML scalar, with a trailing comment stripped and quotes off.</summary>
    private static string YamlScalar(string text)
    {
        string v = text.Trim();
        if (v.Length > 0 && (v[0] == '"' || v[0] == '\''))
        {
            char q = v[0];
            int end = v.IndexOf(q, 1);
            while (q == '\'' && end > 0 && end + 1 < v.Length && v[end + 1] == '\'') end = v.IndexOf(q, end + 2);
            // With no closing quote, everything after the opening quote is taken.
            string raw = end > 0 ? v[1..end] : v[1..];
            // The two quote styles escape opposite things: a YAML double-quoted scalar escapes the
            // double quote, and a single-quoted one escapes by doubling the single quote.
            return q == '\'' ? raw.Replace("''", "'") : raw.Replace("\\\"", "\"");
        }

        // A '#' only starts a comment after a space, so "a#b" stays whole. Quoted values returned
        // above never reach this.
        int comment = v.IndexOf(" #", StringComparison.Ordinal);
        return (comment >= 0 ? v[..comment] : v).Trim();
    }

    /// <summary>One numeric part of r2modman's versionNumber map, wherever it sits, since we do not rely on its order.</summary>
    private static void VersionPart(string line, ref int? major, ref int? minor, ref int? patch)
    {
        int c = line.IndexOf(':');
        if (c <= 0) return;
        string key = line[..c].Trim().Trim('"', '\'');
        // A part that isn't a whole number is ignored and leaves the version incomplete.
        if (!int.TryParse(YamlScalar(line[(c + 1)..]), out var n)) return;
        if (key.Equals("major", StringComparison.OrdinalIgnoreCase)) major = n;
        else if (key.Equals("minor", StringComparison.OrdinalIgnoreCase)) minor = n;
        else if (key.Equals("patch", StringComparison.OrdinalIgnoreCase)) patch = n;
    }

    /// <summary>
    /// Accepts the YAML 1.1 spellings. Anything else gives null, which the caller treats as not
    /// said.
    /// </summary>
    private static bool? YamlBool(string value) => value.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "y" => true,
        "false" or "no" or "off" or "n" => false,
        _ => null,
    };

    private static string? ReadVersion(string folder)
    {
        try
        {
            var manifest = Path.Combine(folder, "manifest.json");
            if (!File.Exists(manifest)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            // A version_number that isn't a string throws in GetString and comes back as null via
            // the catch.
            return doc.RootElement.TryGetProperty("version_number", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Copies the chosen mods into the game, with their config. Throws if BepInEx is not
    /// installed in the game yet.
    /// </summary>
    public static ImportResult Import(string game, ModProfile profile, IProgress<InstallStep>? log = null)
    {
        if (!ValheimLocator.BepInExInstalled(game))
            throw new InvalidOperationException(
                Lang.S("BepInEx isn't installed yet. Press Install MidgardPlus first, then import."));

        int installed = 0, skipped = 0, failed = 0;
        List<string> notes = new();
        List<string> present = new();

        // A null installed version gives no note. Only a differing one does.
        if (profile.MidgardPlusVersion is { } theirs)
        {
            // MidgardPlus is this launcher's to update. A different build in the profile is
            // noted, never copied in.
            var ours = ValheimLocator.InstalledModVersion(game);
            if (ours is not null && !string.Equals(ours, theirs, StringComparison.OrdinalIgnoreCase))
                notes.Add(Lang.S("The profile has MidgardPlus {0} and you have {1}. I kept yours. The launcher's Install and Update button is the only thing that changes MidgardPlus.", theirs, ours));
        }

        foreach (var mod in profile.Mods)
        {
            if (!mod.Importable || !mod.Enabled) { skipped++; continue; }

            var pluginTarget = OtherModInstaller.PluginFolderFor(game, mod.FullName);
            var patcherTarget = OtherModInstaller.PatcherFolderFor(game, mod.FullName);
            // Skipped with no note when no target folder is given for the name.
            if (pluginTarget is null || patcherTarget is null) { skipped++; continue; }

            // Set once the copy has actually begun, so a failure part-way (a locked file is usually
            // the game, still running) removes what was half-copied.
            bool wroteNew = false;
            bool wrotePatcher = false;
            try
            {
                // A DLL already in the game wins. Two copies of a plugin both load, and neither
                // knows about the other.
                if (OtherCopy(game, pluginTarget, mod.Folder) is { } taken)
                {
                    notes.Add(Lang.S("{0} is already in BepInEx\\plugins\\{1}, so I didn't copy it again. Two copies would both load. Delete that one and import again if you want the profile's version.", mod.FullName, taken));
                    skipped++;
                    present.Add(mod.FullName);
                    continue;
                }

                // A folder that is there with the launcher's marker is an older copy of ours and is
                // replaced. A folder without it was put there by something else and is left alone.
                OtherModInstaller.Marker? stale = null;
                if (Directory.Exists(pluginTarget))
                {
                    stale = OtherModInstaller.ReadMarker(pluginTarget);
                    if (stale is null)
                    {
                        notes.Add(Lang.S("{0} is already in BepInEx\\plugins and the launcher didn't put it there, so I left it alone.", mod.FullName));
                        skipped++;
                        present.Add(mod.FullName);
                        continue;
                    }
                }

                // A patcher folder that is there and didn't come with our copy is left alone too.
                bool hasPatcher = mod.PatcherFolder is not null && Directory.Exists(mod.PatcherFolder);
                if (hasPatcher && Directory.Exists(patcherTarget))
                {
                    // With no marked plugin copy (stale is null), any existing patcher folder
                    // counts as someone else's.
                    if (stale?.HasPatchers != true)
                    {
                        notes.Add(Lang.S("{0} has a patcher, and BepInEx\\patchers\\{0} is already there from somewhere else. I skipped the mod so nothing gets mixed up. Delete that folder and import again."
                            , mod.FullName));
                        skipped++;
                        // Unlike the two skips above, this mod is not added to Present, since its
                        // plugin is not in the game.
                        continue;
                    }
                }

                log?.Report(new InstallStep(Lang.S("Copying {0}", mod.FullName), mod.Version ?? ""));

                // Only once every check above has passed: a skipped mod never had anything taken off it.
                if (stale is not null) OtherModInstaller.Uninstall(game, pluginTarget);

                // Set before the first file is written, so from here any failure deletes the whole
                // plugin target. That includes when an older marked copy was uninstalled just
                // above.
                wroteNew = true;
                if (Directory.Exists(mod.Folder))
                    CopyTree(mod.Folder, pluginTarget);
                else
                    Directory.CreateDirectory(pluginTarget);

                if (hasPatcher)
                {
                    wrotePatcher = true;
                    CopyTree(mod.PatcherFolder!, patcherTarget);
                }

                // Written only after every file copied, so an exception part-way reaches the catch
                // before any marker exists in the target.
                var marker = new OtherModInstaller.Marker(
                    mod.FullName, mod.Version ?? "unknown", DateTimeOffset.Now,
                    HasPatchers: hasPatcher, SkippedFiles: 0);
                File.WriteAllText(Path.Combine(pluginTarget, "installed-by-MidgardPlusLauncher.json"),
                    JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
                installed++;
                present.Add(mod.FullName);
            }
            catch (Exception ex)
            {
                failed++;
                TryDelete(wroteNew ? pluginTarget : null);
                TryDelete(wrotePatcher ? patcherTarget : null);
                notes.Add(Lang.S("{0} didn't copy: {1} I cleaned up the half-copied files, so the game won't load a broken copy. Fix whatever blocked it (often the game still running, or a full disk) and import again."
                    , mod.FullName, ex.Message));
            }
        }

        // Configs are copied whatever happened to the mods above, including mods that failed or
        // were skipped.
        int configCopied = 0;
        var profileConfig = Path.Combine(profile.Path, "BepInEx", "config");
        var gameConfig = Path.Combine(game, "BepInEx", "config");
        if (Directory.Exists(profileConfig))
        {
            var fails = new List<string>();
            configCopied = CopyNewFiles(profileConfig, gameConfig, fails);
            if (fails.Count > 0)
                notes.Add(Lang.S("{0} didn't copy. First one: {1}", Lang.Count(fails.Count, "{0} config file", "{0} config files"), fails[0]));
        }

        return new ImportResult(installed, skipped, configCopied, notes)
        {
            Failed = failed,
            Present = present,
            StepAsides = Compatibility.StepAsideHits(present),
        };
    }

    /// <summary>Everything a report says, in the same order whether or not there is a dialog saying it.</summary>
    public static string Report(ImportResult r)
    {
        // A step-aside mod in the profile imports like any other mod. Tell them what it does,
        // because the game can behave differently with it.
        var sb = new StringBuilder();
        foreach (var note in r.Notes)
            sb.Append(note).Append("\n\n");
        var warn = Compatibility.StepAsideBlock(r.Present);
        if (warn.Length > 0)
            sb.Append(warn);
        // Drops the blank lines left after the last note when there is no step-aside block.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Needs at least one dash between word parts: "Owner-Mod" matches, "Mod" and "Owner-" don't.
    /// </summary>
    private static readonly Regex FullNameRx = new(@"^[A-Za-z0-9_]+(-[A-Za-z0-9_]+)+$");

    private static void TryDelete(string? dir)
    {
        if (dir is null) return;
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>Where in BepInEx\plugins a DLL of this mod already sits outside <paramref name="target"/>,
    /// relative to plugins, or null. DLLs inside other folders the launcher manages don't count.</summary>
    public static string? OtherCopy(string game, string target, string modFolder)
    {
        var plugins = Path.Combine(game, "BepInEx", "plugins");
        if (!Directory.Exists(plugins) || !Directory.Exists(modFolder)) return null;

        var wanted = new HashSet<string>(
            Directory.GetFiles(modFolder, "*.dll", SearchOption.AllDirectories).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n))!,
            StringComparer.OrdinalIgnoreCase);
        // A mod with no DLL, such as a config-only or patcher-only package, can't clash here.
        if (wanted.Count == 0) return null;

        // The trailing separator keeps a sibling such as "ModX" from counting as inside "Mod".
        var own = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var root = Path.GetFullPath(plugins);

        foreach (var hit in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(hit);
            if (full.StartsWith(own, StringComparison.OrdinalIgnoreCase) || !wanted.Contains(Path.GetFileName(hit)))
                continue;

            // A copy inside another folder that carries the launcher's marker is not a stranger's.
            var top = Path.GetRelativePath(root, full).Split(Path.DirectorySeparatorChar)[0];
            // A DLL in a different folder that has the launcher's marker is skipped. A DLL loose
            // in the target's own top folder is not.
            if (Directory.Exists(Path.Combine(root, top)) && OtherModInstaller.ReadMarker(Path.Combine(root, top)) != null)
                if (!string.Equals(Path.GetFullPath(Path.Combine(root, top)) + Path.DirectorySeparatorChar, own, StringComparison.OrdinalIgnoreCase))
                    continue;

            return Path.GetRelativePath(plugins, hit);
        }
        return null;
    }

    /// <summary>Copies files this game does not already have, without overwriting any, so a config
    /// the user changed is never replaced. Files that don't copy are added to
    /// <paramref name="errors"/> for the caller to report.</summary>
    public static int CopyNewFiles(string from, string to, ICollection<string>? errors = null)
    {
        int n = 0;
        var root = Path.GetFullPath(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file);

            // A path that ends up outside the destination is skipped. Containment is judged on the
            // full path plus a separator, since a prefix alone says BepInEx\coreX sits inside
            // BepInEx\core.
            var dest = Path.GetFullPath(Path.Combine(root, rel));
            // Keeps a relative path like "..\x" from writing outside the game's config folder.
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;

            // An existing file is neither counted nor reported.
            if (File.Exists(dest)) continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // A file that appears between the check above and this copy throws, and is
                // reported instead of being replaced.
                File.Copy(file, dest, overwrite: false);
                n++;
            }
            catch (Exception ex)
            {
                errors?.Add($"{rel}: {ex.Message}");
            }
        }
        return n;
    }

    private static void CopyTree(string from, string to)
    {
        // Empty subfolders are recreated too, and files already at the target are overwritten.
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }
}
