namespace TorraLix.Runtime;

public readonly record struct MapRun(long ElapsedMs, int RunIndex, bool IsNewArea)
{
    public string Elapsed
    {
        get
        {
            // Integer division drops partial seconds. For example, 3725999 ms gives 3725 s, shown
            // as "1:02:05", while under an hour 65000 ms shows "1:05".
            var total = ElapsedMs / 1000;
            var h = total / 3600;
            var m = (total % 3600) / 60;
            var s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        }
    }
}

/// <summary>
/// Stopwatch for the current map. A run starts when the player enters an area whose hash differs
/// from the last one seen (nonzero) and keeps ticking while they stay in it. Logout/zone-less
/// hashes (0) never count as an area change.
/// </summary>
public sealed class MapRunTracker
{
    private long runStartMs;
    private int lastArea;
    private int runIndex;
    private bool started;

    public MapRun Observe(int areaHash, long nowMs)
    {
        // The first observation starts run 1, even when the hash is 0.
        if (!started)
        {
            started = true;
            lastArea = areaHash;
            runStartMs = nowMs;
            runIndex = 1;
            return new MapRun(0, runIndex, IsNewArea: true);
        }

        // Hash 0 keeps the current run ticking. Returning to an earlier area after visiting
        // another still counts as new.
        var isNewArea = areaHash != 0 && areaHash != lastArea;
        if (isNewArea)
        {
            lastArea = areaHash;
            runStartMs = nowMs;
            runIndex++;
        }

        var elapsed = nowMs - runStartMs;
        // A clock that steps backwards gives 0 rather than a negative time.
        if (elapsed < 0) elapsed = 0;
        return new MapRun(elapsed, runIndex, isNewArea);
    }

    /// <summary>
    /// After Reset, the next Observe starts again at run 1.
    /// </summary>
    public void Reset()
    {
        started = false;
        lastArea = 0;
        runStartMs = 0;
        runIndex = 0;
    }
}
