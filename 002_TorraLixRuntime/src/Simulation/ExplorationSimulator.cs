namespace TorraLix.Runtime.Simulation;

/// <summary>A synthetic walkability grid with a spawn cell and an optional static hazard mask.</summary>
/// <param name="Name">Map name.</param>
/// <param name="Walk">Per-cell walkability (1 = walkable; 0 = wall).</param>
/// <param name="Cols">Grid width in cells.</param>
/// <param name="Rows">Grid height in cells.</param>
/// <param name="SpawnX">Column of the spawn cell.</param>
/// <param name="SpawnY">Row of the spawn cell.</param>
/// <param name="Phantom">Optional static hazard grid (1 = blocked); <see cref="TrueReachableMask"/> treats
/// those cells as blocked, <see cref="ReachableMask"/> ignores them.</param>
public sealed record SimMap(string Name, byte[] Walk, int Cols, int Rows, int SpawnX, int SpawnY,
    byte[]? Phantom = null)
{
    /// <summary>Count of walkable cells in <see cref="Walk"/>.</summary>
    public int WalkableTotal() => Walk.Count(c => c != 0);

    /// <summary>Cells the flood from the spawn reaches, <see cref="Phantom"/> ignored.</summary>
    public bool[] ReachableMask() => Reachable(false);

    /// <summary>Cells the flood from the spawn reaches when <see cref="Phantom"/> cells are treated as
    /// blocked.</summary>
    public bool[] TrueReachableMask() => Reachable(true);

    private bool[] Reachable(bool honorPhantom)
    {
        var seen = new bool[Walk.Length];
        // With an explicit stack, flood depth is not bounded by the call stack. Visiting order
        // does not change the resulting mask.
        var stack = new Stack<(int x, int y)>();
        // The spawn cell is marked without checking Walk or Phantom, so it is always in the mask.
        // SpawnX and SpawnY must lie inside the grid or this index throws.
        seen[SpawnY * Cols + SpawnX] = true;
        stack.Push((SpawnX, SpawnY));
        ReadOnlySpan<int> dx = [1, -1, 0, 0, 1, 1, -1, -1];
        ReadOnlySpan<int> dy = [0, 0, 1, -1, 1, -1, 1, -1];
        while (stack.Count > 0)
        {
            var (x, y) = stack.Pop();
            for (var i = 0; i < 8; i++)
            {
                var nx = x + dx[i];
                var ny = y + dy[i];
                if (nx < 0 || ny < 0 || nx >= Cols || ny >= Rows)
                {
                    continue;
                }
                var idx = ny * Cols + nx;
                if (seen[idx] || Walk[idx] == 0)
                {
                    continue;
                }
                if (honorPhantom && Phantom != null && Phantom[idx] != 0)
                {
                    continue;
                }
                // A diagonal step is refused only when both orthogonal cells it cuts past are
                // walls; one open side is enough. A 1-wide diagonal run of floor with walls on
                // both sides, as in Walkways, is therefore not crossed by this flood. Phantom
                // cells on those sides are not checked.
                if (dx[i] != 0 && dy[i] != 0 && Walk[y * Cols + nx] == 0 && Walk[ny * Cols + x] == 0)
                {
                    continue;
                }
                seen[idx] = true;
                stack.Push((nx, ny));
            }
        }
        return seen;
    }
}

/// <summary>Synthetic test maps for headless exploration runs.</summary>
public static class SimMaps
{
    /// <summary>Returns an open hall with 2×2 pillars every 16 cells.</summary>
    public static SimMap Open(int cols, int rows)
    {
        var w = Fill(cols, rows);
        for (var y = 8; y < rows - 8; y += 16)
        {
            for (var x = 8; x < cols - 8; x += 16)
            {
                Rect(w, cols, x, y, 2, 2);
            }
        }
        return new SimMap("open", w, cols, rows, cols / 2, rows / 2);
    }

