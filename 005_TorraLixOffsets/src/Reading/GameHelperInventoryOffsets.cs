using System.Buffers.Binary;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// Fixed offsets of the server inventory chain and of item entities. The readers try these first
/// and fall back to bounded scans; the values this build ships are the ones the code's own
/// self-tests and comments give where they give one.
/// </summary>
public static class GameHelperInventoryOffsets
{
    public const int InGameStateAreaInstanceOffset = 0x98;
    public const int AreaInstancePlayerInfoOffset = 0x5D0;
    public const int LocalPlayerServerDataPtrOffset = 0x8;
    public const int ServerDataPlayerServerDataVectorOffset = 0x48;
    public const int PlayerDataInventoriesVectorOffset = 0x320;

    // One inventory-array entry: int32 id at +0, inventory pointer at +8, secondary pointer at +16.
    public const int InventoryArrayStructSize = 24;
    public const int InventoryArrayInventoryPtr0Offset = 0x8;
    public const int InventoryArrayInventoryPtr1Offset = 0x10;

    // Inside the 512-byte inventory window.
    public const int InventoryTotalBoxesOffset = 0x150;
    public const int InventoryTotalBoxesYOffset = 0x154;
    public const int InventoryItemListVectorOffset = 0x170;
    public const int InventoryServerRequestCounterOffset = 0x1E8;

    public const int ItemEntryMinimumReadLength = 24;

    // Entity: begin/end of its component-pointer array, and details -> metadata-path wstring.
    public const int EntityComponentListOffset = 0x10;
    public const int EntityDetailsPtrOffset = 0x8;
    public const int EntityDetailsPathOffset = 0x8;

    public const string StackComponentTypeName = "Stack";
    public const string ModsComponentTypeName = "Mods";
    public const int StackComponentSizeOffset = 0x18;
    public const int ModsComponentRarityOffset = 0x94;

    // Module-relative vtable addresses used when the vtables can't be resolved by type name.
    public const int StackComponentVtableRva = 0x03A0_1230;
    public const int ModsComponentVtableRva = 0x03A0_2470;

    private const int FirstStashInventoryId = 32;
    private const int LastInventoryId = 512;

    /// <summary>
    /// Stash tabs are loaded as inventories above the character's own fixed ids, so the backpack
    /// (id 1) and the equipment slots are never taken for a stash.
    /// </summary>
    public static bool IsLikelyStashInventoryId(int id) => id is >= FirstStashInventoryId and <= LastInventoryId;

    /// <summary>
    /// First, Last and End at +0, +8 and +16. Needs First &lt;= Last &lt;= End and a byte span that
    /// is a whole number of elements; Count = span / element size and must not exceed the maximum
    /// count. Fewer than 24 bytes give false. Pointer plausibility is left to the callers.
    /// </summary>
    public static bool TryParseStdVectorHeader(
        ReadOnlySpan<byte> bytes,
        int elementSize,
        int maxCount,
        out StdVectorHeader header)
    {
        header = default;
        if (bytes.Length < 24 || elementSize <= 0)
        {
            return false;
        }

        var first = BinaryPrimitives.ReadInt64LittleEndian(bytes);
        var last = BinaryPrimitives.ReadInt64LittleEndian(bytes[8..]);
        var end = BinaryPrimitives.ReadInt64LittleEndian(bytes[16..]);
        if (first > last || last > end || (last - first) % elementSize != 0)
        {
            return false;
        }

        var count = (last - first) / elementSize;
        if (count > maxCount)
        {
            return false;
        }

        header = new StdVectorHeader((nint)first, (nint)last, (nint)end, (int)count);
        return true;
    }
}

/// <summary>The default slot of the IngameState pointer inside GameState; a build override may replace it.</summary>
public static class SiftInventoryOffsets
{
    public const int InGameStateOffsetFromGameState = 0x30;
}
