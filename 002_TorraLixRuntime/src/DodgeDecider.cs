namespace TorraLix.Runtime;

/// <summary>
/// Picks where a roll lands: a reachable point away from the threat, out of its danger zone and
/// clear of other monsters.
/// </summary>
public static class DodgeDecider
{
    /// <summary>
    /// Candidates lie in this many fixed directions, so one snapshot always gives the same point.
    /// </summary>
    private const int Directions = 16;

    /// <summary>
    /// Half-angle of the cone in front of a directional threat. The cone is no wider than half the
    /// roll, so a roll across a projectile's path leaves it even far from the caster.
    /// </summary>
    private const double ConeHalfAngle = Math.PI / 4;

    /// <summary>
    /// Other monsters nearer than this to a landing point count against it.
    /// </summary>
    private const double MonsterClearanceGrid = 6;

    /// <summary>
    /// Tries the full roll distance first, then two thirds and one third. Among the points that
    /// pass, the one farthest from the threat wins, less a penalty for other monsters nearby;
    /// ties go to the first direction tried, starting at +X. When nothing passes, the player
    /// stays put.
    /// </summary>
    /// <param name="helperThreat">A radial threat: the landing point must be outside every hazard
    /// circle. Otherwise it must be outside the cone in front of the threat's facing.</param>
    public static (double X, double Y) SafeAwayPoint(AreaMonsterSnapshot area, double threatX, double threatY, double rollDistanceGrid,
        double threatFacingRadians, bool helperThreat)
    {
        double startX = area.PlayerGridX, startY = area.PlayerGridY;
        for (int thirds = 3; thirds >= 1; thirds--)
        {
            double reach = rollDistanceGrid * thirds / 3;
            (double X, double Y)? best = null;
            double bestScore = double.NegativeInfinity;
            for (int i = 0; i < Directions; i++)
            {
                double angle = 2 * Math.PI * i / Directions;
                double x = startX + Math.Cos(angle) * reach, y = startY + Math.Sin(angle) * reach;
                if (area.Terrain is { Walkable: { } walkable } terrain && !Reachable(walkable, terrain.Cols, terrain.Rows, startX, startY, ref x, ref y))
                    continue;
                bool danger = helperThreat
                    ? area.Hazards.Any(hazard => Distance(x, y, hazard.GridX, hazard.GridY) <= hazard.Radius)
                    : InCone(threatX, threatY, threatFacingRadians, reach / 2, x, y);
                if (danger) continue;
                double score = Distance(x, y, threatX, threatY) - Crowding(area.Monsters, threatX, threatY, x, y);
                if (score <= bestScore) continue;
                bestScore = score;
                best = (x, y);
            }

            if (best is { } point) return point;
        }

        return (startX, startY);
    }

    /// <summary>
    /// The straight roll must stay on walkable tiles. A landing on a wall moves to a walkable
    /// neighbour tile when the way there is clear.
    /// </summary>
    private static bool Reachable(byte[] walkable, int cols, int rows, double fromX, double fromY, ref double x, ref double y)
    {
        if (CombatPathfinder.SegmentClear(walkable, cols, rows, fromX, fromY, x, y)) return true;
        if (!CombatPathfinder.TryNearestWalkable(walkable, cols, rows, (int)Math.Round(x), (int)Math.Round(y), 1, out int nx, out int ny)) return false;
        if (!CombatPathfinder.SegmentClear(walkable, cols, rows, fromX, fromY, nx, ny)) return false;
        x = nx;
        y = ny;
        return true;
    }

    /// <summary>
    /// In front of the threat and within the cone's half-angle, or within the width cap of its
    /// centre line.
    /// </summary>
    private static bool InCone(double threatX, double threatY, double facing, double maxHalfWidth, double x, double y)
    {
        double dx = x - threatX, dy = y - threatY;
        double along = dx * Math.Cos(facing) + dy * Math.Sin(facing);
        if (along <= 0) return false;
        double across = Math.Abs(-dx * Math.Sin(facing) + dy * Math.Cos(facing));
        return across < Math.Min(along * Math.Tan(ConeHalfAngle), maxHalfWidth);
    }

    /// <summary>
    /// The threat itself is scored by distance, so a monster standing on it is skipped.
    /// </summary>
    private static double Crowding(IReadOnlyList<MonsterDto> monsters, double threatX, double threatY, double x, double y)
    {
        double penalty = 0;
        foreach (var monster in monsters)
        {
            if (!monster.IsAlive || Distance(monster.GridX, monster.GridY, threatX, threatY) < 0.5) continue;
            penalty += Math.Max(0, MonsterClearanceGrid - Distance(x, y, monster.GridX, monster.GridY));
        }

        return penalty;
    }

    private static double Distance(double ax, double ay, double bx, double by)
    {
        double dx = ax - bx, dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
