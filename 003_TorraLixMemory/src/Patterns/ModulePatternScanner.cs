/*
 * Searches a module's memory for masked byte patterns and, for each match, resolves a RIP-relative
 * operand into the address where a pointer is stored. The internal ScanManyDetailed reads the
 * module once, chunk by chunk, through a read delegate, and runs every pattern over each chunk.
 * Each pattern keeps its own counters, hits and notes in a PatternScanState, which become one
 * PatternScanDetail after the loop. Scan, ScanDetailed and the public ScanManyDetailed are
 * wrappers: the first two handle a single pattern, and the public overload turns a
 * ProcessMemoryReader into the delegate.
 */
using TorraLix.Memory.Reading;

namespace TorraLix.Memory.Patterns;

/// <summary>
/// MatchOffset is measured from the module base, while PointerStorage is the address produced by
/// the RIP resolver.
/// </summary>
public sealed record PatternScanHit(
    string Name,
    nint MatchAddress,
    int MatchOffset,
    nint PointerStorage);

/// <summary>
/// Bytes and ErrorCode are passed through whether or not the read succeeded, and Bytes may be
/// shorter than the count requested.
/// </summary>
internal readonly record struct ProcessReadResult(bool Success, byte[] Bytes, int ErrorCode);

public static class ModulePatternScanner
{
    /// <summary>
    /// Each chunk reads 256 extra bytes past its 1 MiB. A match that starts near the end of a chunk
    /// is still found if the rest of the pattern fits in that overlap.
    /// </summary>
    private const int ScanChunkBytes = 1 << 20;
    private const int Overlap = 256;

    public static IReadOnlyList<PatternScanHit> Scan(
        ProcessMemoryReader reader,
        nint moduleBase,
        int moduleSize,
        MaskedAobPattern pattern)
    {
        // Only the hits are returned. The module name appears only in the details, never in a note.
        return ScanDetailed(reader, moduleBase, moduleSize, pattern, "eqgame.exe").Hits;
    }

    public static PatternScanDetail ScanDetailed(
        ProcessMemoryReader reader,
        nint moduleBase,
        int moduleSize,
        MaskedAobPattern pattern,
        string moduleName)
    {
        return ScanManyDetailed(reader, moduleBase, moduleSize, [pattern], moduleName)[0];
    }

    public static IReadOnlyList<PatternScanDetail> ScanManyDetailed(
        ProcessMemoryReader reader,
        nint moduleBase,
        int moduleSize,
        IReadOnlyList<MaskedAobPattern> patterns,
        string moduleName)
    {
        return ScanManyDetailed(
            (address, count) =>
                reader.TryReadBytesPartial(address, count, out var bytes, out var errorCode)
                    ? new ProcessReadResult(true, bytes, errorCode)
                    : new ProcessReadResult(false, bytes, errorCode),
            moduleBase,
            moduleSize,
            patterns,
            moduleName);
    }

