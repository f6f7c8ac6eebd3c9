namespace MidgardPlusLauncher.Core;

/// <summary>Which of two dotted versions is the later one. A missing part counts as 0, so 1.2.3.0
/// is 1.2.3; text that is no such version ("latest", "unknown", empty) is never newer, and
/// nothing is newer than it.</summary>
public static class VersionOrder
{
    public static bool IsNewer(string? version, string? than)
    {
        var a = Parts(version);
        var b = Parts(than);
        if (a is null || b is null) return false;
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    static long[]? Parts(string? version)
    {
        var text = (version ?? "").Trim().TrimStart('v', 'V');
        if (text.Length == 0) return null;
        var parts = text.Split('.');
        var numbers = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!long.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i])) return null;
        return numbers;
    }
}
