using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraLix.Runtime;

public static class CombatPathfinder
{
    /// <summary>
    /// √2, the same diagonal cost Octile assumes, so the heuristic never overestimates a step.
    /// </summary>
    private const double DiagonalCost = 1.4142135623730951;

    /// <summary>A* on the walkable grid with 8-way steps; diagonals cost √2. A diagonal step is
    /// refused only when both adjacent cardinal tiles are walls. A start or goal on a wall is
    /// snapped to the nearest walkable tile within 12 tiles, and the found route is smoothed by
    /// line of sight.</summary>
    /// <returns>Route from start to goal, or empty when no path exists within the expansion
    /// budget.</returns>
    public static List<(int Gx, int Gy)> FindPath(byte[]? walkable, int cols, int rows, int sx, int sy,
        int gx, int gy, int maxExpansions = 8000)
    {
        var route = new List<(int, int)>();
        // IsWalkable does no bounds checks, so a grid shorter than cols*rows is refused here
        // before any indexing.
        if (walkable == null || cols <= 0 || rows <= 0 || walkable.Length < cols * rows) return route;
        if (!InBounds(sx, sy, cols, rows) || !InBounds(gx, gy, cols, rows)) return route;
        // The out parameters overwrite sx/sy (and gx/gy below), so the route starts and ends at
        // the snapped tiles, not the requested ones.
        if (!IsWalkable(walkable, cols, sx, sy) && !TryNearestWalkable(walkable, cols, rows, sx, sy, 12, out sx, out sy))
            return route;
        if (!IsWalkable(walkable, cols, gx, gy) && !TryNearestWalkable(walkable, cols, rows, gx, gy, 12, out gx, out gy))
            return route;

        var start = sy * cols + sx;
        var goal = gy * cols + gx;
        // Start and goal on the same tile give a one-tile route, not an empty one.
        if (start == goal) return new List<(int Gx, int Gy)> { (sx, sy) };

        var gScore = new Dictionary<int, double> { [start] = 0 };
        var parents = new Dictionary<int, int>();
        var open = new PriorityQueue<int, double>();
        open.Enqueue(start, Octile(sx, sy, gx, gy));
        var expanded = 0;
        // The budget counts every dequeue, including stale duplicate entries, so crowded searches
        // can run out before the goal. Running out gives an empty route.
        while (open.Count > 0 && expanded++ < maxExpansions)
        {
            var cur = open.Dequeue();
            // The goal is tested on dequeue rather than on enqueue, so the first time it is
            // reached is along a cheapest path.
            if (cur == goal) return SmoothPath(ReconstructPath(parents, cur, cols), walkable, cols, rows);
            var cx = cur % cols;
            var cy = cur / cols;
            for (var k = 0; k < 8; k++)
            {
                var nx = cx + DirX[k];
                var ny = cy + DirY[k];
                if (!InBounds(nx, ny, cols, rows) || !IsWalkable(walkable, cols, nx, ny)) continue;
                var diagonal = DirX[k] != 0 && DirY[k] != 0;
                // Corner cutting past a single wall is allowed. LineOfSight is stricter, so
                // smoothing never joins two points across such a corner.
                if (diagonal &&
                    !IsWalkable(walkable, cols, cx + DirX[k], cy) && !IsWalkable(walkable, cols, cx, cy + DirY[k])) continue;
                var step = diagonal ? DiagonalCost : 1.0;
                var tentative = gScore[cur] + step;
                var ni = ny * cols + nx;
                // There is no closed set. A tile is requeued whenever a cheaper cost is found, and
                // its older queue entries remain.
                if (gScore.TryGetValue(ni, out var known) && tentative >= known) continue;
                parents[ni] = cur;
                gScore[ni] = tentative;
                open.Enqueue(ni, tentative + Octile(nx, ny, gx, gy));
            }
        }

        return route;
    }

