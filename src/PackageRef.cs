using System.Text.RegularExpressions;
namespace MidgardPlusLauncher.Core;

/// <summary>A Thunderstore package in `Namespace-Name-X.Y.Z` form, as a `dependencies.txt` lists it.
/// Parsed from the right side, making `a-b-c-1.2.3` namespace `a-b`, name `c`: the last dash before
/// the version separates namespace from name, so the name itself must not contain one.</summary>
public sealed record PackageRef(string Namespace, string Name, string Version)
{
    private static readonly Regex NameRx = new("^[A-Za-z0-9_]+$");
    private static readonly Regex NamespaceRx = new("^[A-Za-z0-9_]+(-[A-Za-z0-9_]+)*$");
    private static readonly Regex VersionRx = new(@"^\d+(\.\d+){0,3}$");

    public string FullName => $"{Namespace}-{Name}";

    public static PackageRef? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        var vDash = t.LastIndexOf('-');
        // No dash, or a dash only at index 0, leaves no version. "Foo-Bar-1.2.3" gives version
        // "1.2.3" and rest "Foo-Bar".
        if (vDash <= 0) return null;
        var version = t[(vDash + 1)..];
        var rest = t[..vDash];
        var nameDash = rest.LastIndexOf('-');
        // The rest needs a dash after index 0 as well, so "Bar-1.2.3" is rejected for lacking a
        // namespace.
        if (nameDash <= 0) return null;
        var name = rest[(nameDash + 1)..];
        var ns = rest[..nameDash];
        return VersionRx.IsMatch(version) && NameRx.IsMatch(name) && NamespaceRx.IsMatch(ns)
            ? new(ns, name, version)
            : null;
    }
}
