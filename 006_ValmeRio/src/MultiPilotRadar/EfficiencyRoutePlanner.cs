/*
 * Plans a route from a chosen player position to one enabled objective (map boss, ritual, breach
 * or expedition) found in an entity snapshot. Plan finds the source with ResolvePlayer, gathers
 * and deduplicates objectives with CollectObjectives, and reuses the last plan while the area, the
 * objective signature, the age and the source position barely change. FindRoute runs a multi-goal
 * A* search over the walkable grid with eight-way moves, then shortens the cell path by
 * line-of-sight checks. When terrain is unusable or the search finds no goal, DirectRoute gives a
 * straight line to the closest objective. The cache fields are instance state shared by Plan and
 * Reset.
 */
using System.Linq;
using TorraLix.Runtime;

namespace MultiPilotRadar;

internal sealed class EfficiencyRoutePlanner
{
    /// <summary>
    /// Entities showing this icon are skipped as objectives; the self-test checks the match ignores
    /// nothing but case.
    /// </summary>
    internal const string ActivatedRitualIcon = "custom-ritual-activated";
    /// <summary>
    /// Dequeue budget for the A* loop; the effective limit is the smaller of this and the grid's
    /// cell count.
    /// </summary>
    private const int MaxVisitedCells = 600_000;
    /// <summary>
    /// int.MinValue marks "no cached area"; Reset restores it so the next Plan call cannot hit the
    /// cache.
    /// </summary>
    private int _cachedAreaHash = int.MinValue;
    private int _cachedSignature;
    private EfficiencyGridPoint _cachedSource;
    /// <summary>
    /// Environment.TickCount64 milliseconds at the last computed plan.
    /// </summary>
    private long _cachedAt;
    private EfficiencyRoutePlan? _cachedPlan;

    public EfficiencyRoutePlan? Plan(
        AreaMonsterSnapshot snapshot,
        SpeedMappingRouteSettings settings,
        double terrainScale,
        int areaHash)
    {
        // && binds tighter than ||, so this bails out when routing is disabled or when all four
        // objective kinds are switched off; Reset drops the cache so a later enable recomputes.
        if (!settings.Enabled || !settings.MapBoss && !settings.Ritual && !settings.Breach && !settings.Expedition)
        {
            Reset();
            return null;
        }

        var source = ResolvePlayer(snapshot, settings.Player, settings.RadarCenter);
        var objectives = CollectObjectives(snapshot, settings);
        if (source is null || objectives.Count == 0)
        {
            Reset();
            return null;
        }

        // The signature changes whenever the player choice, a kind toggle or the set of objectives
        // changes, which forces a fresh search.
        var signature = ObjectiveSignature(settings, objectives);
        var now = Environment.TickCount64;
        // A cache hit needs the same area and signature, an age under 350 ms and a source moved
        // less than 4 grid units; moving from (10,10) to (13,12) gives 9 + 4 = 13 < 16, so the old
        // plan is returned.
        if (_cachedPlan is not null
            && _cachedAreaHash == areaHash
            && _cachedSignature == signature
            && now - _cachedAt < 350
            && DistanceSquared(source.Value, _cachedSource) < 16)
        {
            return _cachedPlan;
        }

        // Source and objectives are in entity grid units; FindRoute multiplies them by
        // terrainScale to reach terrain cells.
        var plan = FindRoute(snapshot.Terrain, terrainScale, source.Value, objectives);
        _cachedAreaHash = areaHash;
        _cachedSignature = signature;
        _cachedSource = source.Value;
        _cachedAt = now;
        _cachedPlan = plan;
        return plan;
    }

    public void Reset()
    {
        _cachedAreaHash = int.MinValue;
        _cachedSignature = 0;
        _cachedAt = 0;
        _cachedPlan = null;
    }