    /// <summary>BFS over the walkable region from the player's tile, capped by an expansion budget
    /// and a Euclidean radius (grid units). The returned bool array (same shape as the grid) marks
    /// the tiles reached. A start on a wall is snapped to the nearest walkable tile within 6 tiles.</summary>
    public static bool[]? ComputeReachable(byte[]? walkable, int cols, int rows, int sx, int sy,
        double maxRadiusGrid, int maxExpansions = 60000)
    {
        if (walkable == null || cols <= 0 || rows <= 0 || walkable.Length < cols * rows) return null;
        if (!InBounds(sx, sy, cols, rows)) return null;
        if (!IsWalkable(walkable, cols, sx, sy) && !TryNearestWalkable(walkable, cols, rows, sx, sy, 6, out sx, out sy))
            return null;

        // The result has the length of walkable, which may exceed cols*rows. Only the first
        // cols*rows entries can be set.
        var n = walkable.Length;
        var reach = new bool[n];
        // A radius of zero or less means no radius limit, leaving only the expansion budget.
        var maxR2 = maxRadiusGrid <= 0 ? double.MaxValue : maxRadiusGrid * maxRadiusGrid;
        var queue = new System.Collections.Generic.Queue<int>();
        var s = sy * cols + sx;
        reach[s] = true;
        queue.Enqueue(s);
        var expanded = 0;
        while (queue.Count > 0 && expanded++ < maxExpansions)
        {
            var cur = queue.Dequeue();
            var cx = cur % cols;
            var cy = cur / cols;
            for (var k = 0; k < 8; k++)
            {
                var nx = cx + DirX[k];
                var ny = cy + DirY[k];
                if (!InBounds(nx, ny, cols, rows) || !IsWalkable(walkable, cols, nx, ny)) continue;
                if (DirX[k] != 0 && DirY[k] != 0 &&
                    (!IsWalkable(walkable, cols, cx + DirX[k], cy) && !IsWalkable(walkable, cols, cx, cy + DirY[k]))) continue;
                var ni = ny * cols + nx;
                // Tiles are marked when enqueued, so each is queued at most once and the budget
                // roughly bounds the tiles visited.
                if (reach[ni]) continue;
                // Distance is measured from the start after snapping. For radius 3, tile (3,0) is
                // kept (9 ≤ 9) and (2,3) is not (13 > 9).
                var ddx = nx - sx;
                var ddy = ny - sy;
                if (ddx * ddx + ddy * ddy > maxR2) continue;
                reach[ni] = true;
                queue.Enqueue(ni);
            }
        }
        return reach;
    }

