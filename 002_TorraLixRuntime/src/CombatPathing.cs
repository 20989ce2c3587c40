using System;
using System.Collections.Generic;

namespace TorraLix.Runtime;

/// <summary>
/// Tile-stepping approach geometry for melee closing: move up to one stride toward the foe but stop
/// at melee range, so the character lands in range rather than on top of the target.
/// </summary>
public static class CombatPathing
{
    /// <summary>
    /// This is 2.5² grid units, compared against squared distances.
    /// </summary>
    private const double WaypointAdvanceGridUnitsSq = 6.25;
    private const double RangeToleranceGridU = 0.5;

    public static (double X, double Y) NextApproachPoint(
        double px, double py,
        double tx, double ty,
        double attackRange,
        double stride)
    {
        var dx = tx - px;
        var dy = ty - py;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Already in range, or on top of the target: stay put. This also avoids dividing by a
        // near-zero distance.
        if (dist <= attackRange || dist <= 0.001) return (px, py);
        // For dist 10, range 2, stride 3, the move is 3. For dist 3.5, the move is 1.5, landing on
        // the range ring. A stride below 1 is raised to 1.
        var move = Math.Min(dist - attackRange, Math.Max(1.0, stride));
        var ux = dx / dist;
        var uy = dy / dist;
        return (px + ux * move, py + uy * move);
    }

    /// <summary>Returns the first route waypoint (after the start) that is more than 2.5 grid units
    /// away; falls back to <see cref="NextApproachPoint"/> when none is.</summary>
    public static (double X, double Y) NextLineOfSightApproachPoint(
        double px, double py,
        double tx, double ty,
        double attackRange,
        double stride,
        IReadOnlyList<(double X, double Y)> route)
    {
        // Index 0 is the route start. A waypoint is returned as it stands and may lie inside
        // attack range.
        for (var i = 1; i < route.Count; i++)
        {
            var wdx = route[i].X - px;
            var wdy = route[i].Y - py;
            if (wdx * wdx + wdy * wdy <= WaypointAdvanceGridUnitsSq) continue;
            return route[i];
        }

        return NextApproachPoint(px, py, tx, ty, attackRange, stride);
    }

    /// <summary>True when the foe centroid is within melee range plus a small radial tolerance.</summary>
    public static bool InAttackRange(double px, double py, double tx, double ty, double attackRange)
    {
        var dx = tx - px;
        var dy = ty - py;
        var tol = attackRange + RangeToleranceGridU;
        // This compares squared values to avoid a square root. For range 1.5, tol is 2, so the
        // test is dist² ≤ 4.
        return dx * dx + dy * dy <= tol * tol;
    }
}