    /// <summary>
    /// Builds a 7x5 grid whose column 3 is blocked on rows 0 to 3, so a route from (1,1) to the
    /// ritual at (5,1) must detour through row 4; also asserts the parsed settings values. Returns
    /// true only when every check passes.
    /// </summary>
    internal static bool RunSelfTest()
    {
        var cells = Enumerable.Repeat((byte)1, 35).ToArray();
        // Index y * 7 + 3 is column 3 of row y; row 4 stays open as the only gap.
        for (var y = 0; y < 4; y++) cells[y * 7 + 3] = 0;
        var terrain = new TerrainSnapshot(7, 5, cells, 17);
        var ritual = new EfficiencyObjective(EfficiencyObjectiveKind.Ritual, 5, 1, 1, "Ritual");
        var terrainPlan = FindRoute(terrain, 1.0, new EfficiencyGridPoint(1, 1), [ritual]);
        var settings = SpeedMappingRouteSettings.Parse(true, "P2", "Midpoint", true, true, true, true,
            "#F45353", "#ECB54A", "#A65BFF", "#F17737", 200, 0, "dash-dot");
        var lowerCaseSettings = SpeedMappingRouteSettings.Parse(true, "p6", "p5", true, true, true, true,
            "#F45353", "#ECB54A", "#A65BFF", "#F17737", 85, 3, "solid");
        return terrainPlan is not null
            && terrainPlan.TerrainAware
            && terrainPlan.Target.Kind == EfficiencyObjectiveKind.Ritual
            && terrainPlan.Waypoints.Count >= 2
            && terrainPlan.Waypoints.Any(point => point.Y >= 3.5)
            && settings.Player == "P2"
            && lowerCaseSettings.Player == "P6"
            && lowerCaseSettings.RadarCenter == "P5"
            && settings.LineStyle == "Dash dot"
            && Math.Abs(settings.Opacity - 1.0) < 0.001
            && Math.Abs(settings.Thickness - 1.0) < 0.001
            && IsActivatedRitual(ActivatedRitualIcon)
            && !IsActivatedRitual("custom-ritual");
    }

    /// <summary>
    /// Preference order: an entity whose path is "player/" plus the requested name, ignoring case;
    /// then the snapshot's player coordinates when the requested player is the radar center; then
    /// the first player entity; else the snapshot's player coordinates again.
    /// </summary>
    private static EfficiencyGridPoint? ResolvePlayer(AreaMonsterSnapshot snapshot, string player, string radarCenter)
    {
        var requestedPath = "player/" + player.ToLowerInvariant();
        var requestedPlayer = (snapshot.Entities ?? []).FirstOrDefault(entity =>
            entity.Kind == MapEntityKind.Player
            && entity.Path.Equals(requestedPath, StringComparison.OrdinalIgnoreCase));
        if (requestedPlayer is not null) return new EfficiencyGridPoint(requestedPlayer.GridX, requestedPlayer.GridY);

        // The radar's selected center is also a player proxy.
        if (string.Equals(player, radarCenter, StringComparison.OrdinalIgnoreCase))
            return new EfficiencyGridPoint(snapshot.PlayerGridX, snapshot.PlayerGridY);

        var livePlayer = (snapshot.Entities ?? []).FirstOrDefault(entity => entity.Kind == MapEntityKind.Player);
        return livePlayer is null
            ? new EfficiencyGridPoint(snapshot.PlayerGridX, snapshot.PlayerGridY)
            : new EfficiencyGridPoint(livePlayer.GridX, livePlayer.GridY);
    }

    /// <summary>
    /// Entities are walked in snapshot order, and an objective of the same kind within 3 units of
    /// an earlier one is dropped, so the first one seen wins; breaches at (10,10) and (12,12) give
    /// a squared distance of 8, so only the first is kept.
    /// </summary>
    private static List<EfficiencyObjective> CollectObjectives(AreaMonsterSnapshot snapshot, SpeedMappingRouteSettings settings)
    {
        List<EfficiencyObjective> objectives = [];
        foreach (var entity in snapshot.Entities ?? [])
        {
            // Skipped only when both coordinates are zero or negative; one positive coordinate is
            // enough to keep the entity.
            if (!entity.IsAlive || entity.GridX <= 0 && entity.GridY <= 0) continue;
            if (IsActivatedRitual(entity.MinimapIcon)) continue;

            EfficiencyObjectiveKind? objective = null;
            var name = entity.Name;
            if (string.Equals(entity.MinimapIcon, "custom-boss", StringComparison.OrdinalIgnoreCase))
            {
                objective = EfficiencyObjectiveKind.MapBoss;
                name = string.IsNullOrWhiteSpace(name) ? "Map boss" : name;
            }
            else
            {
                objective = MechanicMarkerRules.Classify([entity.Path, entity.Name, entity.MinimapIcon]) switch
                {
                    MechanicMarkerKind.Ritual => EfficiencyObjectiveKind.Ritual,
                    MechanicMarkerKind.Breach => EfficiencyObjectiveKind.Breach,
                    MechanicMarkerKind.Expedition => EfficiencyObjectiveKind.Expedition,
                    _ => null
                };
                // Unnamed mechanic objectives take the enum name, such as "Breach".
                if (objective is not null && string.IsNullOrWhiteSpace(name))
                    name = objective.Value.ToString();
            }

            if (objective is null || !settings.Includes(objective.Value)) continue;
            if (objectives.Any(existing =>
                existing.Kind == objective.Value
                && DistanceSquared(new EfficiencyGridPoint(existing.X, existing.Y), new EfficiencyGridPoint(entity.GridX, entity.GridY)) <= 9))
            {
                continue;
            }

            objectives.Add(new EfficiencyObjective(
                objective.Value, entity.GridX, entity.GridY, entity.EntityId, name));
        }

        return objectives;
    }