    // 8-direction neighbour offsets.
    private static readonly int[] DirX = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] DirY = { 0, 0, 1, -1, 1, -1, 1, -1 };

    private static double Octile(int ax, int ay, int bx, int by)
    {
        // For dx=3, dy=1: 3+1+(√2−2)·1 ≈ 3.414, which is two straight steps plus one diagonal.
        var dx = Math.Abs(ax - bx);
        var dy = Math.Abs(ay - by);
        // Octile distance with diagonal cost √2.
        return dx + dy + (Math.Sqrt(2) - 2) * Math.Min(dx, dy);
    }

    private static List<(int, int)> ReconstructPath(Dictionary<int, int> parents, int current, int cols)
    {
        var path = new List<(int, int)> { (current % cols, current / cols) };
        // The start has no parent entry, so the walk back ends there. Reverse then puts the route
        // in start-to-goal order.
        while (parents.TryGetValue(current, out var previous))
        {
            current = previous;
            path.Add((current % cols, current / cols));
        }

        path.Reverse();
        return path;
    }

    /// <summary>Drops intermediate waypoints while the straight line from the last kept waypoint
    /// stays clear, so the route follows straight segments where the grid allows.</summary>
    private static List<(int, int)> SmoothPath(List<(int, int)> path, byte[] walkable, int cols, int rows)
    {
        if (path.Count <= 2) return path;
        var smoothed = new List<(int, int)> { path[0] };
        var anchor = 0;
        // For the route A,B,C,D: if A sees C, B is dropped. If A cannot see D, C is kept and
        // becomes the new anchor.
        for (var i = 2; i < path.Count; i++)
        {
            if (LineOfSight(walkable, cols, rows, path[anchor].Item1, path[anchor].Item2, path[i].Item1, path[i].Item2))
                continue;
            smoothed.Add(path[i - 1]);
            anchor = i - 1;
        }

        smoothed.Add(path[^1]);
        return smoothed;
    }

    /// <summary>Bresenham line-of-sight over the walkable grid. A diagonal step fails when either
    /// adjacent cardinal tile is a wall.</summary>
    public static bool LineOfSight(byte[] walkable, int cols, int rows, int x0, int y0, int x1, int y1)
    {
        var dx = Math.Abs(x1 - x0);
        var dy = Math.Abs(y1 - y0);
        var sx = x0 < x1 ? 1 : -1;
        var sy = y0 < y1 ? 1 : -1;
        var err = dx - dy;
        while (true)
        {
            // The bounds test must come before IsWalkable, which indexes without checking.
            if (x0 < 0 || y0 < 0 || x0 >= cols || y0 >= rows) return false;
            if (!IsWalkable(walkable, cols, x0, y0)) return false;
            if (x0 == x1 && y0 == y1) return true;
            var e2 = 2 * err;
            if (e2 > -dy)
            {
                err -= dy;
                x0 += sx;
                if (e2 < dx)
                {
                    err += dx;
                    y0 += sy;
                    // The two tiles checked are the cardinal neighbours of the diagonal step.
                    // Either one being a wall blocks it.
                    if (!IsWalkable(walkable, cols, x0 - sx, y0) || !IsWalkable(walkable, cols, x0, y0 - sy)) return false;
                }

                continue;
            }

            err += dx;
            y0 += sy;
        }
    }

    /// <summary>Line-of-sight in grid coordinates (passed as doubles). Samples the segment and
    /// rounds each point to the nearest grid tile; returns false without a grid, on any
    /// non-walkable tile or out-of-bounds sample. Segments shorter than 1.5 tiles are always clear.</summary>
    public static bool SegmentClear(byte[]? walkable, int cols, int rows,
        double x0, double y0, double x1, double y1)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Short segments return true without checking bounds or walkability, even at the
        // endpoints.
        if (dist < 1.5) return true;
        if (walkable == null) return false;
        // Sampling is about one per tile and excludes the start point. A length of 4.2 gives 5
        // samples at t = 0.2 … 1.0.
        var steps = (int)Math.Ceiling(dist);
        for (var k = 1; k <= steps; k++)
        {
            var t = (double)k / steps;
            // Math.Round rounds halves to even by default, so 2.5 maps to tile 2 and 3.5 to tile
            // 4.
            var ix = (int)Math.Round(x0 + dx * t);
            var iy = (int)Math.Round(y0 + dy * t);
            if (!InBounds(ix, iy, cols, rows) || !IsWalkable(walkable, cols, ix, iy)) return false;
        }

        return true;
    }

    /// <summary>Returns the nearest walkable tile within a square ring of <paramref name="radius"/>
    /// around (<paramref name="gx"/>, <paramref name="gy"/>). Used when a point lands on a
    /// wall — we snap it to the closest walkable tile so pathing has a valid goal.</summary>
    public static bool TryNearestWalkable(byte[]? walkable, int cols, int rows, int gx, int gy, int radius,
        out int ox, out int oy)
    {
        ox = gx;
        oy = gy;
        // The centre tile itself is never tested. On failure, ox/oy keep the input point.
        if (walkable == null) return false;
        for (var r = 1; r <= radius; r++)
        for (var dy = -r; dy <= r; dy++)
        for (var dx = -r; dx <= r; dx++)
        {
            // This keeps only the ring at Chebyshev distance r, since inner tiles were covered by
            // smaller r. Ties go to the lowest dy first, then the lowest dx.
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
            int nx = gx + dx, ny = gy + dy;
            if (!InBounds(nx, ny, cols, rows) || !IsWalkable(walkable, cols, nx, ny)) continue;
            ox = nx;
            oy = ny;
            return true;
        }

        return false;
    }

    private static bool InBounds(int gx, int gy, int xSize, int ySize) => gx >= 0 && gy >= 0 && gx < xSize && gy < ySize;

    /// <summary>
    /// Any nonzero byte counts as walkable. Callers must bounds-check first.
    /// </summary>
    private static bool IsWalkable(byte[]? walkable, int xSize, int gx, int gy) => walkable![gy * xSize + gx] > 0;
}
