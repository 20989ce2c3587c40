namespace TorraLix.Memory.Reading;

/// <summary>
/// Summary of a queried page range.
/// </summary>
public sealed record MemoryRegionInfo(
    IntPtr BaseAddress,
    nuint RegionSize,
    uint State,
    uint Protect,
    uint Type)
{
    /// <summary>
    /// Exclusive end. For example, base 0x10000 with size 0x2000 gives 0x12000.
    /// </summary>
    public IntPtr EndAddress => BaseAddress + (nint)RegionSize;
}