    /// <summary>Returns 26×26 rooms on a 32-cell grid, joined by 1-tall passages to the east and
    /// 2-wide passages to the south.</summary>
    public static SimMap Corridors(int cols, int rows)
    {
        var w = new byte[cols * rows];
        for (var y = 2; y + 26 < rows; y += 32)
        {
            for (var x = 2; x + 26 < cols; x += 32)
            {
                Carve(w, cols, x, y, 26, 26);
                // The seam spans x+26..x+31 and meets the next room at x+32.
                if (x + 26 + 6 < cols)
                {
                    Carve(w, cols, x + 26, y + 13, 6, 1);   // 6-cell pinch seam
                }
                if (y + 26 + 6 < rows)
                {
                    Carve(w, cols, x + 13, y + 26, 2, 6);   // narrow 2-wide cap
                }
            }
        }
        return new SimMap("corridors", w, cols, rows, 15, 15);
    }

    /// <summary>Returns a recursive-division maze with 2-cell gaps in every dividing wall.
    /// Deterministic per <paramref name="seed"/>.</summary>
    public static SimMap Maze(int cols, int rows, int seed)
    {
        var w = Fill(cols, rows);
        var rng = new Random(seed);
        // Only the interior is subdivided; the outer ring of cells is then set to wall.
        Subdiv(w, cols, 1, 1, cols - 2, rows - 2, rng);
        for (var x = 0; x < cols; x++)
        {
            w[x] = 0;
            w[(rows - 1) * cols + x] = 0;
        }
        for (var y = 0; y < rows; y++)
        {
            w[y * cols] = 0;
            w[y * cols + cols - 1] = 0;
        }
        return new SimMap("maze", w, cols, rows, cols / 2 + 1, rows / 2 + 1);
    }

    /// <summary>Returns an open field cut by a full-height wall, with a walled-off pocket on the west side;
    /// the area east of the wall and the pocket cannot be reached from the spawn.</summary>
    public static SimMap Islands(int cols, int rows)
    {
        var w = Fill(cols, rows);
        // At 3 cells thick, no diagonal step crosses it.
        Rect(w, cols, (int)(cols * 0.75), 0, 3, rows); // full-height wall
        int cx = cols / 4, cy = rows / 2;
        Rect(w, cols, cx - 9, cy - 9, 18, 18);          // west pocket
        // Rect walls an 18×18 block and this reopens its 12×12 middle, leaving a 3-cell wall ring.
        // Example: cols=128, rows=128 gives cx=32, cy=64, wall x 23..40, floor x 26..37.
        Carve(w, cols, cx - 6, cy - 6, 12, 12);
        return new SimMap("islands", w, cols, rows, cols / 8, rows / 8);
    }

