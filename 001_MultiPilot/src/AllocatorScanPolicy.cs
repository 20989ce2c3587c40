internal static class AllocatorSlabBatchPlanner
{
    /// <summary>
    /// The hot slabs that are still in all, then up to batchSize cold slabs in ascending address
    /// order from coldCursor, wrapping at the end; the cursor moves past the last cold slab taken.
    /// For example cold slabs A &lt; B &lt; C with cursor 2 and batch 2 give C, A and cursor 1.
    /// </summary>
    public static IReadOnlyList<long> Select(IReadOnlyCollection<long> all, ISet<long> hot, ref int coldCursor, int batchSize)
    {
        var selected = all.Where(hot.Contains).Order().ToList();
        var cold = all.Where(slab => !hot.Contains(slab)).Order().ToArray();
        if (cold.Length == 0)
        {
            coldCursor = 0;
            return selected;
        }

        var start = (int)((uint)coldCursor % (uint)cold.Length);
        var take = Math.Clamp(batchSize, 0, cold.Length);
        for (var index = 0; index < take; index++)
            selected.Add(cold[(start + index) % cold.Length]);
        coldCursor = (start + take) % cold.Length;
        return selected;
    }
}

internal static class AllocatorScanCadencePolicy
{
    public const int IdleColdBatchSize = 2;
    public const int HighFrequencyColdBatchSize = 8;

    /// <summary>
    /// Cold slabs per scan. The per-frame dynamic-live benchmark takes every cold slab; the fast
    /// item-card feed takes a few, more while cards were seen in the last second.
    /// </summary>
    public static int ColdBatchSize(bool dynamicLiveBenchmark, bool highFrequency)
        => dynamicLiveBenchmark ? int.MaxValue : highFrequency ? HighFrequencyColdBatchSize : IdleColdBatchSize;
}

/// <summary>
/// Coalesces repeated failures of the fast item-card feed: the first failure after a success, or
/// the first ever, is emitted; while failures go on, at most one per RepeatIntervalMilliseconds.
/// </summary>
internal sealed class FastFailureEmissionGate
{
    public const long RepeatIntervalMilliseconds = 1_000;

    private bool _failing;
    private long _lastEmitAt;

    public void MarkSuccess() => _failing = false;

    public bool ShouldEmit(long nowMs)
    {
        if (_failing && nowMs - _lastEmitAt < RepeatIntervalMilliseconds)
            return false;
        _failing = true;
        _lastEmitAt = nowMs;
        return true;
    }
}
