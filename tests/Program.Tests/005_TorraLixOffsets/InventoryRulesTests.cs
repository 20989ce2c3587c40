using System.Buffers.Binary;
using TorraLix.Offsets.Reading;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.Offsets;

public class InventoryRulesTests
{
    private const long Heap = 0x100_0000_0000;

    internal static ServerInventoryEntry Inventory(int id, int width, int height, int vectorIndex, int slots = -1, params ServerInventoryItemEntry[] items)
        => new(id, (nint)(Heap + id * 0x1000), 0, width, height, 0, slots < 0 ? width * height : slots, items.Length, items, default)
        {
            VectorIndex = vectorIndex,
        };

    internal static ServerInventoryItemEntry Item(long entity, int x, int y, string path = "Metadata/Items/Currency/CurrencyModValues")
        => new(0, (nint)entity, x, y, x + 1, y + 1, path, "", default);

    private static byte[] Vector(long first, long last, long end)
    {
        var bytes = new byte[24];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, first);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), last);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16), end);
        return bytes;
    }

    [Theory]
    [InlineData(0L, 0L, 0L, 8, 16, true, 0)]
    [InlineData(Heap, Heap + 24, Heap + 32, 8, 3, true, 3)]
    [InlineData(Heap, Heap + 72, Heap + 72, 24, 3, true, 3)]
    [InlineData(Heap, Heap + 32, Heap + 32, 8, 3, false, 0)]
    [InlineData(Heap, Heap + 20, Heap + 24, 8, 16, false, 0)]
    [InlineData(Heap + 8, Heap, Heap + 8, 8, 16, false, 0)]
    [InlineData(Heap, Heap + 16, Heap + 8, 8, 16, false, 0)]
    public void VectorHeaderNeedsOrderedWholeElementsWithinTheMaximumCount(long first, long last, long end, int elementSize, int maxCount, bool parses, int count)
    {
        Assert.Equal(parses, O.TryParseStdVectorHeader(Vector(first, last, end), elementSize, maxCount, out var header));
        Assert.Equal(count, header.Count);
        Assert.False(O.TryParseStdVectorHeader(Vector(first, last, end).AsSpan(0, 23), elementSize, maxCount, out _));
    }

    private static byte[] InventoryWindow(int widthOffset, int vectorOffset, int width, int height, int items)
    {
        var bytes = new byte[512];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(widthOffset), width);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(widthOffset + 4), height);
        Vector(Heap, Heap + items * 8, Heap + items * 8).CopyTo(bytes, vectorOffset);
        return bytes;
    }

    [Fact]
    public void HeaderParsesAtTheFixedLayoutAndIsFoundWhenMoved()
    {
        Assert.True(ServerInventoryReader.TryDiscoverInventoryHeader(
            InventoryWindow(O.InventoryTotalBoxesOffset, O.InventoryItemListVectorOffset, 12, 5, 60), out var fixedHeader, out var fixedLayout));
        Assert.Equal(new ServerInventoryHeaderLayout(0x150, 0x154, 0x170, 0x1E8), fixedLayout);
        Assert.Equal((12, 5, 60), (fixedHeader!.Width, fixedHeader.Height, fixedHeader.ItemPointerVector.Count));

        Assert.True(ServerInventoryReader.TryDiscoverInventoryHeader(InventoryWindow(0x20, 0x40, 12, 12, 144), out var moved, out var movedLayout));
        Assert.Equal(new ServerInventoryHeaderLayout(0x20, 0x24, 0x40, 0x1E8), movedLayout);
        Assert.Equal(144, moved!.ItemPointerVector.Count);

        // A short window and a zero height are refused.
        Assert.False(ServerInventoryReader.TryParseInventoryHeader(InventoryWindow(0x150, 0x170, 12, 5, 1).AsSpan(0, 511), out _));
        Assert.False(ServerInventoryReader.TryParseInventoryHeader(InventoryWindow(0x150, 0x170, 12, 0, 0), out _));
    }

    [Fact]
    public void EmptyVectorFallbackReturnsTheFirstCandidatesLayout()
    {
        var window = new byte[512];
        BinaryPrimitives.WriteInt32LittleEndian(window.AsSpan(0x20), 12);
        BinaryPrimitives.WriteInt32LittleEndian(window.AsSpan(0x24), 5);

        Assert.True(ServerInventoryReader.TryDiscoverInventoryHeader(window, out var header, out var layout));
        Assert.Equal(header!.Layout, layout);
        Assert.Equal(new ServerInventoryHeaderLayout(0x20, 0x24, 0, 0x1E8), layout);
    }

    private static byte[] ItemEntry(int pointerOffset, int rectOffset, long entity, int x, int y, int endX, int endY)
    {
        var bytes = new byte[24];
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(pointerOffset), entity);
        foreach (var (value, i) in new[] { x, y, endX, endY }.Select((v, i) => (v, i)))
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(rectOffset + i * 4), value);
        }

        return bytes;
    }

    [Fact]
    public void ItemEntryParsesFixedFindsMovedAndRejectsLowEntitiesAndEmptyRects()
    {
        Assert.True(ServerInventoryReader.TryDiscoverInventoryItemEntry(ItemEntry(0, 8, Heap + 0x40, 3, 1, 5, 4), out var item, out var layout));
        Assert.Equal(new ServerInventoryItemLayout(0, 8, 12, 16, 20), layout);
        Assert.Equal((2, 3), (item!.Width, item.Height));

        Assert.True(ServerInventoryReader.TryDiscoverInventoryItemEntry(ItemEntry(16, 0, Heap + 0x40, 0, 0, 1, 1), out _, out var moved));
        Assert.Equal(new ServerInventoryItemLayout(16, 0, 4, 8, 12), moved);

        Assert.False(ServerInventoryReader.TryParseInventoryItemEntry(ItemEntry(0, 8, 0x7FF0_0000, 0, 0, 1, 1), out _));
        Assert.False(ServerInventoryReader.TryParseInventoryItemEntry(ItemEntry(0, 8, Heap, 2, 0, 2, 1), out _));
        Assert.False(ServerInventoryReader.TryParseInventoryItemEntry(ItemEntry(0, 8, Heap, 0, 0, 1, 1).AsSpan(0, 23), out _));
    }

    [Theory]
    [InlineData(1, Heap, true)]
    [InlineData(512, Heap, true)]
    [InlineData(513, Heap, false)]
    [InlineData(-1, Heap, false)]
    [InlineData(1, Heap + 4, false)]
    public void ArrayEntryNeedsAnIdInRangeAndAPlausibleInventoryPointer(int id, long pointer, bool parses)
    {
        var bytes = new byte[O.InventoryArrayStructSize];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, id);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(O.InventoryArrayInventoryPtr0Offset), pointer);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(O.InventoryArrayInventoryPtr1Offset), 3);

        Assert.Equal(parses, ServerInventoryReader.TryParseInventoryArrayEntry(bytes, out var entry));
        Assert.Equal(parses ? 3 : 0, entry?.SecondaryInventoryPointer ?? 0);
    }

    [Theory]
    [InlineData("Tab", 3, 7, true)]
    [InlineData("Tab", 3, 8, false)]
    [InlineData("Ta\u0001", 3, 7, false)]
    [InlineData("Ta", 3, 7, false)]
    public void InlineWideStringNeedsSmallCapacityAndPrintableCountedText(string text, long length, long capacity, bool parses)
    {
        var bytes = new byte[0x20];
        System.Text.Encoding.Unicode.GetBytes(text).CopyTo(bytes, 0);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(0x10), length);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(0x18), capacity);

        Assert.Equal(parses, ServerInventoryReader.TryParseStdWString(bytes, out var parsed));
        Assert.Equal(parses ? text : "", parsed);
    }

    [Fact]
    public void DuplicatesKeepTheTopmostThenLeftmostCellAndSortByRow()
    {
        var items = ServerInventoryReader.DeduplicateItemsByEntity(
            [Item(Heap, 0, 2), Item(Heap, 3, 1), Item(Heap + 8, 5, 0), Item(0, 0, 0)]);

        Assert.Equal([(5, 0), (3, 1)], items.Select(i => (i.StartX, i.StartY)));
        Assert.Equal("Ring", ServerInventoryReader.DisplayNameFromMetadataPath("Art\\Items\\Ring.dds"));
    }

    [Fact]
    public void StashIdsExcludeTheBackpackAndStashShapesNeedASlotPerCell()
    {
        Assert.False(O.IsLikelyStashInventoryId(1));
        Assert.True(O.IsLikelyStashInventoryId(40));
        Assert.True(ServerInventoryReader.IsPlausibleStashInventoryShape(Inventory(40, 12, 12, 0)));
        Assert.False(ServerInventoryReader.IsPlausibleStashInventoryShape(Inventory(40, 12, 12, 0, slots: 143)));
        Assert.False(ServerInventoryReader.IsPlausibleStashInventoryShape(Inventory(40, 1, 4, 0)));
        Assert.False(ServerInventoryReader.IsPlausibleStashInventoryShape(Inventory(40, 2, 1, 0)));
        Assert.False(ServerInventoryReader.IsPlausibleStashInventoryShape(Inventory(40, 12, 65, 0)));
    }
}
