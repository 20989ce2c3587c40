/*
 * Turns hotkey text such as "ctrl+shift+f5" into a RadarHotkeySpec that holds a display string, a
 * modifier bit mask and a virtual-key code, and holds default values, clamp ranges and a six-slot
 * text format for radar circle settings. TryParse splits the text on '+', collects modifier words
 * and one key name, then hands them to TryCreate, which resolves the key through TryResolveKey and
 * rebuilds the display text in a fixed order. ParseOrDefault and NormalizeOrDefault fall back to
 * Tab with no modifiers when parsing fails. The combat range helpers write and read six
 * comma-separated radii, each clamped or zeroed.
 */
namespace ValmeRio.Shared;

public static class RadarHotkeyBinding
{
    /// <summary>
    /// Key name used for blank input in TryParse and as the display text of the fallback spec in
    /// ParseOrDefault.
    /// </summary>
    public const string Default = "Tab";
    /// <summary>
    /// Bit values OR'd together into the spec's modifier mask; Ctrl+Shift, for example, gives
    /// 0x0002 | 0x0004 = 0x0006.
    /// </summary>
    public const int AltModifier = 0x0001;
    public const int ControlModifier = 0x0002;
    public const int ShiftModifier = 0x0004;

    /// <summary>
    /// Case-insensitive aliases mapped to one display label and key code, so different spellings
    /// normalize alike: "Prior", "PageUp" and "Page Up" all become "Page Up" with code 0x21.
    /// </summary>
    private static readonly Dictionary<string, (string Display, uint VirtualKey)> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Back"] = ("Backspace", 0x08),
        ["Backspace"] = ("Backspace", 0x08),
        ["Tab"] = ("Tab", 0x09),
        ["Return"] = ("Enter", 0x0D),
        ["Enter"] = ("Enter", 0x0D),
        ["Pause"] = ("Pause", 0x13),
        ["CapsLock"] = ("Caps Lock", 0x14),
        ["Capital"] = ("Caps Lock", 0x14),
        ["Escape"] = ("Escape", 0x1B),
        ["Space"] = ("Space", 0x20),
        ["PageUp"] = ("Page Up", 0x21),
        ["Prior"] = ("Page Up", 0x21),
        ["PageDown"] = ("Page Down", 0x22),
        ["Next"] = ("Page Down", 0x22),
        ["End"] = ("End", 0x23),
        ["Home"] = ("Home", 0x24),
        ["Left"] = ("Left Arrow", 0x25),
        ["Up"] = ("Up Arrow", 0x26),
        ["Right"] = ("Right Arrow", 0x27),
        ["Down"] = ("Down Arrow", 0x28),
        ["LeftArrow"] = ("Left Arrow", 0x25),
        ["UpArrow"] = ("Up Arrow", 0x26),
        ["RightArrow"] = ("Right Arrow", 0x27),
        ["DownArrow"] = ("Down Arrow", 0x28),
        ["Print"] = ("Print Screen", 0x2C),
        ["Snapshot"] = ("Print Screen", 0x2C),
        ["PrintScreen"] = ("Print Screen", 0x2C),
        ["Insert"] = ("Insert", 0x2D),
        ["Delete"] = ("Delete", 0x2E),
        ["Multiply"] = ("Numpad *", 0x6A),
        ["Add"] = ("Numpad +", 0x6B),
        ["Subtract"] = ("Numpad -", 0x6D),
        ["Decimal"] = ("Numpad .", 0x6E),
        ["Divide"] = ("Numpad /", 0x6F),
        ["Numpad*"] = ("Numpad *", 0x6A),
        ["Numpad-"] = ("Numpad -", 0x6D),
        ["Numpad."] = ("Numpad .", 0x6E),
        ["Numpad/"] = ("Numpad /", 0x6F),
        ["NumLock"] = ("Num Lock", 0x90),
        ["Scroll"] = ("Scroll Lock", 0x91),
        ["ScrollLock"] = ("Scroll Lock", 0x91),
        ["OemSemicolon"] = (";", 0xBA),
        ["Oem1"] = (";", 0xBA),
        ["OemPlus"] = ("=", 0xBB),
        ["OemComma"] = (",", 0xBC),
        ["OemMinus"] = ("-", 0xBD),
        ["OemPeriod"] = (".", 0xBE),
        ["OemQuestion"] = ("/", 0xBF),
        ["Oem2"] = ("/", 0xBF),
        ["OemTilde"] = ("`", 0xC0),
        ["Oem3"] = ("`", 0xC0),
        ["OemOpenBrackets"] = ("[", 0xDB),
        ["Oem4"] = ("[", 0xDB),
        ["OemPipe"] = ("\\", 0xDC),
        ["Oem5"] = ("\\", 0xDC),
        ["OemBackslash"] = ("Oem102", 0xE2),
        ["Oem102"] = ("Oem102", 0xE2),
        ["OemCloseBrackets"] = ("]", 0xDD),
        ["Oem6"] = ("]", 0xDD),
        ["OemQuotes"] = ("'", 0xDE),
        ["Oem7"] = ("'", 0xDE),
        [";"] = (";", 0xBA),
        ["="] = ("=", 0xBB),
        [","] = (",", 0xBC),
        ["-"] = ("-", 0xBD),
        ["."] = (".", 0xBE),
        ["/"] = ("/", 0xBF),
        ["`"] = ("`", 0xC0),
        ["["] = ("[", 0xDB),
        ["\\"] = ("\\", 0xDC),
        ["]"] = ("]", 0xDD),
        ["'"] = ("'", 0xDE)
    };

    /// <summary>
    /// Returns false with spec null when the key cannot be resolved; modifiers need no check
    /// because any mix of the three flags is valid.
    /// </summary>
    public static bool TryCreate(string keyName, bool control, bool alt, bool shift, out RadarHotkeySpec spec)
    {
        spec = null;
        if (!TryResolveKey(keyName, out var displayKey, out var virtualKey))
            return false;

        var modifiers = (control ? ControlModifier : 0) | (alt ? AltModifier : 0) | (shift ? ShiftModifier : 0);
        // Nulls are dropped, so the text always reads Ctrl, Alt, Shift, then the key, whatever the
        // input order; alt with F5 gives "Alt+F5".
        var parts = new[] { control ? "Ctrl" : null, alt ? "Alt" : null, shift ? "Shift" : null, displayKey }
            .Where(part => part is not null);
        spec = new RadarHotkeySpec(string.Join('+', parts), modifiers, virtualKey);
        return true;
    }

    /// <summary>
    /// Blank or null input is not an error: it yields the Tab spec and returns true.
    /// </summary>
    public static bool TryParse(string value, out RadarHotkeySpec spec)
    {
        spec = null;
        if (string.IsNullOrWhiteSpace(value))
            return TryCreate(Default, false, false, false, out spec);

        // The "Numpad +" label holds the separator, so it is read as its key name first.
        var parts = value.Replace("Numpad +", "Add", StringComparison.OrdinalIgnoreCase).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty entries are removed, so input such as "+" or " + " leaves no parts and fails here.
        if (parts.Length == 0)
            return false;

        var control = false;
        var alt = false;
        var shift = false;
        string keyName = null;
        // Modifier words may repeat and sit anywhere; a second non-modifier part fails the whole
        // parse, so "A+B" returns false while "a+ctrl" becomes "Ctrl+A".
        foreach (var part in parts)
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                control = true;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                alt = true;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                shift = true;
            else if (keyName is null)
                keyName = part;
            else
                return false;
        }

        // If every part was a modifier, keyName is still null and TryResolveKey rejects it, so
        // "Ctrl+Alt" returns false.
        return TryCreate(keyName, control, alt, shift, out spec);
    }

    /// <summary>
    /// The fallback is built directly with code 0x09, the same code the Tab entry in the table
    /// resolves to.
    /// </summary>
    public static RadarHotkeySpec ParseOrDefault(string value)
        => TryParse(value, out var spec) ? spec : new RadarHotkeySpec(Default, 0, 0x09);

    /// <summary>
    /// Example: "shift+control+f5" becomes "Ctrl+Shift+F5"; text that cannot be parsed becomes
    /// "Tab".
    /// </summary>
    public static string NormalizeOrDefault(string value)
        => ParseOrDefault(value).DisplayText;

    /// <summary>
    /// Checks run in order and the first match wins; on failure display stays empty and virtualKey
    /// stays 0.
    /// </summary>
    private static bool TryResolveKey(string value, out string display, out uint virtualKey)
    {
        display = string.Empty;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var key = value.Trim();
        // A letter's upper-case character code is its key code: "q" gives display "Q" and 0x51.
        if (key.Length == 1 && char.IsAsciiLetter(key[0]))
        {
            display = char.ToUpperInvariant(key[0]).ToString();
            virtualKey = display[0];
            return true;
        }

        // A digit's character code is its key code: "7" gives 0x37.
        if (key.Length == 1 && char.IsAsciiDigit(key[0]))
        {
            display = key;
            virtualKey = key[0];
            return true;
        }

        // Accepts the "D7" form for top-row digits and reduces it to the plain digit "7" with code
        // 0x37.
        if (key.Length == 2 && key[0] is 'D' or 'd' && char.IsAsciiDigit(key[1]))
        {
            display = key[1].ToString();
            virtualKey = key[1];
            return true;
        }

        // F1 maps to 0x70 and F24 to 0x87; a bare "F" or a number outside 1 to 24 fails the parse
        // and falls through to the table.
        if (key.StartsWith("F", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(key[1..], out var functionNumber)
            && functionNumber is >= 1 and <= 24)
        {
            display = $"F{functionNumber}";
            virtualKey = (uint)(0x70 + functionNumber - 1);
            return true;
        }

        // Numpad digits map from 0x60 upward, so "numpad3" gives "Numpad 3" and 0x63.
        if (key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(key[6..], out var numpadDigit)
            && numpadDigit is >= 0 and <= 9)
        {
            display = $"Numpad {numpadDigit}";
            virtualKey = (uint)(0x60 + numpadDigit);
            return true;
        }

        if (key.StartsWith("Numpad ", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(key[7..], out numpadDigit)
            && numpadDigit is >= 0 and <= 9)
        {
            display = $"Numpad {numpadDigit}";
            virtualKey = (uint)(0x60 + numpadDigit);
            return true;
        }

        // Spaces are removed first so display labels read back in: "Caps Lock" matches "CapsLock"
        // and "Numpad *" matches "Numpad*"; the unaltered key is tried second.
        if (NamedKeys.TryGetValue(key.Replace(" ", string.Empty), out var namedKey)
            || NamedKeys.TryGetValue(key, out namedKey))
        {
            display = namedKey.Display;
            virtualKey = namedKey.VirtualKey;
            return true;
        }

        return false;
    }
}

/// <summary>
/// Opacities are percentages limited to 0 to 100 by ClampOpacity; colors are hex strings.
/// </summary>
public static class RadarPlayerCircleDefaults
{
    public const bool PresenceEnabled = false;
    public const double PresenceRadius = 50;
    public const string PresenceColor = "#69E8A7";
    public const double PresenceOpacity = 85;
    public const double PresenceBorderSize = 2;
    public const double PresenceBackgroundOpacity = 12;
    public const bool PresenceOutsideWarningEnabled = false;
    public const string PresenceOutsideWarningColor = "#F45353";

    public const bool XpRadiusEnabled = false;
    public const double XpRadius = 100;
    public const string XpColor = "#69E8A7";
    public const string XpWarningColor = "#F45353";
    public const double XpOpacity = 85;
    public const double XpBorderSize = 2;
    public const double XpBackgroundOpacity = 8;

    public const bool CombatRangeEnabled = false;
    public const string CombatRangeColor = "#B79CFF";
    public const double CombatRangeOpacity = 80;
    public const double CombatRangeBorderSize = 1.5;
    public const double CombatRangeBackgroundOpacity = 5;

    /// <summary>
    /// Example: 150 becomes 100 and -5 becomes 0.
    /// </summary>
    public static double ClampOpacity(double value) => Math.Clamp(value, 0, 100);
    public static double ClampBorderSize(double value) => Math.Clamp(value, 0.5, 12);

    public static double ClampPresenceRadius(double value) => Math.Clamp(value, 5, 200);
    public static double ClampXpRadius(double value) => Math.Clamp(value, 10, 300);

    /// <summary>
    /// Zero, negative, NaN and infinite values all become 0, while positive values are held to 20
    /// to 300, so 5 becomes 20 and 500 becomes 300.
    /// </summary>
    public static double ClampCombatRange(double value)
        => double.IsFinite(value) && value > 0
            ? Math.Clamp(value, 20, 300)
            : 0;

    /// <summary>
    /// Always writes exactly six values: missing slots are padded with 0 and items past the sixth
    /// are ignored. Invariant culture with "0.##" keeps the dot and at most two decimals, so
    /// [25.456, -3] becomes "25.46,0,0,0,0,0".
    /// </summary>
    public static string FormatCombatRanges(IReadOnlyList<double> radii)
    {
        var values = new string[6];
        for (var index = 0; index < values.Length; index++)
        {
            var radius = index < radii.Count ? ClampCombatRange(radii[index]) : 0;
            values[index] = radius.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Join(',', values);
    }

    /// <summary>
    /// Always returns six values: blank input gives all zeros, a part that does not parse gives 0,
    /// and parts past the sixth are ignored. Because commas separate the parts, only dot decimals
    /// in invariant culture read back correctly.
    /// </summary>
    public static IReadOnlyList<double> ParseCombatRanges(string value)
    {
        var result = new double[6];
        if (string.IsNullOrWhiteSpace(value))
            return result;

        var parts = value.Split(',', StringSplitOptions.TrimEntries);
        for (var index = 0; index < parts.Length && index < result.Length; index++)
        {
            result[index] = double.TryParse(
                parts[index],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed)
                ? ClampCombatRange(parsed)
                : 0;
        }

        return result;
    }
}

/// <summary>
/// Pairs an id and display name with a CompanionHunterBeastType value.
/// </summary>
public sealed record CompanionHunterBeastTypeDefinition(string Id, string DisplayName, CompanionHunterBeastType Type);
