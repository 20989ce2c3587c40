using System.ComponentModel;
using TorraLix.Memory.Patterns;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;

namespace Program.Tests.Memory;

/// <summary>
/// 003's jobs through the real Win32 path: the kernel32 stand-in reading the stand-in game.
/// </summary>
public class ProcessReadTests
{
    private static readonly long Heap = 0x100_0000_0000;

    private static byte[] Longs(params long[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void ReadsExactlyAndKeepsThePrefixBeforeAnUnreadablePage()
    {
        byte[] page = Enumerable.Range(0, 0x1000).Select(i => (byte)(i * 7)).ToArray();
        using var game = new StandInGame([new(Heap, page), new(Heap + 0x1000, new byte[0x1000], StandInGame.PageNoAccess)]);
        using var reader = ProcessMemoryReader.Attach(game.Process);

        Assert.True(reader.TryReadBytesExact((nint)Heap + 0x10, 32, out byte[] exact));
        Assert.Equal(page[0x10..0x30], exact);
        Assert.True(reader.TryReadInt64((nint)Heap + 8, out long value));
        Assert.Equal(BitConverter.ToInt64(page, 8), value);

        nint across = (nint)Heap + 0xFF0;
        Assert.True(reader.TryReadBytesPartial(across, 32, out byte[] prefix, out int errorCode));
        Assert.Equal(page[0xFF0..], prefix);
        Assert.NotEqual(0, errorCode);
        Assert.False(reader.TryReadBytesExact(across, 32, out _));
        Assert.False(reader.TryRead(across + 12, out long _));
        Assert.False(reader.TryReadBytesPartial((nint)Heap + 0x1000, 8, out _, out _));
    }

    [Fact]
    public void AttachToAMissingProcessThrowsWin32Exception()
    {
        var missing = new ProcessInfo(int.MaxValue, "missing", 0, 0);

        var error = Assert.Throws<Win32Exception>(() => ProcessMemoryReader.Attach(missing));
        Assert.NotEqual(0, error.NativeErrorCode);
    }

    [Fact]
    public void ReadProofShowsTheExecutableHeaderAtTheModuleBase()
    {
        using var game = new StandInGame([]);

        MemoryReadProof proof = MemoryReadProofRunner.Run(game.Process);

        Assert.True(proof.Succeeded);
        Assert.Equal(64, proof.Bytes.Length);
        Assert.StartsWith("7F-45-4C-46", proof.HexPreview);
    }

    [Fact]
    public void ListsReadableRegionsWithTheirTypesAndProtections()
    {
        using var game = new StandInGame([
            new(Heap, new byte[0x2000]),
            new(Heap + 0x2000, new byte[0x1000], StandInGame.PageNoAccess),
            new(Heap + 0x3000, new byte[0x1000], StandInGame.PageReadOnly)]);
        using var reader = ProcessMemoryReader.Attach(game.Process);

        IReadOnlyList<MemoryRegionInfo> all = reader.EnumerateReadableRegions();
        IReadOnlyList<MemoryRegionInfo> heap = reader.EnumerateReadableRegions(Heap, Heap + 0x4000);

        MemoryRegionInfo module = Assert.Single(all, region => region.BaseAddress == game.Process.BaseAddress);
        Assert.Equal(0x1000000u, module.Type);
        Assert.Equal(
            [((nint)Heap, (nuint)0x2000, 0x1000u, 0x04u, 0x20000u), ((nint)Heap + 0x3000, (nuint)0x1000, 0x1000u, 0x02u, 0x20000u)],
            heap.Select(region => (region.BaseAddress, region.RegionSize, region.State, region.Protect, region.Type)));
        Assert.Equal(2, all.Count(region => region.BaseAddress >= (nint)Heap && region.BaseAddress < (nint)Heap + 0x4000));
    }

    [Fact]
    public void WalkFollowsEachPointerFieldOneLevel()
    {
        long target = Heap + 0x1000;
        long unmapped = Heap + 0x10_0000;
        using var game = new StandInGame([
            new(Heap, Longs(target, 0x1234, unmapped, target + 8)),
            new(target, Longs(Heap, Heap + 8, 7, Heap + 0x10))]);
        using var reader = ProcessMemoryReader.Attach(game.Process);

        PointerScanReport report = StructureWalker.Walk(reader, (nint)Heap, 512, 256);
        PointerScanReport tail = StructureWalker.Walk(reader, (nint)target + 0x1000 - 16);

        Assert.Equal(512, report.BytesScanned);
        Assert.Equal(64, report.Entries.Count);
        Assert.Equal(
            [(0, true, 3), (16, false, 0), (24, true, 2)],
            report.Pointers.Select(entry => (entry.Offset, entry.IsReadable, entry.ChildPointerCount)));
        Assert.False(report.Entries[1].IsPointer);
        Assert.Equal((16, 2), (tail.BytesScanned, tail.Entries.Count));
    }

    [Fact]
    public void ScanFindsAPatternInTheModuleAndResolvesItsPointerStorage()
    {
        long code = StandInGame.ModuleBase + 0x20_0000;
        long global = StandInGame.ModuleBase + 0x30_0000;
        // A 3-byte marker, then 48 8B 05 disp32: mov rax, [rip+disp32], 7 bytes long.
        byte[] bytes = [0xF1, 0x5A, 0xC3, 0x48, 0x8B, 0x05, 0, 0, 0, 0];
        BitConverter.GetBytes((int)(global - (code + 3 + 7))).CopyTo(bytes, 6);
        using var game = new StandInGame([new(code, bytes), new(global, Longs(Heap))]);
        using var reader = ProcessMemoryReader.Attach(game.Process);
        var pattern = new MaskedAobPattern("global", [0xF1, 0x5A, 0xC3, 0x48, 0x8B, 0x05, null, null, null, null], 3);

        PatternScanHit hit = Assert.Single(ModulePatternScanner.Scan(reader, game.Process.BaseAddress, game.Process.ModuleSize, pattern));
        PatternScanDetail detail = ModulePatternScanner.ScanDetailed(reader, game.Process.BaseAddress, game.Process.ModuleSize, pattern, "game");

        Assert.Equal(((nint)code, (nint)global), (hit.MatchAddress, hit.PointerStorage));
        Assert.True(reader.TryReadPointer(hit.PointerStorage, out nint stored));
        Assert.Equal((nint)Heap, stored);
        Assert.Equal((1, 1), (detail.RawMatches, detail.ResolvedMatches));
        Assert.DoesNotContain(detail.Notes, note => note.Contains("coverage"));
    }
}
