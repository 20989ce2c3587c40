namespace Program.Tests.MultiPilot;

/// <summary>The fast item-card feed's slab batches, their cadence and the failure gate.</summary>
public class AllocatorScanPolicyTests
{
    [Fact]
    public void PlannerTakesKnownHotSlabsThenRotatesThroughTheColdOnes()
    {
        var all = new HashSet<long> { 0x50000, 0x30000, 0x10000, 0x40000, 0x20000 };
        var hot = new HashSet<long> { 0x50000, 0x90000 };
        var cursor = 2;

        Assert.Equal([0x50000, 0x30000, 0x40000], AllocatorSlabBatchPlanner.Select(all, hot, ref cursor, 2));
        Assert.Equal(0, cursor);
        cursor = 3;
        Assert.Equal([0x50000, 0x40000, 0x10000], AllocatorSlabBatchPlanner.Select(all, hot, ref cursor, 2));
        Assert.Equal(1, cursor);
        Assert.Equal(5, AllocatorSlabBatchPlanner.Select(all, hot, ref cursor, int.MaxValue).Count);

        cursor = 7;
        Assert.Equal([0x50000], AllocatorSlabBatchPlanner.Select(new HashSet<long> { 0x50000 }, hot, ref cursor, 4));
        Assert.Equal(0, cursor);
    }

    [Fact]
    public void ColdBatchGrowsWhileHighFrequencyAndTheBenchmarkTakesEverySlab()
    {
        Assert.True(AllocatorScanCadencePolicy.ColdBatchSize(false, true) > AllocatorScanCadencePolicy.ColdBatchSize(false, false));
        Assert.Equal(int.MaxValue, AllocatorScanCadencePolicy.ColdBatchSize(true, false));
    }

    [Fact]
    public void FailureGateEmitsTheFirstFailureThenOnePerSecondUntilASuccess()
    {
        var gate = new FastFailureEmissionGate();

        Assert.True(gate.ShouldEmit(100));
        Assert.False(gate.ShouldEmit(500));
        Assert.False(gate.ShouldEmit(1_099));
        Assert.True(gate.ShouldEmit(1_100));
        gate.MarkSuccess();
        Assert.True(gate.ShouldEmit(1_200));
    }
}
