using System;

namespace TorraLix.Runtime;

/// <summary>
/// Read-side roster smoothing. When a read comes back empty right after a
/// roster of at least the configured size, the previous roster is repeated
/// for a bounded number of consecutive reads before the empty result is
/// accepted.
///
/// READ-ONLY. Pure policy, no I/O.
/// </summary>
internal sealed class RosterHold<T>
{
    private readonly int _minHeldCount;
    private readonly int _maxHeldReads;
    // Last non-empty roster seen.
    private T[] _last;
    // Consecutive empty reads answered with the held roster.
    private int _streak;

    public RosterHold(int minHeldCount, int maxHeldReads)
    {
        _last = Array.Empty<T>();
        _minHeldCount = minHeldCount;
        _maxHeldReads = maxHeldReads;
    }

    /// <summary>
    /// Feeds one read. An empty read is answered with the held roster while
    /// the held roster is large enough and the hold budget lasts; anything
    /// else is passed through and resets the streak.
    /// </summary>
    public Result Update(T[] current)
    {
        // With minHeldCount 3 and maxHeldReads 2, a 5-entry roster followed by three empty reads
        // gives held (streak 1), held (streak 2), then the empty result. A maxHeldReads of zero or
        // less never holds.
        if (current.Length == 0 && _last.Length >= _minHeldCount && _streak < _maxHeldReads)
        {
            _streak++;
            return new Result(_last, true, _streak);
        }
        _streak = 0;
        // An empty read that gets past the hold clears the held roster, so later empty reads are
        // not held until a non-empty roster arrives. The caller's array is kept as given, not
        // copied.
        _last = current.Length != 0 ? current : Array.Empty<T>();
        return new Result(current, false, _streak);
    }

    /// <summary>Forgets the held roster and the streak.</summary>
    public void Reset()
    {
        _last = Array.Empty<T>();
        _streak = 0;
    }

    /// <summary>
    /// The roster to use for this read, whether it was held over from an
    /// earlier read, and the current count of consecutive held reads.
    /// </summary>
    public readonly record struct Result(T[] Monsters, bool Held, int Streak);
}
