/*
 * Describes dependency outcomes, catalog features with English and Russian labels, and each
 * feature's state over its config entries, handing the on, vanilla and scope checks to
 * FeatureCatalog.
 */
namespace MidgardPlusLauncher.Core;

public sealed record DependencyStatus(
    PackageRef Ref,
    DependencyState State,
    string Note,
    ThunderstorePackage? Package);

public sealed record Feature(
    string Id,
    string Group,
    string Section,
    string Key,
    IReadOnlyList<string> Related,
    string NameEn,
    string NameRu,
    string LineEn,
    string LineRu)
{
    /// <summary>
    /// Yields the main key first, then the related keys in their listed order.
    /// </summary>
    public IEnumerable<string> AllKeys => new[] { Key }.Concat(Related);
    public string Name => Lang.IsRussian ? NameRu : NameEn;
    public string Line => Lang.IsRussian ? LineRu : LineEn;
}

public sealed class FeatureState(Feature feature, ConfigEntry main, IReadOnlyList<ConfigEntry> entries, bool isNew)
{
    public Feature Feature { get; } = feature;
    public ConfigEntry Main { get; } = main;
    public IReadOnlyList<ConfigEntry> Entries { get; } = entries;
    public bool IsNew { get; } = isNew;

    public bool HasToggle => Main.Kind == SettingKind.Toggle;
    public bool On => FeatureCatalog.IsOn(Main);
    /// <summary>
    /// A feature counts as changed when any of its entries, not only Main, differs from vanilla.
    /// </summary>
    public bool Changed => Entries.Any(FeatureCatalog.DiffersFromVanilla);
    public bool AtGameValue => !Changed;
    public FeatureScope Scope => FeatureCatalog.ScopeOf(Main);
}