    private static bool IsActivatedRitual(string? minimapIcon)
        => string.Equals(minimapIcon, ActivatedRitualIcon, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Objectives are sorted before hashing so the result does not depend on entity order;
    /// coordinates are rounded to one decimal so jitter inside the same tenth leaves the hash
    /// unchanged.
    /// </summary>
    private static int ObjectiveSignature(
        SpeedMappingRouteSettings settings,
        IEnumerable<EfficiencyObjective> objectives)
    {
        var hash = new HashCode();
        hash.Add(settings.Player, StringComparer.Ordinal);
        hash.Add(settings.MapBoss);
        hash.Add(settings.Ritual);
        hash.Add(settings.Breach);
        hash.Add(settings.Expedition);
        foreach (var objective in objectives.OrderBy(item => item.Kind).ThenBy(item => item.EntityId).ThenBy(item => item.X).ThenBy(item => item.Y))
        {
            hash.Add(objective.Kind);
            hash.Add(objective.EntityId);
            hash.Add(Math.Round(objective.X, 1));
            hash.Add(Math.Round(objective.Y, 1));
        }
        return hash.ToHashCode();
    }

    private static EfficiencyRoutePlan FindRoute(
        TerrainSnapshot? terrain,
        double terrainScale,
        EfficiencyGridPoint source,
        IReadOnlyList<EfficiencyObjective> objectives)
    {
        // A missing grid, non-positive dimensions or scale, or a walkable array shorter than Cols
        // * Rows makes grid indexing unusable, so a straight route is returned instead.
        if (terrain is null || terrain.Cols <= 0 || terrain.Rows <= 0 || terrain.Walkable is null
            || terrainScale <= 0 || terrain.Walkable.Length < terrain.Cols * terrain.Rows)
        {
            return DirectRoute(source, objectives);
        }

        // start is the index y * Cols + x of the walkable cell found near the scaled source.
        if (!TryFindNearestWalkable(terrain, source.X * terrainScale, source.Y * terrainScale, out var start))
            return DirectRoute(source, objectives);

        // An objective can lie just outside the sampled collision mesh. A
        // nearby cell is a better routing goal than marking it unreachable.
        var goals = new Dictionary<int, EfficiencyObjective>();
        foreach (var objective in objectives)
        {
            if (!TryFindNearestWalkable(terrain, objective.X * terrainScale, objective.Y * terrainScale, out var cell)) continue;
            // When two objectives snap to the same cell, TryAdd keeps the one earlier in the list.
            goals.TryAdd(cell, objective);
        }
        if (goals.Count == 0) return DirectRoute(source, objectives);

        var cellCount = terrain.Cols * terrain.Rows;
        // cost holds the best known path length to each cell, parent the predecessor used to
        // rebuild the path, closed the cells already expanded.
        var cost = new double[cellCount];
        Array.Fill(cost, double.PositiveInfinity);
        var parent = new int[cellCount];
        Array.Fill(parent, -1);
        var closed = new bool[cellCount];
        var open = new PriorityQueue<int, double>();
        cost[start] = 0;
        // Priority is path cost plus the octile distance to the nearest goal, so one search serves
        // all goals at once.
        open.Enqueue(start, GoalHeuristic(start, terrain.Cols, goals.Keys));

        var visited = 0;
        // Diagonal steps cost the square root of two, straight steps cost one.
        ReadOnlySpan<(int Dx, int Dy, double Step)> steps =
        [
            (1, 0, 1), (-1, 0, 1), (0, 1, 1), (0, -1, 1),
            (1, 1, 1.41421356237), (1, -1, 1.41421356237),
            (-1, 1, 1.41421356237), (-1, -1, 1.41421356237)
        ];
        // visited counts every dequeue, stale ones included; once the budget is spent the loop
        // stops and the straight route is used.
        while (open.TryDequeue(out var current, out _) && visited++ < Math.Min(MaxVisitedCells, cellCount))
        {
            // PriorityQueue has no decrease-key, so a cell can be queued several times; only its
            // first, cheapest pop is expanded.
            if (closed[current]) continue;
            closed[current] = true;
            // The first goal cell popped ends the search, so the target is the goal that is
            // cheapest by path cost, not by straight-line distance.
            if (goals.TryGetValue(current, out var target))
            {
                var cells = Reconstruct(parent, start, current);
                // Cell indices become entity grid units: with 7 columns and scale 1, cell 30 maps
                // to (2, 4).
                var waypoints = Simplify(terrain, cells)
                    .Select(cell => new EfficiencyGridPoint(
                        cell % terrain.Cols / terrainScale,
                        cell / terrain.Cols / terrainScale))
                    .ToList();
                // The exact objective position is appended unless the last waypoint is already
                // within 0.5 units of it.
                if (waypoints.Count == 0 || DistanceSquared(waypoints[^1], new EfficiencyGridPoint(target.X, target.Y)) > 0.25)
                    waypoints.Add(new EfficiencyGridPoint(target.X, target.Y));
                return new EfficiencyRoutePlan(target, waypoints, true);
            }

            var x = current % terrain.Cols;
            var y = current / terrain.Cols;
            foreach (var step in steps)
            {
                var nextX = x + step.Dx;
                var nextY = y + step.Dy;
                if (!Walkable(terrain, nextX, nextY)) continue;
                // Preserve the exact cell crossing for diagonal movement so a
                // route cannot cut through a two-cell collision corner.
                if (step.Dx != 0 && step.Dy != 0
                    && (!Walkable(terrain, x + step.Dx, y) || !Walkable(terrain, x, y + step.Dy)))
                {
                    continue;
                }
                var next = nextY * terrain.Cols + nextX;
                var newCost = cost[current] + step.Step;
                // Only a strictly cheaper path replaces a cell's cost and parent.
                if (newCost >= cost[next]) continue;
                cost[next] = newCost;
                parent[next] = current;
                open.Enqueue(next, newCost + GoalHeuristic(next, terrain.Cols, goals.Keys));
            }
        }

        return DirectRoute(source, objectives);
    }

    /// <summary>
    /// Picks the objective nearest by straight-line distance; Plan never calls this with an empty
    /// list, since it returns early when no objectives are found.
    /// </summary>
    private static EfficiencyRoutePlan DirectRoute(EfficiencyGridPoint source, IReadOnlyList<EfficiencyObjective> objectives)
    {
        var target = objectives.OrderBy(objective => DistanceSquared(source, new EfficiencyGridPoint(objective.X, objective.Y))).First();
        return new EfficiencyRoutePlan(target, [new EfficiencyGridPoint(target.X, target.Y)], false);
    }

    /// <summary>
    /// Scans square rings of radius 0 to 12 around the rounded point, checking only each ring's
    /// border cells in row order, so the first walkable cell found is the top-left one on the
    /// smallest ring that has any. Returns false with key -1 when nothing walkable lies within 12
    /// cells.
    /// </summary>
    private static bool TryFindNearestWalkable(TerrainSnapshot terrain, double cellX, double cellY, out int key)
    {
        var ox = (int)Math.Round(cellX);
        var oy = (int)Math.Round(cellY);
        for (var ring = 0; ring <= 12; ring++)
        {
            for (var y = oy - ring; y <= oy + ring; y++)
            for (var x = ox - ring; x <= ox + ring; x++)
            {
                if (ring > 0 && Math.Abs(x - ox) != ring && Math.Abs(y - oy) != ring) continue;
                if (!Walkable(terrain, x, y)) continue;
                key = y * terrain.Cols + x;
                return true;
            }
        }
        key = -1;
        return false;
    }

    /// <summary>
    /// Cells outside the grid count as blocked, which keeps neighbour and line checks inside the
    /// array.
    /// </summary>
    private static bool Walkable(TerrainSnapshot terrain, int x, int y)
        => x >= 0 && y >= 0 && x < terrain.Cols && y < terrain.Rows
           && terrain.Walkable![y * terrain.Cols + x] != 0;

    /// <summary>
    /// Follows parent links back from the goal until start or -1, then reverses so the list runs
    /// from start to goal; a goal equal to start yields one cell.
    /// </summary>
    private static List<int> Reconstruct(int[] parent, int start, int goal)
    {
        var cells = new List<int>();
        for (var cell = goal; cell >= 0; cell = parent[cell])
        {
            cells.Add(cell);
            if (cell == start) break;
        }
        cells.Reverse();
        return cells;
    }

    /// <summary>
    /// Greedily jumps from each kept cell to the farthest cell, within the next 96, that has a
    /// clear line, else to the next cell; the first and last cells are always kept, so a straight
    /// 50-cell corridor becomes two points.
    /// </summary>
    private static IReadOnlyList<int> Simplify(TerrainSnapshot terrain, IReadOnlyList<int> cells)
    {
        if (cells.Count <= 2) return cells;
        var simplified = new List<int> { cells[0] };
        for (var index = 0; index < cells.Count - 1;)
        {
            var next = index + 1;
            // Bound the search window to avoid O(n^2) cost on very long paths.
            var windowEnd = Math.Min(cells.Count - 1, index + 96);
            for (var candidate = windowEnd; candidate > next; candidate--)
            {
                if (!LineWalkable(terrain, cells[index], cells[candidate])) continue;
                next = candidate;
                break;
            }
            simplified.Add(cells[next]);
            index = next;
        }
        return simplified;
    }

    /// <summary>
    /// Walks a Bresenham line between the two cells and fails on any blocked cell, or on a diagonal
    /// move whose two side cells are not both walkable, matching the corner rule in the A* search.
    /// </summary>
    private static bool LineWalkable(TerrainSnapshot terrain, int from, int to)
    {
        var fromX = from % terrain.Cols;
        var fromY = from / terrain.Cols;
        var toX = to % terrain.Cols;
        var toY = to / terrain.Cols;
        var dx = Math.Abs(toX - fromX);
        var stepX = fromX < toX ? 1 : -1;
        var dy = -Math.Abs(toY - fromY);
        var stepY = fromY < toY ? 1 : -1;
        var error = dx + dy;
        while (true)
        {
            if (!Walkable(terrain, fromX, fromY)) return false;
            if (fromX == toX && fromY == toY) return true;
            var previousX = fromX;
            var previousY = fromY;
            var value = 2 * error;
            if (value >= dy) { error += dy; fromX += stepX; }
            if (value <= dx) { error += dx; fromY += stepY; }
            if (fromX != previousX && fromY != previousY
                && (!Walkable(terrain, fromX, previousY) || !Walkable(terrain, previousX, fromY)))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Octile distance to the nearest goal: dx = 5 and dy = 2 give 2 * 1.414 + 3 = 5.83. With no
    /// goals the result is 0.
    /// </summary>
    private static double GoalHeuristic(int cell, int cols, IEnumerable<int> goals)
    {
        var x = cell % cols;
        var y = cell / cols;
        var result = double.PositiveInfinity;
        foreach (var goal in goals)
        {
            var dx = Math.Abs(goal % cols - x);
            var dy = Math.Abs(goal / cols - y);
            var diagonal = Math.Min(dx, dy);
            var cardinal = Math.Max(dx, dy) - diagonal;
            result = Math.Min(result, diagonal * 1.41421356237 + cardinal);
        }
        return double.IsPositiveInfinity(result) ? 0 : result;
    }

    /// <summary>
    /// Squared distance avoids a square root; callers compare it against squared thresholds such as
    /// 16, 9 and 0.25.
    /// </summary>
    private static double DistanceSquared(EfficiencyGridPoint left, EfficiencyGridPoint right)
    {
        var dx = left.X - right.X;
        var dy = left.Y - right.Y;
        return dx * dx + dy * dy;
    }
}
