namespace MidgardPlusLauncher.Core;

/// <summary>How a game folder's mod loader stands when the game is started.</summary>
public static class VanillaPlay
{
    /// <summary>NoMods without BepInEx, AlreadyOff when doorstop_config.ini beside the exe says
    /// <c>enabled = false</c>, Doorstop otherwise.</summary>
    public static VanillaRoute LoaderState(string game)
    {
        if (!ValheimLocator.BepInExInstalled(game)) return VanillaRoute.NoMods;
        var ini = Path.Combine(game, "doorstop_config.ini");
        try
        {
            if (File.Exists(ini) && File.ReadLines(ini).Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\s*enabled\s*=\s*false\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                return VanillaRoute.AlreadyOff;
        }
        catch (IOException) { }
        return VanillaRoute.Doorstop;
    }
}