    /// <summary>
    /// Takes the reader as a delegate, so memory reads can be supplied without a live process.
    /// </summary>
    internal static IReadOnlyList<PatternScanDetail> ScanManyDetailed(
        Func<nint, int, ProcessReadResult> readBytesPartial,
        nint moduleBase,
        int moduleSize,
        IReadOnlyList<MaskedAobPattern> patterns,
        string moduleName)
    {
        // An empty pattern list returns an empty array and reads no memory.
        if (patterns.Count == 0)
            return [];

        var patternStates = patterns.Select(pattern => new PatternScanState(pattern)).ToArray();
        // A zero or negative size reads nothing and gives each pattern an empty detail with one
        // note.
        if (moduleSize <= 0)
        {
            return patternStates.Select(state => PatternScanDetail.Empty(
                state.Pattern.Name,
                moduleName,
                moduleBase,
                moduleSize,
                "module size is zero")).ToArray();
        }

        // The check for an MZ header at the base is only reported in the details; it does not stop
        // the scan.
        var sanityMzAtBase = false;
        var preflight = readBytesPartial(moduleBase, 2);
        if (preflight.Success && preflight.Bytes.Length == 2 && preflight.Bytes[0] == 'M' && preflight.Bytes[1] == 'Z')
            sanityMzAtBase = true;

        long bytesRequested = 0;
        long bytesRead = 0;
        var chunksRead = 0;
        var chunksFailed = 0;

        // Example: with a module size of 2,500,000, the chunks request 1,048,832, then 1,048,832,
        // then 402,848 bytes. BytesRequested totals 2,500,512, because the overlap bytes are
        // counted twice.
        for (var rva = 0; rva < moduleSize; rva += ScanChunkBytes)
        {
            var chunkSize = Math.Min(ScanChunkBytes + Overlap, moduleSize - rva);
            bytesRequested += chunkSize;
            var read = readBytesPartial(moduleBase + rva, chunkSize);
            if (!read.Success)
            {
                chunksFailed++;
                foreach (var state in patternStates)
                {
                    // While chunks are read, each pattern keeps at most three notes. The summary
                    // notes added after the loop are not capped.
                    if (state.Notes.Count < 3)
                        state.Notes.Add($"chunk@0x{moduleBase + rva:X}({chunkSize}) failed err={read.ErrorCode}");
                }

                continue;
            }

            var bytes = read.Bytes;
            // A successful read that returns no bytes counts as a failed chunk but leaves no note.
            if (bytes.Length == 0)
            {
                chunksFailed++;
                continue;
            }

            chunksRead++;
            bytesRead += bytes.Length;
            // Matches starting at or past ScanChunkBytes are left for the next chunk, which begins
            // there, so they are not counted twice. The last chunk accepts every offset it
            // returned, and a short read lowers the limit to the bytes actually read.
            var scanBoundary = rva + ScanChunkBytes >= moduleSize ? bytes.Length : Math.Min(bytes.Length, ScanChunkBytes);
            foreach (var state in patternStates)
            {
                foreach (var localOffset in MaskedAobScanner.FindAll(bytes, state.Pattern))
                {
                    if (localOffset >= scanBoundary)
                        continue;

                    state.RawMatches++;
                    var globalOffset = rva + localOffset;
                    if (globalOffset < 0 || globalOffset >= moduleSize)
                        continue;

                    var matchAddress = moduleBase + globalOffset;
                    // The window starts at the match and runs for the pattern length plus 48
                    // bytes, cut off at the end of the buffer.
                    var instructionSpan = GetInstructionWindow(bytes, localOffset, state.Pattern);
                    if (!RipRelativeResolver.TryResolvePointerStorage(
                            matchAddress,
                            instructionSpan,
                            state.Pattern.PatternOffset,
                            out var resolved))
                    {
                        state.RipResolveFailures++;
                        if (state.Notes.Count < 3)
                            state.Notes.Add($"rip-resolve failed at 0x{matchAddress:X} patternOffset={state.Pattern.PatternOffset}");
                        continue;
                    }

                    state.Hits.Add(new PatternScanHit(
                        state.Pattern.Name,
                        matchAddress,
                        globalOffset,
                        resolved));
                }
            }
        }

        // The percentage is truncated to an integer. Example: reading 2,000,000 of 2,500,512
        // requested bytes gives 79, which adds the low-coverage note.
        var coveragePercent = bytesRequested == 0 ? 0 : (int)(bytesRead * 100 / bytesRequested);

        return patternStates.Select(state =>
        {
            // The chunk counters are shared across the scan, so the same failure note is added to
            // every pattern.
            if (chunksFailed > 3)
                state.Notes.Add($"{chunksFailed} chunks failed to read");

            if (state.RawMatches > 0 && state.Hits.Count == 0)
                state.Notes.Add($"{state.RawMatches} raw match(es) rejected by RIP resolve");

            if (state.RawMatches == 0)
                state.Notes.Add("no signature match; layout shifted or sig invalid");

            if (coveragePercent < 80)
                state.Notes.Add($"low read coverage ({coveragePercent}% of module bytes)");

            return new PatternScanDetail(
                state.Pattern.Name,
                moduleName,
                moduleBase,
                moduleSize,
                bytesRequested,
                bytesRead,
                chunksRead,
                chunksFailed,
                state.RawMatches,
                state.Hits.Count,
                state.RipResolveFailures,
                sanityMzAtBase,
                state.Notes,
                state.Hits);
        }).ToArray();
    }

    private static ReadOnlySpan<byte> GetInstructionWindow(byte[] bytes, int localOffset, MaskedAobPattern pattern)
    {
        var start = Math.Max(0, localOffset);
        var end = Math.Min(bytes.Length, localOffset + pattern.Bytes.Count + 48);
        return bytes.AsSpan(start, end - start);
    }

    /// <summary>
    /// Holds one pattern's mutable results. Its Hits and Notes lists are handed directly to the
    /// resulting detail.
    /// </summary>
    private sealed class PatternScanState
    {
        public PatternScanState(MaskedAobPattern pattern)
        {
            Pattern = pattern;
            Hits = [];
            Notes = [];
        }

        public MaskedAobPattern Pattern { get; }

        public List<PatternScanHit> Hits { get; }

        public List<string> Notes { get; }

        public int RawMatches;

        public int RipResolveFailures;
    }
}

/// <summary>
/// ResolvedMatches equals Hits.Count. RawMatches minus ResolvedMatches is the number of matches
/// rejected by RIP resolution.
/// </summary>
public sealed record PatternScanDetail(
    string PatternName,
    string ModuleName,
    nint ModuleBase,
    int ModuleSize,
    long BytesRequested,
    long BytesRead,
    int ChunksRead,
    int ChunksFailed,
    int RawMatches,
    int ResolvedMatches,
    int RipResolveFailures,
    bool SanityMzAtBase,
    IReadOnlyList<string> Notes,
    IReadOnlyList<PatternScanHit> Hits)
{
    /// <summary>
    /// Every counter is zero, SanityMzAtBase is false, and the only note is the reason passed in.
    /// </summary>
    public static PatternScanDetail Empty(string patternName, string moduleName, nint moduleBase, int moduleSize, string note)
    {
        return new PatternScanDetail(
            patternName,
            moduleName,
            moduleBase,
            moduleSize,
            0,
            0,
            0,
            0,
            0,
            0,
            0,
            false,
            [note],
            []);
    }
}
