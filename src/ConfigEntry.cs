/*
 * Holds one configuration setting as text plus its metadata, and derives its widget kind,
 * invariant-culture typed accessors and slider bounds from that text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MidgardPlusLauncher.Core;

public sealed class ConfigEntry
{
    public string Section = "", Key = "", Description = "", TypeName = "", DefaultValue = "";
    public List<string> Choices = new();
    public int LineIndex = -1;
    public string Value = "", OriginalValue = "";
    public string? VanillaValue;
    public bool? Synced;
    public string? Scope, Group;
    public bool? Simple;
    public double? Min, Max;

    public bool Changed => !string.Equals(Value, OriginalValue, StringComparison.Ordinal);

    /// <summary>
    /// A Boolean type wins over choices, and choices win over numeric types, so a numeric setting
    /// that has Choices shows as Choice.
    /// </summary>
    public SettingKind Kind =>
        TypeName.Equals("Boolean", StringComparison.OrdinalIgnoreCase) ? SettingKind.Toggle
        : Choices.Count > 0 ? SettingKind.Choice
        : IsNumeric ? SettingKind.Number
        : SettingKind.Text;

    public bool IsNumeric => TypeName is "Single" or "Double" or "Int32" or "Int64" or "Byte" or "Decimal";
    public bool IsInteger => TypeName is "Int32" or "Int64" or "Byte";

    public bool BoolValue
    {
        get => Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        set => Value = value ? "true" : "false";
    }

    public double NumberValue
    {
        // Text that fails to parse yields the parsed default, which is itself 0 when the default
        // also fails to parse.
        get => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : DefaultNumber;
        // Integer types round to a whole number, so 2.6 is stored as "3"; other types keep three
        // decimals.
        set => Value = IsInteger
            ? ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture)
            : Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);
    }

    public double DefaultNumber =>
        double.TryParse(DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    public double SliderMin => Min ?? 0;
    /// <summary>
    /// Without Max, the bound is ten times the absolute default, so a default of -5 gives 50, and a
    /// default of 0 gives 10.
    /// </summary>
    public double SliderMax => Max ?? (Math.Abs(DefaultNumber) > 0 ? Math.Abs(DefaultNumber) * 10 : 10);

    /// <summary>
    /// Compares trimmed text case-insensitively, so "True " matches a default of "true".
    /// </summary>
    public bool IsVanilla => string.Equals(Value.Trim(), DefaultValue.Trim(), StringComparison.OrdinalIgnoreCase);

    public void ResetToDefault() => Value = DefaultValue;
}
