using System;
using System.Linq;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Ways people actually type keys in, and the names Unity uses. Config files use the Unity form
/// because it is the cross platform one. A player looking at X or W does not also see BackQuote, so
/// each entry also takes the word they typed or the key's own WPF name, and works out the 1 on its
/// own. Shared by the in window Keybindings tab and the mods window prompt, so "X" means the same
/// key in both.
/// </summary>
public static class KeyNames
{
    static readonly string[] Letters = Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString()).ToArray();

    /// <summary>
    /// Ordinal, so a lookup must match case exactly. One does its own case-insensitive scan, and
    /// FromWpfKey relies on WPF names already matching this casing.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> Valid = new(
    [
        .. Letters,
        .. Enumerable.Range(0, 10).Select(i => "Alpha" + i),
        .. Enumerable.Range(0, 10).Select(i => "Keypad" + i),
        .. Enumerable.Range(1, 15).Select(i => "F" + i),
        "Space", "Return", "KeypadEnter", "Tab", "Escape", "Backspace", "Delete", "Insert",
        "Home", "End", "PageUp", "PageDown",
        "UpArrow", "DownArrow", "LeftArrow", "RightArrow",
        "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt",
        "LeftBracket", "RightBracket", "Semicolon", "Quote", "Comma", "Period", "Slash",
        "Backslash", "Minus", "Equals", "BackQuote", "CapsLock", "Print", "Pause",
        "KeypadPlus", "KeypadMinus", "KeypadMultiply", "KeypadDivide", "KeypadPeriod",
        "Mouse0", "Mouse1", "Mouse2", "Mouse3", "Mouse4", "Mouse5", "Mouse6",
    ], StringComparer.Ordinal);

    /// <summary>
    /// Case-insensitive, so "ESC", "Esc" and "esc" all give Escape.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> Spellings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["["] = "LeftBracket", ["]"] = "RightBracket", [";"] = "Semicolon", ["'"] = "Quote",
        [","] = "Comma", ["."] = "Period", ["/"] = "Slash", ["\\"] = "Backslash",
        ["-"] = "Minus", ["="] = "Equals", ["`"] = "BackQuote", [" "] = "Space",
        ["esc"] = "Escape", ["enter"] = "Return", ["ctrl"] = "LeftControl", ["control"] = "LeftControl",
        ["shift"] = "LeftShift", ["alt"] = "LeftAlt", ["del"] = "Delete", ["ins"] = "Insert",
        ["up"] = "UpArrow", ["down"] = "DownArrow", ["left"] = "LeftArrow", ["right"] = "RightArrow",
        ["pgup"] = "PageUp", ["pgdn"] = "PageDown", ["backspace"] = "Backspace",
    };

    static readonly char[] Separators = [' ', '+', ',', ';', '|'];

    /// <summary>
    /// One key from whatever the player typed: a word they know, a symbol, or the game's own
    /// name (D1, Alpha1, F1 all work). Null if it is not one.
    /// </summary>
    public static string? One(string typed)
    {
        var name = typed.Trim();
        if (name.Length == 0) return null;

        // Spellings is checked first, so "del" and "esc" resolve before the other rules.
        if (Spellings.TryGetValue(name, out var spelled)) return spelled;
        // A bare 1 means Alpha1, which is what the game and Unity call the top row.
        if (name.Length == 1 && char.IsAsciiDigit(name[0])) return "Alpha" + name;
        // A single letter is stored in upper case, so "x" gives "X".
        if (name.Length == 1 && char.IsAsciiLetter(name[0])) return char.ToUpperInvariant(name[0]).ToString();

        // Case-insensitive scan of Valid, so "f1" gives "F1" and "alpha1" gives "Alpha1".
        var hit = Valid.FirstOrDefault(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase)) ?? "";
        return hit.Length > 0 ? hit : null;
    }

    /// <summary>
    /// A whole box worth of typed keys, in the form the game reads: joined with " + ", the form the
    /// original plugin and the curated entries use. Empty text is none of them. Null if anything is
    /// not a key, so the caller can refuse rather than write garbage.
    /// </summary>
    public static string? Normalize(string typed)
    {
        // Blank text gives "", which means no key. This is kept apart from null, which means the
        // text could not be read.
        if (string.IsNullOrWhiteSpace(typed)) return "";
        // A separator typed on its own is the key itself.
        if (typed.Trim() is { Length: 1 } lone && Separators.Contains(lone[0])) return One(lone);

        var found = new System.Collections.Generic.List<string>();
        foreach (var part in typed.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var key = One(part);
            // One unknown part rejects the whole box, not just that part.
            if (key is null) return null;
            // A combo with one key twice ("h h") is one key, not two.
            if (!found.Contains(key)) found.Add(key);
        }
        // Keys stay in the order typed. For example "ctrl+x" gives "LeftControl + X".
        return string.Join(" + ", found);
    }

    /// <summary>True for an entry the game reads as a key, so the prompt knows what it is asking.</summary>
    public static bool IsKeybind(ConfigEntry entry) =>
        string.Equals(entry.TypeName, "KeyboardShortcut", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The game's name for a key the capture box got from WPF, or null if it has no equivalent. WPF
    /// and Unity disagree by spelling on a dozen keys, and writing Quotes into the box stores a combo
    /// the game can never match.
    /// </summary>
    public static string? FromWpfKey(string wpfKeyName)
    {
        // The match is exact and case-sensitive, on WPF's own spelling.
        switch (wpfKeyName)
        {
            case "OemOpenBrackets": return "LeftBracket";
            case "OemCloseBrackets": return "RightBracket";
            // WPF's Key enum gives Oem1 and OemSemicolon the same value, so the key's name can
            // arrive as either one.
            case "Oem1": case "OemSemicolon": return "Semicolon";
            case "OemQuestion": return "Slash";
            case "OemBackslash": case "OemPipe": return "Backslash";
            case "OemQuotes": return "Quote";
            case "OemPeriod": return "Period";
            case "OemComma": return "Comma";
            case "OemMinus": return "Minus";
            // OemPlus is the key marked =/+, which the game calls Equals.
            case "OemPlus": return "Equals";
            case "OemTilde": return "BackQuote";
            case "Back": return "Backspace";
            case "Return": return "Return";
            case "Capital": return "CapsLock";
            case "LeftCtrl": return "LeftControl";
            case "RightCtrl": return "RightControl";
            // WPF reports the Alt key as System, and it is stored here as the left one.
            case "System": return "LeftAlt";
            case "Divide": return "KeypadDivide";
            case "Subtract": return "KeypadMinus";
            case "Multiply": return "KeypadMultiply";
            case "Add": return "KeypadPlus";
            case "Decimal": return "KeypadPeriod";
            case "Prior": return "PageUp";
            case "Next": return "PageDown";
            case "Up": return "UpArrow";
            case "Down": return "DownArrow";
            case "Left": return "LeftArrow";
            case "Right": return "RightArrow";
        }

        // WPF's digits are D1..D9, D0. The game's top row is Alpha1..Alpha9, Alpha0.
        if (wpfKeyName.Length == 2 && wpfKeyName[0] == 'D' && char.IsAsciiDigit(wpfKeyName[1]))
            return "Alpha" + wpfKeyName[1];
        // "NumPad5" is 7 characters, and its last one becomes "Keypad5".
        if (wpfKeyName.StartsWith("NumPad", StringComparison.Ordinal) && wpfKeyName.Length == 7 && char.IsAsciiDigit(wpfKeyName[6]))
            return "Keypad" + wpfKeyName[6];

        // The remaining WPF names are already the game's names (A, F1, Space, LeftShift, Mouse0...).
        return Valid.Contains(wpfKeyName) ? wpfKeyName : null;
    }
}
