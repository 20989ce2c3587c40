using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraLix.Runtime;

/// <summary>
/// Log diagnostics over <see cref="MonsterDto"/>: the nearest casting
/// hostiles, and the nearby monsters that target selection rejected.
/// </summary>
internal static class MobTargetDiagnostics
{
    private const int MaxDetailEntries = 4;
    private const double RadiusCells = 24;
    private const int MaxSkEntries = 6;

    /// <summary>
    /// Formats the up-to-four-entry per-monster diagnostic for the log, listing
    /// the nearest alive, hostile, casting monsters with their entity id,
    /// rarity, action, spell stages, distance, cell, targetability and facing.
    /// Items are ordered by increasing distance from
    /// (<paramref name="cx"/>, <paramref name="cy"/>).
    /// </summary>
    public static string FormatMonsterDetail(IEnumerable<MonsterDto> monsters, float cx, float cy)
    {
        // Only five are kept, so the suffix below can read at most "+1more" however many are
        // casting.
        var nearest = monsters
            .Where(static m => m.IsAlive && !m.IsFriendly && m.IsCasting)
            .OrderBy(m => DistanceSq(m, cx, cy))
            .Take(5)
            .ToArray();
        // Every result starts with a space so it can be appended straight onto a log line.
        if (nearest.Length == 0) return " nearest=[]";

        var entries = nearest
            .Take(MaxDetailEntries)
            .Select(m =>
            {
                // Ordering uses squared distance; the square root is taken only for printing.
                var dist = Math.Sqrt(DistanceSq(m, cx, cy));
                return $"{DisplayName(m)} id={m.EntityId} rarity={m.Rarity} act={m.ActionId}/{(m.ActingPulse ? 1 : 0)} spell={m.SpellStage6D0}/{m.SpellStage708}/{m.SpellStage728}/{(m.IsSpellCasting ? 1 : 0)} d={dist:F1} @{m.GridX:F1},{m.GridY:F1} targetable={(m.IsTargetable ? 1 : 0)} facing={(m.HasFacing ? m.FacingRadians.ToString("F2") : "none")}";
            });
        var suffix = nearest.Length > MaxDetailEntries
            ? $"] +{nearest.Length - MaxDetailEntries}more"
            : "]";
        return " nearest=[" + string.Join(" ", entries) + suffix;
    }

    /// <summary>
    /// Formats the alive monsters within 24 cells that target selection
    /// rejected, nearest first, with the reason for each.
    /// </summary>
    public static string FormatMonstersForSk(
        IReadOnlyList<MonsterDto> monsters,
        float cx,
        float cy,
        MobTargetConfig config)
    {
        // The origin stands for "no player position", so a player standing exactly at (0, 0) also
        // reports disabled.
        if (cx == 0f && cy == 0f)
            return " sk=disabled reason=no_player";
        // The list is created only once a rejected monster is found. Null also covers the case
        // where every monster in range was eligible or none were in range.
        List<(double Distance, string Text)>? candidates = null;
        foreach (var m in monsters)
        {
            if (!m.IsAlive) continue;
            var dist = DistanceSq(m, cx, cy);
            // Squared distance is compared against 24² = 576, so no square root is needed here.
            if (dist > RadiusCells * RadiusCells) continue;
            var reason = MobTargetSelector.IneligibleReason(m, config, cx, cy, true);
            // A null reason means the monster is eligible, and this log lists only rejected ones.
            if (reason is null) continue;
            (candidates ??= []).Add((
                dist,
                $"{DisplayName(m)} rarity={m.Rarity} grid_d={Math.Sqrt(dist):F1} friendly={(m.IsFriendly ? "1" : "0")} targetable={(m.IsTargetable ? 1 : 0)} act={m.ActionId}/{(m.ActingPulse ? 1 : 0)} reason={reason} path={m.Path}"));
        }
        if (candidates is null) return " sk=none reason=no_alive_hostile";
        candidates.Sort(static (a, b) => a.Distance.CompareTo(b.Distance));
        var entries = candidates
            .Take(MaxSkEntries)
            .Select(static c => c.Text);
        // With 9 candidates, 6 are shown and the text ends "] +3more".
        var suffix = candidates.Count > MaxSkEntries
            ? $"] +{candidates.Count - MaxSkEntries}more"
            : "]";
        return " sk_candidates=[" + string.Join(" ", entries) + suffix;
    }

    private static double DistanceSq(MonsterDto m, float cx, float cy)
    {
        var dx = m.GridX - cx;
        var dy = m.GridY - cy;
        return dx * dx + dy * dy;
    }

    private static string DisplayName(MonsterDto m)
    {
        if (!string.IsNullOrWhiteSpace(m.Name)) return m.Name;
        return m.Rarity.ToString();
    }
}
