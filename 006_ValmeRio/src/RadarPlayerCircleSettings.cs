/*
 * Holds the radar's player-circle display options and answers distance questions about players who
 * share a zone. Parse normalizes raw values: radii, opacities and border sizes go through the
 * RadarPlayerCircleDefaults clamps, blank colors fall back to defaults, opacities become
 * fractions, and the combat-range text becomes a per-player list. Default is built through the
 * same Parse path from the default values. The distance checks measure from MainPlayer's position,
 * so they return false when the main player is missing from the position map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValmeRio.Shared;

/// <summary>
/// Players are numbered 1 to 6, and ActivePlayerMask carries one bit per player in its low six
/// bits.
/// </summary>
sealed record RadarPlayerCircleSettings(
    bool PresenceEnabled,
    double PresenceRadius,
    string PresenceColor,
    double PresenceOpacity,
    double PresenceBorderSize,
    double PresenceBackgroundOpacity,
    bool PresenceOutsideWarningEnabled,
    string PresenceOutsideWarningColor,
    bool XpRadiusEnabled,
    double XpRadius,
    string XpColor,
    string XpWarningColor,
    double XpOpacity,
    double XpBorderSize,
    double XpBackgroundOpacity,
    bool CombatRangeEnabled,
    IReadOnlyList<double> CombatRangeRadii,
    string CombatRangeColor,
    double CombatRangeOpacity,
    double CombatRangeBorderSize,
    double CombatRangeBackgroundOpacity,
    int MainPlayer,
    int ActivePlayerMask)
{
    /// <summary>
    /// Passes null as the combat-range text, so the default radii list is whatever
    /// ParseCombatRanges produces for null. Main player 1 and mask 1 select the first player only.
    /// </summary>
    public static RadarPlayerCircleSettings Default { get; } = Parse(
        RadarPlayerCircleDefaults.PresenceEnabled,
        RadarPlayerCircleDefaults.PresenceRadius,
        RadarPlayerCircleDefaults.PresenceColor,
        RadarPlayerCircleDefaults.PresenceOpacity,
        RadarPlayerCircleDefaults.PresenceBorderSize,
        RadarPlayerCircleDefaults.PresenceBackgroundOpacity,
        RadarPlayerCircleDefaults.PresenceOutsideWarningEnabled,
        RadarPlayerCircleDefaults.PresenceOutsideWarningColor,
        RadarPlayerCircleDefaults.XpRadiusEnabled,
        RadarPlayerCircleDefaults.XpRadius,
        RadarPlayerCircleDefaults.XpColor,
        RadarPlayerCircleDefaults.XpWarningColor,
        RadarPlayerCircleDefaults.XpOpacity,
        RadarPlayerCircleDefaults.XpBorderSize,
        RadarPlayerCircleDefaults.XpBackgroundOpacity,
        RadarPlayerCircleDefaults.CombatRangeEnabled,
        null,
        RadarPlayerCircleDefaults.CombatRangeColor,
        RadarPlayerCircleDefaults.CombatRangeOpacity,
        RadarPlayerCircleDefaults.CombatRangeBorderSize,
        RadarPlayerCircleDefaults.CombatRangeBackgroundOpacity,
        1,
        1);

    /// <summary>
    /// Each opacity is clamped and then divided by 100; a clamped value of 75 is stored as 0.75.
    /// Main player 0 becomes 1 and 9 becomes 6. The mask keeps its low six bits, so 70 becomes 6.
    /// </summary>
    public static RadarPlayerCircleSettings Parse(
        bool presenceEnabled,
        double presenceRadius,
        string presenceColor,
        double presenceOpacity,
        double presenceBorderSize,
        double presenceBackgroundOpacity,
        bool presenceOutsideWarningEnabled,
        string presenceOutsideWarningColor,
        bool xpRadiusEnabled,
        double xpRadius,
        string xpColor,
        string xpWarningColor,
        double xpOpacity,
        double xpBorderSize,
        double xpBackgroundOpacity,
        bool combatRangeEnabled,
        string combatRangeRadii,
        string combatRangeColor,
        double combatRangeOpacity,
        double combatRangeBorderSize,
        double combatRangeBackgroundOpacity,
        int mainPlayer,
        int activePlayerMask)
        => new(
            presenceEnabled,
            RadarPlayerCircleDefaults.ClampPresenceRadius(presenceRadius),
            string.IsNullOrWhiteSpace(presenceColor) ? RadarPlayerCircleDefaults.PresenceColor : presenceColor,
            RadarPlayerCircleDefaults.ClampOpacity(presenceOpacity) / 100.0,
            RadarPlayerCircleDefaults.ClampBorderSize(presenceBorderSize),
            RadarPlayerCircleDefaults.ClampOpacity(presenceBackgroundOpacity) / 100.0,
            presenceOutsideWarningEnabled,
            string.IsNullOrWhiteSpace(presenceOutsideWarningColor) ? RadarPlayerCircleDefaults.PresenceOutsideWarningColor : presenceOutsideWarningColor,
            xpRadiusEnabled,
            RadarPlayerCircleDefaults.ClampXpRadius(xpRadius),
            string.IsNullOrWhiteSpace(xpColor) ? RadarPlayerCircleDefaults.XpColor : xpColor,
            string.IsNullOrWhiteSpace(xpWarningColor) ? RadarPlayerCircleDefaults.XpWarningColor : xpWarningColor,
            RadarPlayerCircleDefaults.ClampOpacity(xpOpacity) / 100.0,
            RadarPlayerCircleDefaults.ClampBorderSize(xpBorderSize),
            RadarPlayerCircleDefaults.ClampOpacity(xpBackgroundOpacity) / 100.0,
            combatRangeEnabled,
            RadarPlayerCircleDefaults.ParseCombatRanges(combatRangeRadii),
            string.IsNullOrWhiteSpace(combatRangeColor) ? RadarPlayerCircleDefaults.CombatRangeColor : combatRangeColor,
            RadarPlayerCircleDefaults.ClampOpacity(combatRangeOpacity) / 100.0,
            RadarPlayerCircleDefaults.ClampBorderSize(combatRangeBorderSize),
            RadarPlayerCircleDefaults.ClampOpacity(combatRangeBackgroundOpacity) / 100.0,
            Math.Clamp(mainPlayer, 1, 6),
            activePlayerMask & 63);

    /// <summary>
    /// One-based lookup: player 3 reads index 2. An out-of-range player, a null list or a list with
    /// fewer entries than the player number gives 0.
    /// </summary>
    public double CombatRangeRadius(int player)
        => player is < 1 or > 6 || CombatRangeRadii is null || CombatRangeRadii.Count < player
            ? 0
            : CombatRangeRadii[player - 1];

    /// <summary>
    /// Reports whether a player stands beyond PresenceRadius from the main player. The main player
    /// itself, or a player missing from the map, is never outside.
    /// </summary>
    public bool IsOutsideRadius(int player, IReadOnlyDictionary<int, (double X, double Y)> sameZonePlayers)
    {
        // The main player's lookup comes first, so an absent main player gives false without
        // looking up the candidate.
        if (player == MainPlayer
            || !sameZonePlayers.TryGetValue(MainPlayer, out var main)
            || !sameZonePlayers.TryGetValue(player, out var candidate))
        {
            return false;
        }

        // Squared distances are compared so no square root is needed. With main at (0,0),
        // candidate at (3,4) and radius 4, 25 > 16 gives true. A distance exactly equal to the
        // radius counts as inside.
        var dx = candidate.X - main.X;
        var dy = candidate.Y - main.Y;
        return dx * dx + dy * dy > PresenceRadius * PresenceRadius;
    }

    /// <summary>
    /// True when any non-main player in the map lies strictly beyond XpRadius from the main player.
    /// </summary>
    public bool HasOutsideXpPlayer(IReadOnlyDictionary<int, (double X, double Y)> sameZonePlayers)
    {
        if (!sameZonePlayers.TryGetValue(MainPlayer, out var main))
        {
            return false;
        }

        // A map that holds only the main player yields no qualifying pair, so the result is false.
        return sameZonePlayers.Any(pair =>
            pair.Key != MainPlayer
            && Math.Pow(pair.Value.X - main.X, 2) + Math.Pow(pair.Value.Y - main.Y, 2) > XpRadius * XpRadius);
    }
}
