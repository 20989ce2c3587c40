/*
 * Turns a command-line argument array into an immutable options record. Parse walks the arguments
 * once from built-in defaults, matching each flag and consuming the value after it. Unknown flags
 * and unparsable values are skipped. Mask text goes through TryParsePlayerMask, and blank
 * supplemental map paths become null when the record is built.
 */
using System.Globalization;
using ValmeRio.Shared;

internal sealed record SidecarOptions(
    int? Pid,
    int? OwnerPid,
    double Width,
    double Height,
    string? FeedPath,
    bool Hidden,
    string Hotkey,
    string? SupplementalMotionMap,
    int? SupplementalPid,
    string? SupplementalMotionMap2,
    int? SupplementalPid2,
    int? ActivePlayerCount,
    int? ActivePlayerMask,
    string? PrimaryMotionMap = null)
{
    public static SidecarOptions Parse(string[] args)
    {
        int? pid = null;
        int? ownerPid = null;
        // Absent flags leave these defaults; 1320 by 820 sits inside the width and height clamp
        // ranges.
        double width = 1320;
        double height = 820;
        string? feedPath = null;
        var hidden = false;
        var hotkey = RadarHotkeyBinding.Default;
        string? supplementalMotionMap = null;
        int? supplementalPid = null;
        string? supplementalMotionMap2 = null;
        int? supplementalPid2 = null;
        int? activePlayerCount = null;
        int? activePlayerMask = null;
        string? primaryMotionMap = null;

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            // The pre-increment in the condition consumes the value before TryParse runs, so an
            // unparsable value such as "--pid abc" is skipped rather than read as a flag; a
            // trailing flag with no value is ignored.
            if (arg == "--pid" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedPid))
                pid = parsedPid;
            else if (arg == "--owner-pid" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedOwnerPid))
                ownerPid = parsedOwnerPid;
            else if (arg == "--primary-motion-map" && index + 1 < args.Length)
                primaryMotionMap = args[++index];
            else if (arg == "--width" && index + 1 < args.Length && double.TryParse(args[++index], out var parsedWidth))
                width = Math.Clamp(parsedWidth, 960, 2560);
            else if (arg == "--height" && index + 1 < args.Length && double.TryParse(args[++index], out var parsedHeight))
                height = Math.Clamp(parsedHeight, 620, 1440);
            else if (arg == "--feed" && index + 1 < args.Length)
                feedPath = args[++index];
            else if (arg is "--minimized" or "--hidden")
                hidden = true;
            else if (arg == "--hotkey" && index + 1 < args.Length)
                hotkey = RadarHotkeyBinding.NormalizeOrDefault(args[++index]);
            else if (arg == "--supplemental-motion-map" && index + 1 < args.Length)
                supplementalMotionMap = args[++index];
            else if (arg == "--supplemental-pid" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedSupplementalPid))
                supplementalPid = parsedSupplementalPid <= 0 ? null : parsedSupplementalPid;
            else if (arg == "--supplemental-motion-map-2" && index + 1 < args.Length)
                supplementalMotionMap2 = args[++index];
            else if (arg == "--supplemental-pid-2" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedSupplementalPid2))
                supplementalPid2 = parsedSupplementalPid2 <= 0 ? null : parsedSupplementalPid2;
            else if (arg == "--active-player-count" && index + 1 < args.Length && int.TryParse(args[++index], out var parsedPlayerCount))
                activePlayerCount = parsedPlayerCount is >= 1 and <= 6 ? parsedPlayerCount : null;
            else if (arg == "--active-player-mask" && index + 1 < args.Length)
            {
                // An invalid mask still consumes its value but keeps the previous mask.
                if (TryParsePlayerMask(args[++index], out var mask))
                    activePlayerMask = mask;
            }
        }

        // The primary map path is not blank-checked, unlike the supplemental ones.
        return new SidecarOptions(
            pid,
            ownerPid,
            width,
            height,
            feedPath,
            hidden,
            hotkey,
            string.IsNullOrWhiteSpace(supplementalMotionMap) ? null : supplementalMotionMap,
            supplementalPid,
            string.IsNullOrWhiteSpace(supplementalMotionMap2) ? null : supplementalMotionMap2,
            supplementalPid2,
            activePlayerCount,
            activePlayerMask,
            primaryMotionMap);
    }

    /// <summary>
    /// Accepts decimal or 0x-prefixed hex, keeps only the low six bits, and succeeds only if at
    /// least one of them remains set.
    /// </summary>
    private static bool TryParsePlayerMask(string? value, out int mask)
    {
        mask = 0;
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        bool parsed;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // The HexNumber style does not accept a 0x prefix, so it is sliced off first.
            parsed = int.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mask);
        }
        else
        {
            parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out mask);
        }

        // Example: "0x41" is 65, masked to 1, so true; "64" masks to 0, so false.
        mask &= 0b0011_1111;
        return parsed && mask > 0;
    }
}
