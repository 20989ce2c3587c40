namespace TorraLix.Offsets.Reading;

/// <summary>
/// A std::vector triple: begin, end of data and end of capacity. Count is (Last - First) divided by
/// the element size the header was parsed with.
/// </summary>
public readonly record struct StdVectorHeader(nint First, nint Last, nint End, int Count);

/// <summary>One entry of the player's inventory array: the id and the two inventory pointers.</summary>
public sealed record ServerInventoryArrayEntry(int InventoryId, nint InventoryPointer, nint SecondaryInventoryPointer);

/// <summary>Where the header fields were found inside the inventory window. A counter offset of -1 means not read.</summary>
public readonly record struct ServerInventoryHeaderLayout(
    int WidthOffset,
    int HeightOffset,
    int ItemPointerVectorOffset,
    int ServerRequestCounterOffset);

public sealed record ServerInventoryHeader(
    int Width,
    int Height,
    int ServerRequestCounter,
    StdVectorHeader ItemPointerVector,
    ServerInventoryHeaderLayout Layout);

/// <summary>Where the entity pointer and the rect were found inside an item entry.</summary>
public readonly record struct ServerInventoryItemLayout(
    int EntityPointerOffset,
    int StartXOffset,
    int StartYOffset,
    int EndXOffset,
    int EndYOffset);

/// <summary>One item of an inventory grid. End coordinates are exclusive.</summary>
public sealed record ServerInventoryItemEntry(
    nint InventoryItemPointer,
    nint ItemEntityPointer,
    int StartX,
    int StartY,
    int EndX,
    int EndY,
    string MetadataPath,
    string DisplayName,
    ServerInventoryItemLayout Layout)
{
    public int Width => EndX - StartX;

    public int Height => EndY - StartY;
}

public sealed record ServerInventoryEntry(
    int InventoryId,
    nint InventoryPointer,
    nint SecondaryInventoryPointer,
    int Width,
    int Height,
    int ServerRequestCounter,
    int ItemPointerSlots,
    int OccupiedSlots,
    IReadOnlyList<ServerInventoryItemEntry> Items,
    ServerInventoryHeaderLayout HeaderLayout)
{
    /// <summary>The slot of this entry in the inventory array; negative means no index.</summary>
    public int VectorIndex { get; init; } = -1;

    public nint ArrayEntryAddress { get; init; }
}

/// <summary>A server inventory paired with the visible stash tab it is shown under.</summary>
public sealed record VisibleStashInventory(
    int VisibleTabIndex,
    string TabName,
    int InventoryId,
    nint InventoryPointer,
    int Width,
    int Height,
    int OccupiedSlots,
    IReadOnlyList<ServerInventoryItemEntry> Items);

/// <summary>The offsets the chain was resolved through. The directory flag is set only for the nested route.</summary>
public sealed record ServerInventoryChainLayout(
    int InGameStateAreaInstanceOffset,
    int AreaInstancePlayerInfoOffset,
    bool AreaInstanceDirectoryPointerKnown,
    int ServerDataPlayerServerDataVectorOffset,
    int PlayerDataInventoriesVectorOffset);

public sealed record ServerInventoryReadReport(
    nint AreaInstance,
    nint ServerData,
    nint PlayerData,
    StdVectorHeader PlayerServerDataVector,
    StdVectorHeader InventoryArray,
    IReadOnlyList<ServerInventoryEntry> Inventories,
    IReadOnlyList<VisibleStashInventory> VisibleStashInventories,
    string Summary,
    ServerInventoryChainLayout ChainLayout,
    int? ActiveInventoryId,
    string? ActiveInventoryName);

/// <summary>ComponentFound: a component with the vtable was found. ValuePlausible: its field passed the range check.</summary>
public sealed record ComponentFieldProbe(bool ComponentFound, bool ValuePlausible);

/// <summary>None means unknown; the game's raw values 0..3 map to Normal..Unique.</summary>
public enum ItemRarity
{
    None,
    Normal,
    Magic,
    Rare,
    Unique,
}
