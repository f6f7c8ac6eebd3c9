namespace MidgardPlusLauncher.Core;

/// <summary>The built-in settings list, for an installed mod that ships no midgardplus-settings.json:
/// each feature's own setting, a switch that starts off, or text for the settings a picker edits.</summary>
public static class SettingSchema
{
    public static List<ConfigEntry> Build()
    {
        var list = new List<ConfigEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in FeatureCatalog.All)
        {
            if (!seen.Add(f.Section + "/" + f.Key)) continue;
            bool text = SettingPickers.All.Any(p => string.Equals(p.Key, f.Key, StringComparison.OrdinalIgnoreCase));
            var value = text ? "" : "false";
            list.Add(new ConfigEntry
            {
                Section = f.Section, Key = f.Key, Description = f.LineEn,
                TypeName = text ? "String" : "Boolean",
                DefaultValue = value, Value = value, OriginalValue = value, LineIndex = -1,
            });
        }
        return list;
    }
}
