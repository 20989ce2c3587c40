using TorraLix.Runtime.Simulation;

namespace Program.Tests.Runtime;

public class ExplorationMapsTests
{
    private static bool At(SimMap map, bool[] mask, int x, int y) => mask[y * map.Cols + x];

    private static bool Walk(SimMap map, int x, int y) => map.Walk[y * map.Cols + x] != 0;

    public static TheoryData<string> JoinedMaps => new() { "open", "corridors", "maze", "donut", "cross" };

    [Theory]
    [MemberData(nameof(JoinedMaps))]
    public void JoinedMapsAreReachableEverywhereFromTheSpawn(string name)
    {
        var map = name switch
        {
            "open" => SimMaps.Open(128, 128),
            "corridors" => SimMaps.Corridors(128, 128),
            "maze" => SimMaps.Maze(96, 96, 7),
            "donut" => SimMaps.Donut(100, 100),
            _ => SimMaps.Cross(128, 128),
        };

        Assert.Equal(name, map.Name);
        Assert.True(Walk(map, map.SpawnX, map.SpawnY));
        Assert.InRange(map.WalkableTotal(), 1, map.Walk.Length - 1);
        Assert.Equal(map.WalkableTotal(), map.ReachableMask().Count(r => r));
    }

    [Fact]
    public void MazeIsFixedBySeedAndWalledRound()
    {
        var maze = SimMaps.Maze(64, 64, 3);

        Assert.Equal(maze.Walk, SimMaps.Maze(64, 64, 3).Walk);
        Assert.NotEqual(maze.Walk, SimMaps.Maze(64, 64, 4).Walk);
        Assert.All(Enumerable.Range(0, 64), i => Assert.False(Walk(maze, i, 0) || Walk(maze, 0, i) || Walk(maze, i, 63) || Walk(maze, 63, i)));
    }

    [Fact]
    public void SubdivisionWallLeavesSixRowsEachSideAndATwoCellGap()
    {
        for (var seed = 0; seed < 20; seed++)
        {
            // A 14-wide, 20-tall region at y=1: the wall is horizontal, on a row in 7..14, and the halves
            // are too small to divide again.
            var w = Enumerable.Repeat((byte)1, 14 * 22).ToArray();
            SimMaps.Subdiv(w, 14, 0, 1, 14, 20, new Random(seed));

            var wallRows = Enumerable.Range(0, 22).Where(y => Enumerable.Range(0, 14).Any(x => w[y * 14 + x] == 0)).ToArray();
            var row = Assert.Single(wallRows);
            Assert.InRange(row, 7, 14);
            Assert.Equal(12, w.Count(c => c == 0));
        }
    }

    [Fact]
    public void IslandsLeaveTheEastSideAndThePocketUnreachable()
    {
        var map = SimMaps.Islands(128, 128);
        var reach = map.ReachableMask();

        Assert.True(At(map, reach, 20, 100));
        Assert.True(Walk(map, 110, 64) && !At(map, reach, 110, 64));
        Assert.True(Walk(map, 32, 64) && !At(map, reach, 32, 64));
        // Wall x 23..40 around floor x 26..37.
        Assert.False(Walk(map, 25, 64));
        Assert.True(Walk(map, 26, 64) && Walk(map, 37, 64) && Walk(map, 41, 64));
    }

    [Fact]
    public void DonutRingHasTheDocumentedRadiiAndSpawn()
    {
        var map = SimMaps.Donut(100, 100);

        Assert.Equal((84, 50), (map.SpawnX, map.SpawnY));
        Assert.False(Walk(map, 50, 50));
        Assert.True(Walk(map, 72, 50) && Walk(map, 96, 50));
        Assert.False(Walk(map, 71, 50) || Walk(map, 97, 50));
    }

    [Fact]
    public void WalkwayDiagonalsAreNotCrossed()
    {
        Assert.Equal(69, SimMaps.Walkways(29, 29).WalkableTotal());

        var map = SimMaps.Walkways(128, 128);
        var reach = map.ReachableMask();
        // The spawn row: 4 hubs of 69 cells joined by 3 arms of 19 cells; the diagonals lead nowhere.
        Assert.Equal(4 * 69 + 3 * 19, reach.Count(r => r));
        Assert.True(Walk(map, 28, 28) && !At(map, reach, 28, 28));
        Assert.True(Walk(map, 42, 42) && !At(map, reach, 42, 42));
    }

    [Fact]
    public void DoorsBlockAlternateEastDoorsOnlyForTheTrueFlood()
    {
        var map = SimMaps.Doors(128, 128);
        var reach = map.ReachableMask();
        var trueReach = map.TrueReachableMask();

        Assert.Equal(map.WalkableTotal(), reach.Count(r => r));
        // Row 0: the first door is blocked and the second open; row 1 the other way round.
        Assert.Equal(1, map.Phantom![19 * 128 + 39]);
        Assert.Equal(0, map.Phantom[19 * 128 + 79]);
        Assert.Equal(0, map.Phantom[59 * 128 + 39]);
        Assert.Equal(1, map.Phantom[59 * 128 + 79]);
        Assert.True(At(map, reach, 39, 19) && !At(map, trueReach, 39, 19));
        Assert.True(At(map, trueReach, 38, 19) && At(map, trueReach, 40, 19));
        Assert.True(At(map, trueReach, 79, 19));
    }
}
