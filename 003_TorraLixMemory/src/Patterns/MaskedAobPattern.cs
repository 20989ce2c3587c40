namespace TorraLix.Memory.Patterns;

/// <summary>
/// A byte pattern where a null byte matches anything. PatternOffset is where the RIP-relative
/// instruction starts inside the match.
/// </summary>
public sealed record MaskedAobPattern(string Name, IReadOnlyList<byte?> Bytes, int PatternOffset);

public static class MaskedAobScanner
{
    /// <summary>
    /// Every start offset, ascending, where the whole pattern fits and each fixed byte matches.
    /// </summary>
    public static IEnumerable<int> FindAll(byte[] haystack, MaskedAobPattern pattern)
    {
        IReadOnlyList<byte?> bytes = pattern.Bytes;
        if (bytes.Count == 0)
            yield break;

        for (var start = 0; start <= haystack.Length - bytes.Count; start++)
        {
            var match = true;
            for (var i = 0; i < bytes.Count && match; i++)
                match = bytes[i] is not { } expected || haystack[start + i] == expected;

            if (match)
                yield return start;
        }
    }
}
