namespace MidgardPlusLauncher.Core;

/// <summary>One heading of a settings page and the settings under it; IsKeys for the keyboard shortcuts.</summary>
public sealed record SettingGroup(string Name, bool IsKeys, List<ConfigEntry> Entries);
