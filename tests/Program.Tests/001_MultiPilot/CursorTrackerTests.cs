using TorraLix.Memory.Processes;
using TorraLix.PhysicsTap;

namespace Program.Tests.MultiPilot;

/// <summary>The cursor tracker through a raw read handle on the stand-in game.</summary>
public class CursorTrackerTests
{
    private const long Heap = 0x100_0000_0000;
    private const long PlayerData = Heap + 0x2_0000, PlayerEntity = Heap + 0x3_0000, Bag = Heap + 0x4_0000;

    /// <summary>A backpack grid node whose cursor is at (x, y), in the layout the UI reader reads.</summary>
    private static ImageRecord Grid(long node, int x, int y, bool self = true)
    {
        var bytes = new byte[2048];
        void Q(int offset, long value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
        void D(int offset, int value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
        Q(8, self ? node : 0); Q(136, bytes.Length); Q(792, PlayerData); Q(1784, Bag);
        D(856, x); D(860, y); D(864, x); D(868, y); bytes[992] = 1;
        return new(node, bytes);
    }

    private static CursorExactSeed Seed(int x, int y, long revision) => new(1, Bag, x, y, 7, Environment.TickCount64, revision);

    /// <summary>Waits for a background scan to end.</summary>
    private static CursorTrackerSnapshot Settled(CursorTracker tracker)
    {
        long deadline = Environment.TickCount64 + 30_000;
        var snapshot = tracker.Snapshot();
        while (snapshot.Scanning && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(10);
            snapshot = tracker.Snapshot();
        }
        return snapshot;
    }

    [Fact]
    public void SeedsNarrowTheScannedCandidatesAndTwoCellsLockTheCursor()
    {
        // All nodes share page offset 0x100. C is at another cell than the first seed, D is not its own node.
        long a = Heap + 0x100, b = Heap + 0x1100, c = Heap + 0x2100, d = Heap + 0x3100, e = Heap + 0x8100;
        var playerData = new byte[1024];
        BitConverter.GetBytes(PlayerEntity).CopyTo(playerData, 768);
        using var game = new StandInGame([Grid(a, 2, 3), Grid(b, 2, 3), Grid(c, 7, 1), Grid(d, 2, 3, self: false), new(PlayerData, playerData)]);
        nint handle = NativeProcessMemory.OpenReadHandle(game.ProcessId);
        Assert.NotEqual(0, handle);
        var tracker = new CursorTracker(handle);

        tracker.ObserveExact(Seed(2, 3, 1));
        var scanned = Settled(tracker);
        Assert.Equal((false, false, 2, 1), (scanned.Scanning, scanned.Locked, scanned.CandidateCount, scanned.Player));
        Assert.Equal(("0x10000-0x7FF000000000", $"2 candidates for P1 inventory 0x{Bag:X}"), (scanned.LastScanRange, scanned.LastScanStatus));
        // Only the private writable regions are read, not the module's.
        Assert.InRange(scanned.LastScanVisitedRegions, 1, scanned.LastScanRegions - 1);
        Assert.True(scanned.LastScanBytes >= 0x4000);
        Assert.Equal(0, scanned.LastPageOffsetAddresses);

        // The second seed drops B, which stayed at the first cell, and locks A at its second cell.
        game.Apply([Grid(a, 5, 1)]);
        tracker.ObserveExact(Seed(5, 1, 2));
        var locked = tracker.Snapshot();
        Assert.Equal((true, true, true, true, 1), (locked.Locked, locked.StructuralValid, locked.OwnershipJoined, locked.BackpackFocused, locked.CandidateCount));
        Assert.Equal((a, a + 856, 5, 1, PlayerData, PlayerEntity, 2L), (locked.Owner, locked.Address, locked.X, locked.Y, locked.PlayerData, locked.PlayerEntity, locked.SeedRevision));
        Assert.Equal(scanned.LastScanBytes, locked.LastScanBytes);

        game.Apply([Grid(a, 6, 2)]);
        var followed = tracker.Snapshot();
        Assert.Equal((true, 6, 2), (followed.Locked, followed.X, followed.Y));

        // A replaced node is lost; the next seed finds its successor at the locked node's page offset,
        // so the full pass does not run again.
        game.Apply([Grid(a, 6, 2, self: false), Grid(e, 0, 0)]);
        var lost = tracker.Snapshot();
        Assert.Equal((false, 0), (lost.Locked, lost.CandidateCount));
        tracker.ObserveExact(Seed(0, 0, 3));
        var rescanned = Settled(tracker);
        Assert.Equal((false, 1, 1, e + 856), (rescanned.Locked, rescanned.CandidateCount, rescanned.LastPageOffsetCandidates, rescanned.Address));
        Assert.True(rescanned.LastPageOffsetAddresses >= 9);
        Assert.Equal((scanned.LastScanStatus, scanned.LastScanBytes), (rescanned.LastScanStatus, rescanned.LastScanBytes));
    }

    [Fact]
    public void NativeReadsFailClosed()
    {
        Assert.Equal(0, NativeProcessMemory.OpenReadHandle(int.MaxValue));

        using var game = new StandInGame([new(Heap, new byte[0x1000]), new(Heap + 0x1000, new byte[0x1000], StandInGame.PageNoAccess)]);
        nint handle = NativeProcessMemory.OpenReadHandle(game.ProcessId);

        Assert.False(NativeProcessMemory.TryRead(handle, Heap + 0xFF8, new byte[16], out int prefix));
        Assert.False(NativeProcessMemory.TryRead(handle, Heap + 0x1000, new byte[8], out int none));
        Assert.Equal((8, 0), (prefix, none));
    }
}
