using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MidgardPlusLauncher.Core;

/// <summary>One overlap rule: a mod's feature becomes redundant when a MidgardPlus setting is on and
/// a mod that provides the feature is installed. `NameKeywords` and `Keywords` are regexes, not bare
/// words, compiled case-insensitive and culture-invariant into `NameRx` and `TextRx`. `Covers` says how
/// far the feature reaches, `IfBoth` what happens when both run.</summary>
public sealed record OverlapRule(
    string Id,
    string Feature,
    string[] Settings,
    string Covers,
    string IfBoth,
    string[] Packages,
    string[] NameKeywords,
    string[] Keywords)
{
    /// <summary>
    /// Compiled once when the record is built, so a bad pattern throws here. A `with` copy keeps
    /// these arrays even if it replaces `NameKeywords` or `Keywords`.
    /// </summary>
    internal Regex[] NameRx { get; } = NameKeywords.Select(Compile).ToArray();
    internal Regex[] TextRx { get; } = Keywords.Select(Compile).ToArray();

    /// <summary>
    /// Case-insensitive and culture-invariant, so a keyword matches any casing of a mod name
    /// without depending on the current culture.
    /// </summary>
    private static Regex Compile(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