    /// <summary>Returns a ring band around a blocked centre.</summary>
    public static SimMap Donut(int cols, int rows)
    {
        var w = new byte[cols * rows];
        double cxf = cols / 2.0, cyf = rows / 2.0;
        // The radii are 0.46 and 0.22 of the shorter side. Example: 100×100 gives radii 46 and 22
        // around (50,50), with spawn at (84,50).
        double outer = Math.Min(cols, rows) * 0.46, inner = Math.Min(cols, rows) * 0.22;
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < cols; x++)
            {
                var d = Math.Sqrt((x - cxf) * (x - cxf) + (y - cyf) * (y - cyf));
                if (d <= outer && d >= inner)
                {
                    w[y * cols + x] = 1;
                }
            }
        }
        // Spawn in the middle of the ring band on +x.
        return new SimMap("donut", w, cols, rows, (int)(cxf + (inner + outer) / 2.0), (int)cyf);
    }

    /// <summary>Returns four quadrant rooms joined by one central cross.</summary>
    public static SimMap Cross(int cols, int rows)
    {
        var w = new byte[cols * rows];
        int totalRoom = cols / 2;
        int midX = cols / 2;
        int midY = rows / 2;
        // Each room starts 4 cells in from its quadrant edge and is 8 cells smaller, leaving
        // 8-cell wall bands between rooms.
        Carve(w, cols, 4, 4, totalRoom - 8, rows / 2 - 8);
        Carve(w, cols, midX + 4, 4, totalRoom - 8, rows / 2 - 8);
        Carve(w, cols, 4, midY + 4, totalRoom - 8, rows / 2 - 8);
        Carve(w, cols, midX + 4, midY + 4, totalRoom - 8, rows / 2 - 8);
        // central cross (1-wide linear segments)
        for (var x = 4; x < cols - 4; x++)
        {
            // The horizontal arm lies on row midY, crossing the 8-cell band between the quadrant
            // rooms.
            w[midY * cols + x] = 1; // horizontal arm
        }
        for (var y = 4; y < rows - 4; y++)
        {
            w[y * cols + midX] = 1;            // vertical arm
            // 1-wide spurs on the rooms' centre columns and rows cross the wall bands and the arms,
            // so every room is joined to the cross.
            w[y * cols + cols / 4] = w[y * cols + cols * 3 / 4] = 1;
        }
        for (var x = 4; x < cols - 4; x++)
        {
            w[rows / 4 * cols + x] = w[rows * 3 / 4 * cols + x] = 1;
        }
        return new SimMap("cross", w, cols, rows, 10, 10);
    }

    /// <summary>Returns a grid of junction hubs every 28 cells, joined by 1-wide arms to the east and
    /// 1-wide diagonal walkways to the south-east.</summary>
    public static SimMap Walkways(int cols, int rows)
    {
        var w = new byte[cols * rows];
        for (var gy = 14; gy < rows - 14; gy += 28)
        {
            for (var gx = 14; gx < cols - 14; gx += 28)
            {
                // junction hub: 9×9 square with the corners cut off
                for (var i = -4; i <= 4; i++)
                {
                    for (var j = -4; j <= 4; j++)
                    {
                        // |i|+|j| <= 6 drops the three cells at each corner where the sum is 7 or
                        // 8, leaving 69 of the 81 cells.
                        if ((Math.Abs(j) + Math.Abs(i)) <= 6)
                        {
                            w[(gy + i) * cols + (gx + j)] = 1;
                        }
                    }
                }
                // 1-wide arm to the east
                if (gx + 28 < cols - 14)
                {
                    // The arm runs from this hub's east tip at gx+4 to the next hub's west tip at
                    // gx+24.
                    for (var x = gx + 4; x <= gx + 28 - 4; x++)
                    {
                        w[gy * cols + x] = 1;
                    }
                }
                // diagonal to the next junction to the south-east
                if (gx + 28 < cols - 14 && gy + 28 < rows - 14)
                {
                    // The walkway runs from this hub's centre to the next hub's centre, one cell
                    // per row and column.
                    for (var k = 0; k <= 28; k++)
                    {
                        var x = gx + k;
                        var y = gy + k;
                        if (x < cols && y < rows)
                        {
                            w[y * cols + x] = 1;
                        }
                    }
                }
            }
        }
        return new SimMap("walkways", w, cols, rows, 14, 14);
    }

    /// <summary>Returns 34×34 rooms on a 40-cell grid, each joined to its east neighbour by a 1-tall door
    /// and to its south neighbour by a 2-wide door. Every other east door, alternating row by row, carries
    /// one phantom-blocked cell.</summary>
    public static SimMap Doors(int cols, int rows)
    {
        var w = new byte[cols * rows];
        var phantom = new byte[cols * rows]; // east-door hazard cells
        int zone = 0;
        for (var gy = 2; gy + 34 < rows; gy += 40)
        {
            int col = 0;
            for (var gx = 2; gx + 34 < cols; gx += 40)
            {
                Carve(w, cols, gx, gy, 34, 34); // 34×34 floor inside the 40-grid
                // East door: 6 wide × 1 tall, through to the next room
                if (gx + 34 + 6 < cols)
                {
                    var doorY = gy + 17;       // halfway down the room
                    Carve(w, cols, gx + 34, doorY, 6, 1);
                    // Block the door's middle cell on alternating rooms so each row has
                    // both open and blocked east doors.
                    if ((col + zone) % 2 == 0)
                    {
                        // Offset 3 falls inside the 6-cell door (gx+34..gx+39). Walk stays 1
                        // there, so only TrueReachableMask sees it. With the door 1 tall and walls
                        // above and below, this cell closes that east door for the true flood.
                        phantom[doorY * cols + gx + 34 + 3] = 1;
                    }
                }
                if (gy + 34 + 6 < rows)
                {
                    Carve(w, cols, gx + 17, gy + 34, 2, 6); // south door
                }
                col++;
            }
            zone++;
        }
        return new SimMap("doors", w, cols, rows, 19, 19, Phantom: phantom);
    }

    private static byte[] Fill(int cols, int rows)
    {
        var w = new byte[cols * rows];
        Array.Fill(w, (byte)1);
        return w;
    }

    private static void Rect(byte[] w, int cols, int x, int y, int width, int height)
    {
        for (var yy = y; yy < y + height; yy++)
        {
            for (var xx = x; xx < x + width; xx++)
            {
                // Cells outside the grid are skipped, so shapes may overhang the edges. The row
                // bound comes from the array length.
                if (xx >= 0 && yy >= 0 && xx < cols && yy * cols + xx < w.Length)
                {
                    w[yy * cols + xx] = 0;
                }
            }
        }
    }

    private static void Carve(byte[] w, int cols, int x, int y, int width, int height)
    {
        for (var yy = y; yy < y + height; yy++)
        {
            for (var xx = x; xx < x + width; xx++)
            {
                if (xx >= 0 && yy >= 0 && xx < cols && yy * cols + xx < w.Length)
                {
                    w[yy * cols + xx] = 1;
                }
            }
        }
    }

    internal static void Subdiv(byte[] w, int cols, int x, int y, int width, int height, Random rng)
    {
        // Regions under 14 cells on either side are left undivided. This also keeps the rng.Next
        // bounds below positive.
        if (width < 14 || height < 14)
        {
            return;
        }
        // The wall goes across the longer side; square regions pick at random.
        if (height > width || (height == width && rng.Next(2) == 0))
        {
            // sp lands between y+6 and y+height-7, so each half keeps at least 6 rows. gap is at
            // most x+width-3, so both gap cells lie inside the wall's span. Example: y=1,
            // height=20 gives sp in 7..14.
            int sp = y + 6 + rng.Next(Math.Max(1, height - 12)), gap = x + rng.Next(width - 2);
            for (int xx = x; xx < x + width; xx++)
            {
                if (xx < gap || xx > gap + 1)
                {
                    w[sp * cols + xx] = 0;
                }
            }
            Subdiv(w, cols, x, y, width, sp - y, rng);
            Subdiv(w, cols, x, sp + 1, width, y + height - sp - 1, rng);
        }
        else
        {
            int sp = x + 6 + rng.Next(Math.Max(1, width - 12)), gap = y + rng.Next(height - 2);
            for (int yy = y; yy < y + height; yy++)
            {
                if (yy < gap || yy > gap + 1)
                {
                    w[yy * cols + sp] = 0;
                }
            }
            Subdiv(w, cols, x, y, sp - x, height, rng);
            Subdiv(w, cols, sp + 1, y, x + width - sp - 1, height, rng);
        }
    }
}

/// <summary>One headless campaign's summary.</summary>
public sealed record SimResult(int CoveragePercent, int TicksUsed, int Reroutes, int StuckEscapes,
    int GoalsAbandoned, int DistinctGoals, bool Livelocked, string EndReason, IReadOnlyList<string> RecentGoals,
    bool[] Visited, List<(float X, float Y)> Trail,
    int Reversals = 0, int TravelCells = 0, int MaxDwellTicks = 0)
{
    /// <summary>Reversals per 1000 ticks used, rounded; 0 when no ticks were used.</summary>
    public int ReversalsPer1k => TicksUsed > 0 ? (int)Math.Round(1000.0 * Reversals / Math.Max(1, TicksUsed)) : 0;
}
