using TorraLix.Runtime;

namespace Program.Tests.Runtime;

public class CombatPathingTests
{
    // 7×5 open grid with a wall in column 3 on rows 0..3, so only row 4 joins the two halves.
    internal static byte[] WalledGrid()
    {
        var cells = Enumerable.Repeat((byte)1, 35).ToArray();
        for (var y = 0; y < 4; y++) cells[y * 7 + 3] = 0;
        return cells;
    }

    [Fact]
    public void FindPathGoesRoundTheWallInSmoothedLegs()
    {
        var route = CombatPathfinder.FindPath(WalledGrid(), 7, 5, 1, 1, 5, 1);

        // Smoothing drops the tiles between (1,1) and (2,3); the single diagonal steps past the
        // wall corner stay, since line of sight refuses them.
        Assert.Equal([(1, 1), (2, 3), (3, 4), (4, 3), (5, 1)], route);
    }

    [Fact]
    public void FindPathEdgeCases()
    {
        var open = Enumerable.Repeat((byte)1, 25).ToArray();
        // Same tile gives a one-tile route; a straight open run smooths down to its two ends.
        Assert.Equal([(2, 2)], CombatPathfinder.FindPath(open, 5, 5, 2, 2, 2, 2));
        Assert.Equal([(0, 0), (4, 0)], CombatPathfinder.FindPath(open, 5, 5, 0, 0, 4, 0));
        // A start on a wall is snapped to the nearest walkable tile, and the route starts there.
        var grid = WalledGrid();
        Assert.Equal((2, 0), CombatPathfinder.FindPath(grid, 7, 5, 3, 0, 0, 0)[0]);
        // Too small a budget, a grid shorter than cols*rows, or a closed-off goal give no route.
        Assert.Empty(CombatPathfinder.FindPath(open, 5, 5, 0, 0, 4, 4, maxExpansions: 1));
        Assert.Empty(CombatPathfinder.FindPath(new byte[24], 5, 5, 0, 0, 4, 4));
        var closed = (byte[])open.Clone();
        for (var x = 0; x < 5; x++) closed[2 * 5 + x] = 0;
        Assert.Empty(CombatPathfinder.FindPath(closed, 5, 5, 0, 0, 4, 4));
    }

    [Fact]
    public void DiagonalPastOneWallIsAStepButNotASightLine()
    {
        byte[] oneWall = [1, 0, 1, 1];
        byte[] twoWalls = [1, 0, 0, 1];

        Assert.Equal([(0, 0), (1, 1)], CombatPathfinder.FindPath(oneWall, 2, 2, 0, 0, 1, 1));
        Assert.False(CombatPathfinder.LineOfSight(oneWall, 2, 2, 0, 0, 1, 1));
        Assert.Empty(CombatPathfinder.FindPath(twoWalls, 2, 2, 0, 0, 1, 1));
    }

    [Fact]
    public void ReachableStopsAtTheRadiusAndAtWalls()
    {
        var open = Enumerable.Repeat((byte)1, 100).ToArray();
        var reach = CombatPathfinder.ComputeReachable(open, 10, 10, 0, 0, 3)!;
        // Radius 3 keeps (3,0) (9 ≤ 9) and drops (2,3) (13 > 9).
        Assert.True(reach[3]);
        Assert.False(reach[3 * 10 + 2]);

        var walled = CombatPathfinder.ComputeReachable(WalledGrid(), 7, 5, 0, 0, 0)!;
        Assert.True(walled[4 * 7 + 6]);
        var closed = WalledGrid();
        closed[4 * 7 + 3] = 0;
        var cut = CombatPathfinder.ComputeReachable(closed, 7, 5, 0, 0, 0)!;
        Assert.False(cut[6]);
        Assert.Equal(15, cut.Count(r => r));
        Assert.Null(CombatPathfinder.ComputeReachable(new byte[35], 7, 5, 0, 0, 0));
    }

    [Fact]
    public void SegmentClearSamplesPerTileAndRoundsHalvesToEven()
    {
        // Row 1 is wall. y = 0.5 rounds to row 0, y = 1.5 rounds to row 2 (out of bounds).
        byte[] grid = [1, 1, 1, 1, 1, 0, 0, 0, 0, 0];
        Assert.True(CombatPathfinder.SegmentClear(grid, 5, 2, 0, 0.5, 4, 0.5));
        Assert.False(CombatPathfinder.SegmentClear(grid, 5, 2, 0, 1.5, 4, 1.5));
        // The start point is not sampled, and segments under 1.5 tiles are always clear.
        byte[] startOnWall = [0, 1, 1, 1, 1];
        Assert.True(CombatPathfinder.SegmentClear(startOnWall, 5, 1, 0, 0, 4.2, 0));
        Assert.True(CombatPathfinder.SegmentClear(startOnWall, 5, 1, -5, -5, -4, -4));
        Assert.False(CombatPathfinder.SegmentClear(startOnWall, 5, 1, 4, 0, 0, 0));
        // Without a grid nothing longer than 1.5 tiles is clear, and no tile is near.
        Assert.False(CombatPathfinder.SegmentClear(null, 5, 1, 0, 0, 4, 0));
        Assert.False(CombatPathfinder.TryNearestWalkable(null, 5, 1, 0, 0, 1, out _, out _));
    }

    [Fact]
    public void NearestWalkableSearchesRingsLowestRowFirst()
    {
        byte[] grid = [0, 0, 0, 1, 0, 1, 0, 0, 0];

        Assert.True(CombatPathfinder.TryNearestWalkable(grid, 3, 3, 1, 1, 1, out var x, out var y));
        Assert.Equal((0, 1), (x, y));
        // The centre itself is never tested, and a failure keeps the input point.
        Assert.False(CombatPathfinder.TryNearestWalkable([1, 0, 0, 0], 2, 2, 0, 0, 1, out x, out y));
        Assert.Equal((0, 0), (x, y));
    }

    [Fact]
    public void ApproachStepsOneStrideAndStopsOnTheRangeRing()
    {
        Assert.Equal((3, 0), CombatPathing.NextApproachPoint(0, 0, 10, 0, 2, 3));
        Assert.Equal((1.5, 0), CombatPathing.NextApproachPoint(0, 0, 3.5, 0, 2, 3));
        Assert.Equal((0, 1), CombatPathing.NextApproachPoint(0, 0, 0, 10, 2, 0.2));
        Assert.Equal((0, 0), CombatPathing.NextApproachPoint(0, 0, 2, 0, 2, 3));

        // The first route point more than 2.5 away wins; with none, the straight step is used.
        (double, double)[] route = [(0, 0), (2, 0), (2, 2), (4, 4)];
        Assert.Equal((2, 2), CombatPathing.NextLineOfSightApproachPoint(0, 0, 10, 0, 2, 3, route));
        Assert.Equal((3, 0), CombatPathing.NextLineOfSightApproachPoint(0, 0, 10, 0, 2, 3, route[..2]));

        // Range 1.5 has a tolerance of 0.5: dist² ≤ 4.
        Assert.True(CombatPathing.InAttackRange(0, 0, 2, 0, 1.5));
        Assert.False(CombatPathing.InAttackRange(0, 0, 2.01, 0, 1.5));
    }
}
