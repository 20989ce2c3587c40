using TorraLix.Memory.Patterns;
using TorraLix.Memory.Reading;

namespace Program.Tests.Memory;

public class MemoryRulesTests
{
    [Theory]
    [InlineData(0x1234560L, true)]
    [InlineData(0x1234561L, false)]
    [InlineData(0x10000L, false)]
    [InlineData(0x10008L, true)]
    [InlineData(0x7FEF_FFFF_FFF8L, true)]
    [InlineData(0x7FF0_0000_0000L, false)]
    [InlineData(-8L, false)]
    public void PlausibleUserPointerBounds(long value, bool expected)
        => Assert.Equal(expected, value.IsPlausibleUserPointer());

    [Fact]
    public void ParseFieldsSplitsIntoEightByteFieldsAndDropsTheTail()
    {
        var bytes = new byte[20];
        BitConverter.GetBytes(0x1234560L).CopyTo(bytes, 0);
        BitConverter.GetBytes(0x1234561L).CopyTo(bytes, 8);

        var fields = StructureWalker.ParseFields(bytes);

        Assert.Equal([0, 8], fields.Select(f => f.Offset));
        Assert.True(fields[0].IsPointer);
        Assert.False(fields[1].IsPointer);
        Assert.Empty(StructureWalker.ParseFields(new byte[7]));
    }

    [Fact]
    public void ScanFindsMaskedPatternAndResolvesRipRelativeStorage()
    {
        const long moduleBase = 0x1400_0000;
        var module = new byte[0x3000];
        module[0] = (byte)'M';
        module[1] = (byte)'Z';
        // 48 8B 05 disp32: mov rax, [rip+disp32], 7 bytes long, at offset 0x1000 + 2.
        byte[] code = [0xCC, 0x90, 0x48, 0x8B, 0x05, 0, 0, 0, 0, 0xC3];
        BitConverter.GetBytes(0x800).CopyTo(code, 5);
        code.CopyTo(module, 0x1000);
        var pattern = new MaskedAobPattern("global", [0xCC, null, 0x48, 0x8B, 0x05], 2);
        var absent = new MaskedAobPattern("absent", [0xDE, 0xAD, 0xBE, 0xEF], 0);

        var details = ModulePatternScanner.ScanManyDetailed(
            (address, count) =>
            {
                var offset = (int)(address - (nint)moduleBase);
                var length = Math.Min(count, module.Length - offset);
                return new ProcessReadResult(true, module.AsSpan(offset, length).ToArray(), 0);
            },
            (nint)moduleBase,
            module.Length,
            [pattern, absent],
            "module");

        var hit = Assert.Single(details[0].Hits);
        Assert.Equal((nint)(moduleBase + 0x1000), hit.MatchAddress);
        Assert.Equal((nint)(moduleBase + 0x1002 + 7 + 0x800), hit.PointerStorage);
        Assert.Equal(1, details[0].RawMatches);
        Assert.Equal(1, details[0].ResolvedMatches);
        Assert.True(details[0].SanityMzAtBase);
        Assert.DoesNotContain(details[0].Notes, n => n.Contains("coverage"));
        Assert.Contains("no signature match; layout shifted or sig invalid", details[1].Notes);
    }

    [Fact]
    public void ScanReportsRipResolveFailureAndZeroSizedModule()
    {
        var module = new byte[64];
        // 48 8B 00: mov rax, [rax] is not RIP-relative.
        byte[] code = [0xAA, 0x48, 0x8B, 0x00];
        code.CopyTo(module, 8);
        var pattern = new MaskedAobPattern("not-rip", [0xAA, 0x48], 1);

        var detail = ModulePatternScanner.ScanManyDetailed(
            (address, count) => new ProcessReadResult(true, module.AsSpan((int)address, Math.Min(count, module.Length - (int)address)).ToArray(), 0),
            0, module.Length, [pattern], "module")[0];
        var empty = ModulePatternScanner.ScanManyDetailed((_, _) => throw new InvalidOperationException(), 0, 0, [pattern], "module")[0];

        Assert.Equal(1, detail.RawMatches);
        Assert.Equal(1, detail.RipResolveFailures);
        Assert.Empty(detail.Hits);
        Assert.Contains("1 raw match(es) rejected by RIP resolve", detail.Notes);
        Assert.Equal(["module size is zero"], empty.Notes);
    }
}
