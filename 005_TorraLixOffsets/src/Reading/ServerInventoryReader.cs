/*
 * Follows a chain of pointers in another process's memory, from an in-game state object down to
 * the player's server-side inventory array, then decodes each inventory's grid size and the item
 * rectangles in it. Each hop first tries a known offset from GameHelperInventoryOffsets. If that
 * fails, it scans a byte range in 8-byte steps, and an offset is accepted only when every
 * structure below it also validates. For that reason TryRead's steps must run in order: area
 * instance, server data, player server data, inventories vector, inventory array. Item entries use
 * the same fixed-then-scan parsing and gain metadata paths and display names. Separate helpers
 * read stack size and rarity by matching component vtables, and pair inventories with visible
 * stash tabs.
 */
using TorraLix.Memory.Reading;
using System.Buffers.Binary;
using System.Text;

namespace TorraLix.Offsets.Reading;

/// <summary>Server/custom stash inventory read turning IngameState into tabs plus item rects.</summary>
public static class ServerInventoryReader
{
    /// <summary>
    /// Upper bound on a string's stored character count. ReadStdWString reads length * 2 bytes, so
    /// at most 1024 bytes are read for one string.
    /// </summary>
    private const int MaxStdStringBytes = 512;
    /// <summary>
    /// A vector header is three 8-byte pointers (First, Last, End), so 24 bytes are read or sliced
    /// for every header probe.
    /// </summary>
    private const int StdVectorHeaderSize = 24;
    /// <summary>
    /// Bytes read per item entry. With 24 bytes, the fallback scan in TryDiscoverInventoryItemEntry
    /// tries pointer offsets 0, 8 and 16 and rect offsets 0, 4 and 8.
    /// </summary>
    private const int InventoryItemEntryBytes = 24;
    /// <summary>
    /// Cap on width * height in TryReadInventoryDimensions. It also caps the item-pointer vector
    /// count passed to the vector parser.
    /// </summary>
    private const int MaxInventorySlots = 4096;
    private const int MinInventoryDimension = 1;
    /// <summary>
    /// Each inventory object is read up to this many bytes. TryDiscoverInventoryHeader also rejects
    /// buffers shorter than this, so a short partial read makes the inventory fail to parse.
    /// </summary>
    private const int MaxInventoryHeaderScanBytes = 512;
    /// <summary>
    /// PlayerServerData offsets 0 through 8184 are scanned for the inventories vector, which gives
    /// 1024 candidate offsets.
    /// </summary>
    private const int InventoryArrayScanLimitBytes = 8192;
    /// <summary>
    /// Entities whose component list holds more than this many pointers are rejected by the stack,
    /// rarity and probe readers.
    /// </summary>
    private const int MaxComponentLookupResults = 64;

    /// <summary>
    /// Runs the full discovery chain and returns null as soon as any hop fails. On success it
    /// returns the parsed inventories, an optional pairing with the selected visible tab, a summary
    /// message, and the offsets that worked at each hop, so callers can see which fixed or scanned
    /// layout matched.
    /// </summary>
    public static ServerInventoryReadReport? TryRead(
        ProcessMemoryReader reader,
        nint ingameState,
        IReadOnlyList<StashTabEntry>? visibleTabs = null,
        int selectedVisibleTabIndex = -1)
    {
        // The area-instance hop has no scan fallback. If this single fixed offset fails, the whole
        // read fails.
        if (!TryReadPointer(reader, ingameState + GameHelperInventoryOffsets.InGameStateAreaInstanceOffset, out var areaInstance))
        {
            return null;
        }

        // Besides the pointer, this reports a source label, the offset that worked, and whether an
        // extra indirection was needed. All of these go into the report.
        if (!TryReadServerDataPointer(
                reader,
                areaInstance,
                out var serverData,
                out var serverDataSource,
                out var playerInfoPointerOffset,
                out var areaInstanceDirectoryPointerKnown))
        {
            return null;
        }

        if (!TryDiscoverPlayerServerData(
                reader,
                serverData,
                out var playerServerDataVector,
                out var playerServerData,
                out var playerServerDataSource,
                out var serverDataPlayerServerDataVectorOffset))
        {
            return null;
        }

        // The array is read here once more after discovery.
        // TryDiscoverPlayerDataInventoriesHeaderAt parsed it only to validate it and kept only the
        // header.
        if (!TryDiscoverPlayerDataInventoriesHeader(
                reader,
                playerServerData,
                out var inventoryArray,
                out var indexedInventorySource,
                out var playerDataInventoriesVectorOffset))
        {
            return null;
        }

        var inventories = TryReadInventoryArray(reader, inventoryArray);
        // Pairing happens only when tabs are supplied and the index is non-negative.
        // CorrelateSelectedVisibleTab also rejects indices past the end of visibleTabs.
        IReadOnlyList<VisibleStashInventory> visibleStashInventories = visibleTabs is { Count: > 0 }
            && selectedVisibleTabIndex >= 0
            ? CorrelateSelectedVisibleTab(inventories, visibleTabs, selectedVisibleTabIndex)
            : Array.Empty<VisibleStashInventory>();
        // Builds a readable path of the hops that matched, for example "areaInstance+0x... ->
        // serverData+0x... -> playerServerData+0x...", so the message shows which offsets were
        // found by scanning.
        var stage = $"{serverDataSource} -> {playerServerDataSource} -> {indexedInventorySource}";
        var correlationMessage = visibleStashInventories.Count > 0
            ? $"Server inventories: {inventories.Count} total, selected stash '{visibleStashInventories[0].TabName}'"
            : $"Server inventories: {inventories.Count} total";
        var message = $"{correlationMessage} via {stage}";

        return new ServerInventoryReadReport(
            areaInstance,
            serverData,
            playerServerData,
            playerServerDataVector,
            inventoryArray,
            inventories,
            visibleStashInventories,
            message,
            new ServerInventoryChainLayout(
                GameHelperInventoryOffsets.InGameStateAreaInstanceOffset,
                playerInfoPointerOffset,
                areaInstanceDirectoryPointerKnown,
                serverDataPlayerServerDataVectorOffset,
                playerDataInventoriesVectorOffset),
            null,
            null);
    }

    /// <summary>
    /// Repeats the whole discovery chain on every call and then walks the raw array table for the
    /// first entry whose id matches. If that entry's inventory model fails to parse, the method
    /// returns null and does not look for later entries with the same id.
    /// </summary>
    public static ServerInventoryEntry? TryReadInventoryById(
        ProcessMemoryReader reader,
        nint ingameState,
        int inventoryId)
    {
        if (!TryReadPointer(reader, ingameState + GameHelperInventoryOffsets.InGameStateAreaInstanceOffset, out var areaInstance)
            || !TryReadServerDataPointer(reader, areaInstance, out var serverData, out _, out _, out _)
            || !TryDiscoverPlayerServerData(reader, serverData, out _, out var playerServerData, out _, out _)
            || !TryDiscoverPlayerDataInventoriesHeader(reader, playerServerData, out var inventoryArray, out _, out _))
        {
            return null;
        }

        // A zero-count vector gives length 0, which is rejected here before any read.
        var arrayLength = inventoryArray.Count * GameHelperInventoryOffsets.InventoryArrayStructSize;
        if (arrayLength <= 0 || !reader.TryReadBytesExact(inventoryArray.First, arrayLength, out var table))
        {
            return null;
        }

        // The index counts every 8-aligned table slot, including slots that fail to parse. This
        // keeps it consistent with the VectorIndex that TryReadInventoryArray assigns.
        var vectorIndex = 0;
        for (var offset = 0; offset <= table.Length - GameHelperInventoryOffsets.InventoryArrayStructSize; offset += GameHelperInventoryOffsets.InventoryArrayStructSize)
        {
            if (TryParseInventoryArrayEntry(table.AsSpan(offset, GameHelperInventoryOffsets.InventoryArrayStructSize), out var arrayEntry)
                && arrayEntry!.InventoryId == inventoryId)
            {
                // The with-expression adds the index and the entry's absolute address, which
                // TryReadInventoryModel does not know.
                return TryReadInventoryModel(reader, arrayEntry, out var inventory)
                    ? inventory! with { VectorIndex = vectorIndex, ArrayEntryAddress = inventoryArray.First + offset }
                    : null;
            }

            vectorIndex++;
        }

        return null;
    }

    /// <summary>
    /// Finds the component whose first 8 bytes equal the given stack vtable and reads the int at
    /// StackComponentSizeOffset. Returns null if either input is zero, if the component list is
    /// implausible or larger than 64 pointers, or if no component matches.
    /// </summary>
    public static int? ReadStackSize(ProcessMemoryReader reader, nint entity, nint stackComponentVtable)
    {
        if (entity == nint.Zero || stackComponentVtable == nint.Zero)
        {
            return null;
        }

        // The component list is a begin/end pointer pair in the 16 bytes at
        // EntityComponentListOffset.
        if (!reader.TryReadBytesPartial(entity + GameHelperInventoryOffsets.EntityComponentListOffset, 0x10, out var entityComponentLookup, out _)
            || entityComponentLookup.Length < 0x10)
        {
            return null;
        }

        var componentLookup = (nint)BinaryPrimitives.ReadInt64LittleEndian(entityComponentLookup.AsSpan(0, sizeof(long)));
        var componentLookupEnd = (nint)BinaryPrimitives.ReadInt64LittleEndian(entityComponentLookup.AsSpan(sizeof(long), sizeof(long)));

        if (!componentLookup.ToInt64().IsPlausibleUserPointer()
            || !componentLookupEnd.ToInt64().IsPlausibleUserPointer()
            || componentLookupEnd < componentLookup)
        {
            return null;
        }

        // The count is the pointer span divided by 8. For example, begin 0x1000 and end 0x1040
        // give 8 components, and one array read of 64 bytes follows.
        var count = (int)((componentLookupEnd.ToInt64() - componentLookup.ToInt64()) / sizeof(long));
        if (count <= 0 || count > MaxComponentLookupResults)
        {
            return null;
        }

        if (!reader.TryReadBytesExact(componentLookup, count * sizeof(long), out var lookupBytes))
        {
            return null;
        }

        for (var index = 0; index < count; index++)
        {
            var componentPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(lookupBytes.AsSpan(index * sizeof(long), sizeof(long)));
            if (!componentPointer.ToInt64().IsPlausibleUserPointer())
            {
                continue;
            }

            // Reads only up to the end of the size field. Components whose memory is shorter than
            // that are skipped.
            if (!reader.TryReadBytesPartial(
                    componentPointer,
                    GameHelperInventoryOffsets.StackComponentSizeOffset + sizeof(int),
                    out var stackBytes,
                    out _)
                || stackBytes.Length < GameHelperInventoryOffsets.StackComponentSizeOffset + sizeof(int))
            {
                continue;
            }

            // A component's type is identified only by its first pointer matching the
            // caller-supplied vtable.
            var vtablePointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(stackBytes.AsSpan(0, sizeof(long)));
            if (vtablePointer != stackComponentVtable)
            {
                continue;
            }

            var size = BinaryPrimitives.ReadInt32LittleEndian(
                stackBytes.AsSpan(GameHelperInventoryOffsets.StackComponentSizeOffset, sizeof(int)));

            // The first matching component decides the result. A size outside 0..999999 gives null
            // without checking later components.
            return size is < 0 or > 999_999 ? null : size;
        }

        return null;
    }

    /// <summary>
    /// Uses the same component-list walk as ReadStackSize, but matches the mods vtable and maps the
    /// int at ModsComponentRarityOffset to a rarity.
    /// </summary>
    public static ItemRarity? ReadRarity(ProcessMemoryReader reader, nint entity, nint modsComponentVtable)
    {
        if (entity == nint.Zero || modsComponentVtable == nint.Zero)
        {
            return null;
        }

        if (!reader.TryReadBytesPartial(
                entity + GameHelperInventoryOffsets.EntityComponentListOffset,
                0x10,
                out var entityComponentLookup,
                out _)
            || entityComponentLookup.Length < 0x10)
        {
            return null;
        }

        var componentLookup = (nint)BinaryPrimitives.ReadInt64LittleEndian(entityComponentLookup.AsSpan(0, sizeof(long)));
        var componentLookupEnd = (nint)BinaryPrimitives.ReadInt64LittleEndian(entityComponentLookup.AsSpan(sizeof(long), sizeof(long)));
        if (!componentLookup.ToInt64().IsPlausibleUserPointer()
            || !componentLookupEnd.ToInt64().IsPlausibleUserPointer()
            || componentLookupEnd < componentLookup)
        {
            return null;
        }

        var componentCount = (int)((componentLookupEnd.ToInt64() - componentLookup.ToInt64()) / sizeof(long));
        if (componentCount <= 0 || componentCount > MaxComponentLookupResults)
        {
            return null;
        }

        if (!reader.TryReadBytesExact(componentLookup, componentCount * sizeof(long), out var lookupBytes))
        {
            return null;
        }

        // The read must reach the end of the 4-byte rarity field.
        var minRead = GameHelperInventoryOffsets.ModsComponentRarityOffset + 4;
        for (var i = 0; i < componentCount; i++)
        {
            var componentPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(lookupBytes.AsSpan(i * sizeof(long), sizeof(long)));
            if (!componentPointer.ToInt64().IsPlausibleUserPointer())
            {
                continue;
            }

            if (!reader.TryReadBytesPartial(componentPointer, minRead, out var modsBytes, out _) || modsBytes.Length < minRead)
            {
                continue;
            }

            var vtable = (nint)BinaryPrimitives.ReadInt64LittleEndian(modsBytes.AsSpan(0, sizeof(long)));
            if (vtable != modsComponentVtable)
            {
                continue;
            }

            var raw = BinaryPrimitives.ReadInt32LittleEndian(modsBytes.AsSpan(GameHelperInventoryOffsets.ModsComponentRarityOffset, sizeof(int)));
            // Only raw values 0 to 3 map to a rarity. Any other value on the first matching
            // component returns null at once.
            return raw switch
            {
                0 => ItemRarity.Normal,
                1 => ItemRarity.Magic,
                2 => ItemRarity.Rare,
                3 => ItemRarity.Unique,
                _ => null,
            };
        }

        return null;
    }

    /// <summary>
    /// Reports whether a stack component was found and whether its size field lies in 0..999999,
    /// without returning the value.
    /// </summary>
    public static ComponentFieldProbe SampleStackField(ProcessMemoryReader reader, nint entity, nint stackComponentVtable)
    {
        return ReadComponentFieldProbe(reader, entity, stackComponentVtable,
            GameHelperInventoryOffsets.StackComponentSizeOffset, static v => v is >= 0 and <= 999_999);
    }

    /// <summary>
    /// Same probe for the mods component, where a plausible rarity field is 0 to 3.
    /// </summary>
    public static ComponentFieldProbe SampleRarityField(ProcessMemoryReader reader, nint entity, nint modsComponentVtable)
    {
        return ReadComponentFieldProbe(reader, entity, modsComponentVtable,
            GameHelperInventoryOffsets.ModsComponentRarityOffset, static v => v is >= 0 and <= 3);
    }

    /// <summary>
    /// Shared walk for the two Sample methods. The first flag means a component with wantedVtable
    /// was found; the second is isPlausible applied to the int at fieldOffset. Every early exit,
    /// and a walk with no match, gives (false, false), so "found but implausible" is the only case
    /// with the flags different.
    /// </summary>
    private static ComponentFieldProbe ReadComponentFieldProbe(
        ProcessMemoryReader reader,
        nint entity,
        nint wantedVtable,
        int fieldOffset,
        Func<int, bool> isPlausible)
    {
        if (entity == nint.Zero || wantedVtable == nint.Zero)
        {
            return new ComponentFieldProbe(false, false);
        }

        if (!reader.TryReadBytesPartial(entity + GameHelperInventoryOffsets.EntityComponentListOffset, 0x10, out var buf, out _) || buf.Length < 0x10)
        {
            return new ComponentFieldProbe(false, false);
        }

        // The begin and end pointers of the component array, read the same way as in
        // ReadStackSize.
        var cluster = (nint)BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(0, 8));
        var clusterEnd = (nint)BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(8, 8));
        if (!cluster.ToInt64().IsPlausibleUserPointer() || !clusterEnd.ToInt64().IsPlausibleUserPointer() || clusterEnd < cluster)
        {
            return new ComponentFieldProbe(false, false);
        }

        var count = (int)((clusterEnd.ToInt64() - cluster.ToInt64()) / 8);
        if (count <= 0 || count > MaxComponentLookupResults)
        {
            return new ComponentFieldProbe(false, false);
        }

        if (!reader.TryReadBytesExact(cluster, count * 8, out var lookup))
        {
            return new ComponentFieldProbe(false, false);
        }

        var minRead = fieldOffset + 4;
        for (var i = 0; i < count; i++)
        {
            var componentPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(lookup.AsSpan(i * 8, 8));
            if (!componentPointer.ToInt64().IsPlausibleUserPointer())
            {
                continue;
            }

            if (!reader.TryReadBytesPartial(componentPointer, minRead, out var slice, out _) || slice.Length < minRead)
            {
                continue;
            }

            var vtable = (nint)BinaryPrimitives.ReadInt64LittleEndian(slice.AsSpan(0, 8));
            if (vtable != wantedVtable)
            {
                continue;
            }

            var raw = BinaryPrimitives.ReadInt32LittleEndian(slice.AsSpan(fieldOffset, sizeof(int)));
            return new ComponentFieldProbe(true, isPlausible(raw));
        }

        return new ComponentFieldProbe(false, false);
    }

    /// <summary>
    /// Decodes one inventory-array slot: an int id in the first 4 bytes and two pointers at fixed
    /// offsets. The id must lie in 0..512 and the primary pointer must pass IsPlausibleUserPointer.
    /// The secondary pointer is stored without any check.
    /// </summary>
    public static bool TryParseInventoryArrayEntry(
        ReadOnlySpan<byte> bytes,
        out ServerInventoryArrayEntry? entry)
    {
        entry = null;
        if (bytes.Length < GameHelperInventoryOffsets.InventoryArrayStructSize)
        {
            return false;
        }

        var inventoryId = BinaryPrimitives.ReadInt32LittleEndian(bytes[..sizeof(int)]);
        var primaryPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(GameHelperInventoryOffsets.InventoryArrayInventoryPtr0Offset, sizeof(long)));
        var secondaryPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(GameHelperInventoryOffsets.InventoryArrayInventoryPtr1Offset, sizeof(long)));
        if (inventoryId is < 0 or > 512 || !primaryPointer.ToInt64().IsPlausibleUserPointer())
        {
            return false;
        }

        entry = new ServerInventoryArrayEntry(inventoryId, primaryPointer, secondaryPointer);
        return true;
    }

    /// <summary>
    /// Same as TryDiscoverInventoryHeader but discards the layout that matched.
    /// </summary>
    public static bool TryParseInventoryHeader(ReadOnlySpan<byte> bytes, out ServerInventoryHeader? header)
    {
        return TryDiscoverInventoryHeader(bytes, out header, out _);
    }

    /// <summary>
    /// Same as TryDiscoverInventoryItemEntry but discards the layout that matched.
    /// </summary>
    public static bool TryParseInventoryItemEntry(ReadOnlySpan<byte> bytes, out ServerInventoryItemEntry? item)
    {
        return TryDiscoverInventoryItemEntry(bytes, out item, out _);
    }

    /// <summary>
    /// Finds width, height and the item-pointer vector in an inventory object's bytes. It tries the
    /// fixed offsets first. If they fail, it scans every width/height/vector combination in the
    /// first 512 bytes and returns the first one whose vector is non-empty, or else the first
    /// empty-vector match. Requires at least 512 bytes.
    /// </summary>
    public static bool TryDiscoverInventoryHeader(
        ReadOnlySpan<byte> bytes,
        out ServerInventoryHeader? header,
        out ServerInventoryHeaderLayout layout)
    {
        header = null;
        layout = default;
        if (bytes.Length < MaxInventoryHeaderScanBytes)
        {
            return false;
        }

        if (TryParseInventoryHeaderAt(
                bytes,
                GameHelperInventoryOffsets.InventoryTotalBoxesOffset,
                GameHelperInventoryOffsets.InventoryTotalBoxesYOffset,
                GameHelperInventoryOffsets.InventoryItemListVectorOffset,
                GameHelperInventoryOffsets.InventoryServerRequestCounterOffset,
                out header,
                out layout))
        {
            return true;
        }

        // Because shorter buffers were rejected above, this is always 512, so bytes past 512 are
        // never scanned.
        var searchableBytes = Math.Min(bytes.Length, MaxInventoryHeaderScanBytes);
        ServerInventoryHeader? fallbackHeader = null;
        var fallbackLayout = default(ServerInventoryHeaderLayout);
        // Width offsets step by 4 from 0 to 504, and height is always the int right after width.
        for (var widthOffset = 0; widthOffset <= searchableBytes - sizeof(long); widthOffset += sizeof(int))
        {
            var heightOffset = widthOffset + sizeof(int);
            if (!TryReadInventoryDimensions(bytes, widthOffset, heightOffset, out var width, out var height))
            {
                continue;
            }

            // TryReadInventoryDimensions already caps the product at 4096, so the Min has no
            // effect and checked cannot overflow here.
            var maxItemPointerSlots = Math.Min(MaxInventorySlots, checked(width * height));
            // Vector offsets step by 8 from 0 to 488 and do not depend on the width offset, so a
            // candidate vector may overlap the dimension fields.
            for (var vectorOffset = 0; vectorOffset <= searchableBytes - StdVectorHeaderSize; vectorOffset += sizeof(long))
            {
                if (!TryReadPlausibleStdVectorHeader(bytes, vectorOffset, maxItemPointerSlots, out var itemPointerVector))
                {
                    continue;
                }

                // The request counter is never scanned. It is read from its fixed offset whenever
                // that offset fits in the buffer, and is 0 otherwise.
                var requestCounter = bytes.Length >= GameHelperInventoryOffsets.InventoryServerRequestCounterOffset + sizeof(int)
                    ? GameHelperInventoryOffsets.InventoryServerRequestCounterOffset
                    : -1;
                var requestCounterValue = requestCounter >= 0
                    ? BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(requestCounter, sizeof(int)))
                    : 0;
                layout = new ServerInventoryHeaderLayout(
                    widthOffset,
                    heightOffset,
                    vectorOffset,
                    requestCounter);
                header = new ServerInventoryHeader(
                    width,
                    height,
                    requestCounterValue,
                    itemPointerVector,
                    layout);

                // A non-empty vector is accepted at once. Empty vectors are common false
                // positives, so only the first one found is kept as a fallback.
                if (itemPointerVector.Count > 0)
                {
                    return true;
                }

                if (fallbackHeader is null)
                {
                    fallbackHeader = header;
                    fallbackLayout = layout;
                }
            }
        }

        if (fallbackHeader is null)
        {
            return false;
        }

        // The outs were overwritten by later candidates during the scan, so the saved first
        // fallback is restored here.
        header = fallbackHeader;
        layout = fallbackLayout;
        return true;
    }

    /// <summary>
    /// Finds the item entity pointer and its grid rectangle in an item entry. It tries pointer at 0
    /// and rect at 8 first. Otherwise it tries every pointer/rect pair where the rect does not
    /// start inside the pointer's 8 bytes, and keeps the candidate with the smallest Width *
    /// Height, each side floored at 1.
    /// </summary>
    public static bool TryDiscoverInventoryItemEntry(
        ReadOnlySpan<byte> bytes,
        out ServerInventoryItemEntry? item,
        out ServerInventoryItemLayout layout)
    {
        item = null;
        layout = default;
        if (bytes.Length < InventoryItemEntryBytes)
        {
            return false;
        }

        if (TryParseInventoryItemEntryAt(
                bytes,
                0,
                sizeof(long),
                out item,
                out layout))
        {
            return true;
        }

        ServerInventoryItemEntry? bestItem = null;
        var bestLayout = default(ServerInventoryItemLayout);
        var bestSpan = int.MaxValue;
        for (var pointerOffset = 0; pointerOffset <= bytes.Length - sizeof(long); pointerOffset += sizeof(long))
        {
            for (var rectOffset = 0; rectOffset <= bytes.Length - (sizeof(int) * 4); rectOffset += sizeof(int))
            {
                // Skips rects that start inside the 8 pointer bytes. A rect that starts before the
                // pointer and runs into it is still tried.
                if (rectOffset >= pointerOffset && rectOffset < pointerOffset + sizeof(long))
                {
                    continue;
                }

                if (!TryParseInventoryItemEntryAt(
                        bytes,
                        pointerOffset,
                        rectOffset,
                        out var candidate,
                        out var candidateLayout))
                {
                    continue;
                }

                var candidateSpan = Math.Max(1, candidate!.Width) * Math.Max(1, candidate.Height);
                // Because the comparison is strict, a tie keeps the earlier candidate, which has
                // the lower pointer offset and then the lower rect offset.
                if (candidateSpan >= bestSpan)
                {
                    continue;
                }

                bestItem = candidate;
                bestLayout = candidateLayout;
                bestSpan = candidateSpan;
            }
        }

        if (bestItem is null)
        {
            return false;
        }

        item = bestItem;
        layout = bestLayout;
        return true;
    }

    /// <summary>
    /// Decodes a 32-byte string header where 16 bytes of storage come first, then a length at 0x10
    /// and a capacity at 0x18, counted in 2-byte characters. Only strings stored inline are
    /// accepted here, meaning capacity 7 or less. Longer strings fail, and ReadStdWString then
    /// follows the pointer in the first 8 bytes.
    /// </summary>
    public static bool TryParseStdWString(ReadOnlySpan<byte> bytes, out string text)
    {
        text = string.Empty;
        if (bytes.Length < 0x20)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(0x10, sizeof(long)));
        var capacity = BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(0x18, sizeof(long)));
        if (length is <= 0 or > MaxStdStringBytes || capacity < length || capacity > 4096)
        {
            return false;
        }

        if (capacity > 0x7)
        {
            return false;
        }

        // Reads min(length * 2, 16) bytes. For example, length 5 reads 10 bytes, and the largest
        // inline length, 7, reads 14 bytes.
        var inline = bytes[..(int)Math.Min(length * 2, 0x10)];
        var decoded = Encoding.Unicode.GetString(inline).TrimEnd('\0');
        // After trailing nulls are trimmed, the decoded length must equal the stored length. This
        // rejects text with embedded nulls or a length field that does not match.
        if (decoded.Length != length || !IsPrintableAscii(decoded))
        {
            return false;
        }

        text = decoded;
        return true;
    }

    /// <summary>
    /// Returns the last path segment without its final extension. For example, "A\\B/C.x.y" gives
    /// "C.x". A name whose only dot is at index 0 is returned unchanged, and null or whitespace
    /// input gives an empty string.
    /// </summary>
    public static string DisplayNameFromMetadataPath(string? metadataPath)
    {
        if (string.IsNullOrWhiteSpace(metadataPath))
        {
            return string.Empty;
        }

        var normalized = metadataPath.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/') + 1;
        var name = normalized[slash..];
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>
    /// Keeps one entry per entity pointer, choosing the one with the smallest StartY and then the
    /// smallest StartX. Entries with a zero entity pointer are dropped. For example, the same
    /// entity at (3,1) and (0,2) keeps (3,1) because 1 &lt; 2. The result is sorted by row, then by
    /// column.
    /// </summary>
    public static IReadOnlyList<ServerInventoryItemEntry> DeduplicateItemsByEntity(
        IEnumerable<ServerInventoryItemEntry> items)
    {
        var byEntity = new Dictionary<nint, ServerInventoryItemEntry>();
        foreach (var item in items)
        {
            if (item.ItemEntityPointer == nint.Zero)
            {
                continue;
            }

            if (!byEntity.TryGetValue(item.ItemEntityPointer, out var existing)
                || item.StartY < existing.StartY
                || (item.StartY == existing.StartY && item.StartX < existing.StartX))
            {
                byEntity[item.ItemEntityPointer] = item;
            }
        }

        return byEntity
            .Values
            .OrderBy(static item => item.StartY)
            .ThenBy(static item => item.StartX)
            .ToArray();
    }

    /// <summary>
    /// Pairs tabs with stash-id inventories by position. It sorts those inventories by id and
    /// matches the last N, where N is the tab count, to tabs 0..N-1. With 10 stash inventories and
    /// 3 tabs, the three highest ids map to tabs 0, 1 and 2. If there are fewer stash inventories
    /// than tabs, nothing is paired.
    /// </summary>
    public static IReadOnlyList<VisibleStashInventory> CorrelateVisibleTabs(
        IReadOnlyList<ServerInventoryEntry> inventories,
        IReadOnlyList<StashTabEntry> visibleTabs)
    {
        if (visibleTabs.Count == 0)
        {
            return Array.Empty<VisibleStashInventory>();
        }

        var allStashInventories = inventories
            .Where(static inventory => GameHelperInventoryOffsets.IsLikelyStashInventoryId(inventory.InventoryId))
            .OrderBy(static inventory => inventory.InventoryId)
            .ToArray();

        if (allStashInventories.Length < visibleTabs.Count)
        {
            return Array.Empty<VisibleStashInventory>();
        }

        return allStashInventories
            .TakeLast(visibleTabs.Count)
            .Select((inventory, tabIndex) => new VisibleStashInventory(
                tabIndex,
                visibleTabs[tabIndex].Name,
                inventory.InventoryId,
                inventory.InventoryPointer,
                inventory.Width,
                inventory.Height,
                inventory.OccupiedSlots,
                inventory.Items))
            .ToArray();
    }

    /// <summary>
    /// Returns at most one pairing: the chosen stash inventory labelled with the selected tab's
    /// name. Which inventory is chosen does not depend on the tab index; the index only picks the
    /// name and is copied into the result.
    /// </summary>
    public static IReadOnlyList<VisibleStashInventory> CorrelateSelectedVisibleTab(
        IReadOnlyList<ServerInventoryEntry> inventories,
        IReadOnlyList<StashTabEntry> visibleTabs,
        int selectedVisibleTabIndex)
    {
        if (selectedVisibleTabIndex < 0 || selectedVisibleTabIndex >= visibleTabs.Count)
        {
            return Array.Empty<VisibleStashInventory>();
        }

        // Inventories that have a vector index sort first, highest index first. Only when none
        // have one does the highest inventory id win.
        var selected = inventories
            .Where(static inventory => GameHelperInventoryOffsets.IsLikelyStashInventoryId(inventory.InventoryId))
            .OrderByDescending(static inventory => inventory.VectorIndex >= 0)
            .ThenByDescending(static inventory => inventory.VectorIndex >= 0 ? inventory.VectorIndex : inventory.InventoryId)
            .FirstOrDefault();

        if (selected is null || !IsPlausibleStashInventoryShape(selected))
        {
            return Array.Empty<VisibleStashInventory>();
        }

        // A candidate that is not 12x12 is dropped when a filled 12x12 stash inventory lies at
        // most 8 vector slots below it.
        if (!IsLikelyReusableSingletonStashShape(selected)
            && HasFilledSingletonStashNearby(inventories, selected))
        {
            return Array.Empty<VisibleStashInventory>();
        }

        var tab = visibleTabs[selectedVisibleTabIndex];
        return
        [
            new VisibleStashInventory(
                selectedVisibleTabIndex,
                tab.Name,
                selected.InventoryId,
                selected.InventoryPointer,
                selected.Width,
                selected.Height,
                selected.OccupiedSlots,
                selected.Items)
        ];
    }

    /// <summary>
    /// Width 2..512, height 1..64, at least 4 cells, and at least as many item-pointer slots as
    /// cells. For example, a 12x12 inventory needs ItemPointerSlots of 144 or more.
    /// </summary>
    public static bool IsPlausibleStashInventoryShape(ServerInventoryEntry inventory)
    {
        if (inventory.Width is < 2 or > 512 || inventory.Height is < 1 or > 64)
        {
            return false;
        }

        var maxSlots = checked(inventory.Width * inventory.Height);
        return maxSlots >= 4 && inventory.ItemPointerSlots >= maxSlots;
    }

    private static bool HasFilledSingletonStashNearby(
        IReadOnlyList<ServerInventoryEntry> inventories,
        ServerInventoryEntry candidate)
    {
        // True for any other stash-id, plausibly shaped,
        // non-empty 12x12 inventory whose vector index is at most 8 below the candidate's, or any
        // such inventory when either side has no index. For example, with the candidate at index
        // 40, a match at 32 counts and one at 31 does not.
        return inventories.Any(inventory =>
            !ReferenceEquals(inventory, candidate)
            && GameHelperInventoryOffsets.IsLikelyStashInventoryId(inventory.InventoryId)
            && IsPlausibleStashInventoryShape(inventory)
            && IsLikelyReusableSingletonStashShape(inventory)
            && inventory.OccupiedSlots > 0
            && (!HasVectorIndex(candidate)
                || !HasVectorIndex(inventory)
                || inventory.VectorIndex >= candidate.VectorIndex - 8));
    }

    /// <summary>
    /// Exactly 12 by 12 cells.
    /// </summary>
    private static bool IsLikelyReusableSingletonStashShape(ServerInventoryEntry inventory)
    {
        return inventory.Width == 12 && inventory.Height == 12;
    }

    /// <summary>
    /// Inventories built by TryReadInventoryArray or TryReadInventoryById get an index of 0 or
    /// more. A negative value means no index was assigned.
    /// </summary>
    private static bool HasVectorIndex(ServerInventoryEntry inventory)
    {
        return inventory.VectorIndex >= 0;
    }

    /// <summary>
    /// Finds the server-data object from the area instance. It tries the fixed player-info offset
    /// first and then offsets 0x200 to 0xFF8. At each offset the pointee is tried as server data,
    /// and then the pointer at LocalPlayerServerDataPtrOffset inside it is tried. The "directory
    /// known" flag is set only when that second hop succeeded.
    /// </summary>
    private static bool TryReadServerDataPointer(
        ProcessMemoryReader reader,
        nint areaInstance,
        out nint serverData,
        out string serverDataSource,
        out int areaInstancePlayerInfoOffset,
        out bool areaInstanceDirectoryPointerKnown)
    {
        serverData = nint.Zero;
        serverDataSource = string.Empty;
        areaInstancePlayerInfoOffset = -1;
        areaInstanceDirectoryPointerKnown = false;

        var directPlayerInfoPointer = areaInstance + GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset;
        if (TryReadPointer(reader, directPlayerInfoPointer, out var directPlayerInfo))
        {
            if (TryReadServerDataPointerCandidate(
                    reader,
                    directPlayerInfo,
                    $"areaInstance+0x{GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset:X}",
                    out serverData,
                    out serverDataSource))
            {
                areaInstancePlayerInfoOffset = GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset;
                return true;
            }

            if (TryReadPointer(reader, directPlayerInfo + GameHelperInventoryOffsets.LocalPlayerServerDataPtrOffset, out var nestedServerData)
                && TryReadServerDataPointerCandidate(
                    reader,
                    nestedServerData,
                    $"areaInstance+0x{GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset:X}->Object+0x{GameHelperInventoryOffsets.LocalPlayerServerDataPtrOffset:X}",
                    out serverData,
                    out serverDataSource))
            {
                areaInstancePlayerInfoOffset = GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset;
                areaInstanceDirectoryPointerKnown = true;
                return true;
            }
        }

        // The fixed offset is not excluded from this scan. Each candidate runs the full
        // player-data and inventory discovery below it, so one call can issue many memory reads.
        foreach (var playerInfoPointerOffset in EnumerateScanOffsets(0x200, 0x1000))
        {
            if (!TryReadPointer(reader, areaInstance + playerInfoPointerOffset, out var playerInfo))
            {
                continue;
            }

            if (TryReadServerDataPointerCandidate(
                    reader,
                    playerInfo,
                    $"areaInstance+0x{playerInfoPointerOffset:X}",
                    out serverData,
                    out serverDataSource))
            {
                areaInstancePlayerInfoOffset = playerInfoPointerOffset;
                return true;
            }

            if (!TryReadPointer(reader, playerInfo + GameHelperInventoryOffsets.LocalPlayerServerDataPtrOffset, out var nestedServerData)
                || !TryReadServerDataPointerCandidate(
                    reader,
                    nestedServerData,
                    $"areaInstance+0x{playerInfoPointerOffset:X}->Object+0x{GameHelperInventoryOffsets.LocalPlayerServerDataPtrOffset:X}",
                    out serverData,
                    out serverDataSource))
            {
                continue;
            }

            areaInstancePlayerInfoOffset = playerInfoPointerOffset;
            areaInstanceDirectoryPointerKnown = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A pointer counts as server data only if TryDiscoverPlayerServerData succeeds from it, which
    /// in turn requires a valid inventory array below.
    /// </summary>
    private static bool TryReadServerDataPointerCandidate(
        ProcessMemoryReader reader,
        nint serverDataCandidate,
        string source,
        out nint serverData,
        out string serverDataSource)
    {
        serverData = nint.Zero;
        serverDataSource = string.Empty;
        if (!serverDataCandidate.ToInt64().IsPlausibleUserPointer()
            || !TryDiscoverPlayerServerData(reader, serverDataCandidate, out _, out _, out _, out _))
        {
            return false;
        }

        serverData = serverDataCandidate;
        serverDataSource = source;
        return true;
    }

    /// <summary>
    /// Tries the fixed vector offset inside server data, then scans 0 to 0x1F8 in 8-byte steps,
    /// skipping the fixed offset that was already tried. On failure every out is reset and the
    /// offset is -1.
    /// </summary>
    private static bool TryDiscoverPlayerServerData(
        ProcessMemoryReader reader,
        nint serverData,
        out StdVectorHeader vector,
        out nint playerServerData,
        out string source,
        out int serverDataPlayerServerDataVectorOffset)
    {
        if (TryDiscoverPlayerServerDataAt(
                reader,
                serverData,
                GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset,
                out vector,
                out playerServerData,
                out source))
        {
            serverDataPlayerServerDataVectorOffset = GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset;
            return true;
        }

        foreach (var serverDataArrayHeaderOffset in EnumerateScanOffsets(0x0, 0x200))
        {
            if (serverDataArrayHeaderOffset == GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset)
            {
                continue;
            }

            if (TryDiscoverPlayerServerDataAt(reader, serverData, serverDataArrayHeaderOffset, out vector, out playerServerData, out source))
            {
                serverDataPlayerServerDataVectorOffset = serverDataArrayHeaderOffset;
                return true;
            }
        }

        vector = default;
        playerServerData = nint.Zero;
        source = string.Empty;
        serverDataPlayerServerDataVectorOffset = -1;
        return false;
    }

    /// <summary>
    /// Reads a vector of 8-byte elements with at most 16 entries. Only its first element is
    /// dereferenced as the player data object, which must then contain a discoverable inventories
    /// vector.
    /// </summary>
    private static bool TryDiscoverPlayerServerDataAt(
        ProcessMemoryReader reader,
        nint serverData,
        int serverDataArrayHeaderOffset,
        out StdVectorHeader vector,
        out nint playerServerData,
        out string source)
    {
        vector = default;
        playerServerData = nint.Zero;
        source = string.Empty;
        if (!TryReadStdVector(
                reader,
                serverData + serverDataArrayHeaderOffset,
                sizeof(long),
                0x10,
                out var playerDataHeader)
            || playerDataHeader.Count <= 0
            || !TryReadPointer(reader, playerDataHeader.First, out var playerData)
            || !TryDiscoverPlayerDataInventoriesHeader(reader, playerData, out _, out _, out _))
        {
            return false;
        }

        vector = playerDataHeader;
        playerServerData = playerData;
        source = $"serverData+0x{serverDataArrayHeaderOffset:X}";
        return true;
    }

    /// <summary>
    /// Tries the fixed inventories-vector offset in player data, then the other offsets 0 to 8184.
    /// On failure the offset is reported as -1.
    /// </summary>
    private static bool TryDiscoverPlayerDataInventoriesHeader(
        ProcessMemoryReader reader,
        nint playerServerData,
        out StdVectorHeader inventoryArray,
        out string source,
        out int playerDataInventoriesVectorOffset)
    {
        if (TryDiscoverPlayerDataInventoriesHeaderAt(
                reader,
                playerServerData,
                GameHelperInventoryOffsets.PlayerDataInventoriesVectorOffset,
                out inventoryArray,
                out source))
        {
            playerDataInventoriesVectorOffset = GameHelperInventoryOffsets.PlayerDataInventoriesVectorOffset;
            return true;
        }

        foreach (var playerDataArrayHeaderOffset in EnumerateScanOffsets(0x0, InventoryArrayScanLimitBytes))
        {
            if (playerDataArrayHeaderOffset == GameHelperInventoryOffsets.PlayerDataInventoriesVectorOffset)
            {
                continue;
            }

            if (TryDiscoverPlayerDataInventoriesHeaderAt(
                    reader,
                    playerServerData,
                    playerDataArrayHeaderOffset,
                    out inventoryArray,
                    out source))
            {
                playerDataInventoriesVectorOffset = playerDataArrayHeaderOffset;
                return true;
            }
        }

        inventoryArray = default;
        source = string.Empty;
        playerDataInventoriesVectorOffset = -1;
        return false;
    }

    /// <summary>
    /// The vector may hold 8 to 256 entries of InventoryArrayStructSize bytes. At least 8 of them
    /// must also fully parse into inventory models, including their items, so this check reads
    /// every inventory in the vector.
    /// </summary>
    private static bool TryDiscoverPlayerDataInventoriesHeaderAt(
        ProcessMemoryReader reader,
        nint playerServerData,
        int playerDataArrayHeaderOffset,
        out StdVectorHeader inventoryArray,
        out string source)
    {
        inventoryArray = default;
        source = string.Empty;
        if (!TryReadStdVector(
                reader,
                playerServerData + playerDataArrayHeaderOffset,
                GameHelperInventoryOffsets.InventoryArrayStructSize,
                256,
                out var header)
            || header.Count < 8)
        {
            return false;
        }

        var candidates = TryReadInventoryArray(reader, header);
        if (candidates.Count < 8)
        {
            return false;
        }

        inventoryArray = header;
        source = $"playerServerData+0x{playerDataArrayHeaderOffset:X}";
        return true;
    }

    /// <summary>
    /// Reads the whole table in one call and keeps only slots whose entry and model both parse. The
    /// vector index still advances for every slot, so the indexes show position in the game's array
    /// rather than in the returned list.
    /// </summary>
    private static IReadOnlyList<ServerInventoryEntry> TryReadInventoryArray(
        ProcessMemoryReader reader,
        StdVectorHeader vector)
    {
        // The table size is the element count times the struct size. For example, 20 entries of a
        // 0x20-byte struct give one 640-byte read.
        var arrayBytesToRead = vector.Count * GameHelperInventoryOffsets.InventoryArrayStructSize;
        if (!reader.TryReadBytesExact(vector.First, arrayBytesToRead, out var table))
        {
            return Array.Empty<ServerInventoryEntry>();
        }

        var inventories = new List<ServerInventoryEntry>();
        var vectorIndex = 0;
        for (var offset = 0; offset <= table.Length - GameHelperInventoryOffsets.InventoryArrayStructSize; offset += GameHelperInventoryOffsets.InventoryArrayStructSize)
        {
            if (TryParseInventoryArrayEntry(
                    table.AsSpan(offset, GameHelperInventoryOffsets.InventoryArrayStructSize),
                    out var arrayEntry)
                && TryReadInventoryModel(reader, arrayEntry!, out var inventory))
            {
                inventories.Add(inventory! with
                {
                    VectorIndex = vectorIndex,
                    ArrayEntryAddress = vector.First + offset
                });
            }

            vectorIndex++;
        }

        return inventories;
    }

    /// <summary>
    /// Reads up to 512 bytes at the entry's inventory pointer, finds the header, then loads the
    /// items that the header's vector points to. The item count stored is the count after
    /// deduplication by entity.
    /// </summary>
    private static bool TryReadInventoryModel(
        ProcessMemoryReader reader,
        ServerInventoryArrayEntry arrayEntry,
        out ServerInventoryEntry? inventory)
    {
        inventory = null;
        if (!reader.TryReadBytesPartial(
                arrayEntry.InventoryPointer,
                MaxInventoryHeaderScanBytes,
                out var inventoryBytes,
                out _)
            || !TryParseInventoryHeader(inventoryBytes, out var header))
        {
            return false;
        }

        var items = ReadItemsFromHeader(reader, header!.ItemPointerVector);
        inventory = new(
            arrayEntry.InventoryId,
            arrayEntry.InventoryPointer,
            arrayEntry.SecondaryInventoryPointer,
            header!.Width,
            header!.Height,
            header!.ServerRequestCounter,
            header!.ItemPointerVector.Count,
            items.Count,
            items,
            header!.Layout);

        return true;
    }

    /// <summary>
    /// Dereferences each pointer in the item vector, parses 24 bytes at each one, and adds the
    /// item's metadata path and catalog display name. Pointers that are implausible or unreadable,
    /// and entries that do not parse, are skipped. Duplicate entities are merged before returning.
    /// </summary>
    private static IReadOnlyList<ServerInventoryItemEntry> ReadItemsFromHeader(
        ProcessMemoryReader reader,
        StdVectorHeader itemPointerVector)
    {
        if (itemPointerVector.Count <= 0)
        {
            return Array.Empty<ServerInventoryItemEntry>();
        }

        var itemPointerBytesToRead = itemPointerVector.Count * sizeof(long);
        if (!reader.TryReadBytesExact(itemPointerVector.First, itemPointerBytesToRead, out var pointerBytes))
        {
            return Array.Empty<ServerInventoryItemEntry>();
        }

        var items = new List<ServerInventoryItemEntry>();
        for (var pointerOffset = 0; pointerOffset <= pointerBytes.Length - sizeof(long); pointerOffset += sizeof(long))
        {
            var itemPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(pointerBytes.AsSpan(pointerOffset, sizeof(long)));
            if (!itemPointer.ToInt64().IsPlausibleUserPointer()
                || !reader.TryReadBytesPartial(
                    itemPointer,
                    InventoryItemEntryBytes,
                    out var itemBytes,
                    out _)
                || !TryDiscoverInventoryItemEntry(itemBytes, out var item, out var itemLayout))
            {
                continue;
            }

            var metadataPath = ReadMetadataPath(reader, item!.ItemEntityPointer);
            // The with-expression fills in the fields that TryParseInventoryItemEntryAt left
            // empty: the entry's own address, the path, the name and the layout that matched.
            items.Add(item with
            {
                InventoryItemPointer = itemPointer,
                MetadataPath = metadataPath,
                DisplayName = ItemNameCatalog.Default.Resolve(metadataPath),
                Layout = itemLayout
            });
        }

        return DeduplicateItemsByEntity(items);
    }

    /// <summary>Public read of an item entity's metadata path.</summary>
    public static string ReadEntityPath(ProcessMemoryReader reader, nint entity)
    {
        return ReadMetadataPath(reader, entity);
    }

    /// <summary>
    /// Two hops: entity to its details object at EntityDetailsPtrOffset, then the string at
    /// EntityDetailsPathOffset. Any failed read gives an empty string.
    /// </summary>
    private static string ReadMetadataPath(ProcessMemoryReader reader, nint entity)
    {
        if (!TryReadPointer(reader, entity + GameHelperInventoryOffsets.EntityDetailsPtrOffset, out var entityDetails))
        {
            return string.Empty;
        }

        return ReadStdWString(reader, entityDetails + GameHelperInventoryOffsets.EntityDetailsPathOffset);
    }

    /// <summary>
    /// Reads the 32-byte string header. It returns inline text when TryParseStdWString accepts it,
    /// and otherwise follows the heap pointer in the first 8 bytes. Any read failure or bounds
    /// failure gives an empty string.
    /// </summary>
    internal static string ReadStdWString(ProcessMemoryReader reader, nint address)
    {
        Span<byte> header = stackalloc byte[0x20];
        if (!reader.TryRead(address, header))
        {
            return string.Empty;
        }

        if (TryParseStdWString(header, out var text))
        {
            return text;
        }

        var pointer = BitConverter.ToInt64(header[..8]);
        var length = BitConverter.ToInt64(header[0x10..0x18]);
        var capacity = BitConverter.ToInt64(header[0x18..0x20]);
        // These are the same length and capacity bounds as the inline case, but capacity is not
        // limited to 7, and the heap pointer must be plausible.
        if (!pointer.IsPlausibleUserPointer() || length is <= 0 or > MaxStdStringBytes || capacity < length || capacity > 4096)
        {
            return string.Empty;
        }

        // The stack buffer is sized for the largest allowed length, 512 characters or 1024 bytes,
        // and then trimmed to exactly length * 2 bytes.
        Span<byte> buffer = stackalloc byte[MaxStdStringBytes * sizeof(char)];
        var bytesToRead = (int)(length * sizeof(char));
        buffer = buffer[..bytesToRead];
        if (!reader.TryRead((nint)pointer, buffer))
        {
            return string.Empty;
        }

        var decoded = Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        // As in the inline path, the trimmed text must match the stored length and contain no
        // control characters.
        return decoded.Length == length && IsPrintableAscii(decoded) ? decoded : string.Empty;
    }

    /// <summary>
    /// Rejects only characters below space and DEL. Characters above 0x7F pass.
    /// </summary>
    private static bool IsPrintableAscii(string text)
    {
        foreach (var c in text)
        {
            if (c < ' ' || c == '\u007f')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads 24 bytes at the address and lets TryParseStdVectorHeader apply the element size and
    /// maximum count. For a non-empty vector, all three pointers must also be plausible. An empty
    /// vector is accepted without checking its pointers.
    /// </summary>
    internal static bool TryReadStdVector(
        ProcessMemoryReader reader,
        nint address,
        int elementSize,
        int maxCount,
        out StdVectorHeader vector)
    {
        vector = default;
        if (!reader.TryReadBytesPartial(address, StdVectorHeaderSize, out var headerBytes, out _)
            || !GameHelperInventoryOffsets.TryParseStdVectorHeader(
                headerBytes,
                elementSize,
                maxCount,
                out var parsed))
        {
            return false;
        }

        if (parsed.Count > 0)
        {
            if (!parsed.First.ToInt64().IsPlausibleUserPointer()
                || !parsed.Last.ToInt64().IsPlausibleUserPointer()
                || !parsed.End.ToInt64().IsPlausibleUserPointer())
            {
                return false;
            }
        }

        vector = parsed;
        return true;
    }

    /// <summary>
    /// Yields offsets from start up to, but not including, endExclusive in 8-byte steps. For
    /// example, (0x200, 0x1000) yields 448 offsets from 0x200 to 0xFF8.
    /// </summary>
    private static IEnumerable<int> EnumerateScanOffsets(int start, int endExclusive)
    {
        for (var offset = start; offset < endExclusive; offset += sizeof(long))
        {
            yield return offset;
        }
    }

    /// <summary>
    /// Each side must be 1..512 and the product at most 4096. For example, 64x64 = 4096 passes and
    /// 65x64 fails. Because each side is at most 512, the product cannot overflow.
    /// </summary>
    private static bool TryReadInventoryDimensions(
        ReadOnlySpan<byte> bytes,
        int widthOffset,
        int heightOffset,
        out int width,
        out int height)
    {
        width = 0;
        height = 0;
        if (widthOffset < 0
            || heightOffset < 0
            || bytes.Length < widthOffset + sizeof(int)
            || bytes.Length < heightOffset + sizeof(int))
        {
            return false;
        }

        width = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(widthOffset, sizeof(int)));
        height = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(heightOffset, sizeof(int)));
        if (width is < MinInventoryDimension or > 512
            || height is < MinInventoryDimension or > 512)
        {
            return false;
        }

        var maxSlots = width * height;
        return maxSlots >= 1 && maxSlots <= MaxInventorySlots;
    }

    /// <summary>
    /// Same checks as TryReadStdVector, but on bytes already in memory, with 8-byte elements. A
    /// negative maxCount is clamped to 0.
    /// </summary>
    internal static bool TryReadPlausibleStdVectorHeader(
        ReadOnlySpan<byte> bytes,
        int vectorOffset,
        int maxCount,
        out StdVectorHeader vector)
    {
        vector = default;
        if (vectorOffset < 0 || bytes.Length < vectorOffset + StdVectorHeaderSize)
        {
            return false;
        }

        if (!GameHelperInventoryOffsets.TryParseStdVectorHeader(
                bytes.Slice(vectorOffset, StdVectorHeaderSize),
                elementSize: sizeof(long),
                maxCount: Math.Max(0, maxCount),
                out var parsed))
        {
            return false;
        }

        if (parsed.Count > 0)
        {
            if (!parsed.First.ToInt64().IsPlausibleUserPointer()
                || !parsed.Last.ToInt64().IsPlausibleUserPointer()
                || !parsed.End.ToInt64().IsPlausibleUserPointer())
            {
                return false;
            }
        }

        vector = parsed;
        return true;
    }

    /// <summary>
    /// Validates one specific layout: the dimensions first, then an item-pointer vector no longer
    /// than the cell count. The request counter is optional and reads as 0 when its offset is
    /// negative or past the buffer.
    /// </summary>
    private static bool TryParseInventoryHeaderAt(
        ReadOnlySpan<byte> bytes,
        int widthOffset,
        int heightOffset,
        int itemPointerVectorOffset,
        int requestCounterOffset,
        out ServerInventoryHeader? header,
        out ServerInventoryHeaderLayout layout)
    {
        header = null;
        layout = default;
        if (!TryReadInventoryDimensions(bytes, widthOffset, heightOffset, out var width, out var height))
        {
            return false;
        }

        var maxItemPointerSlots = Math.Min(MaxInventorySlots, checked(width * height));
        if (!TryReadPlausibleStdVectorHeader(
                bytes,
                itemPointerVectorOffset,
                maxItemPointerSlots,
                out var itemPointerVector))
        {
            return false;
        }

        var requestCounterValue = requestCounterOffset >= 0 && bytes.Length >= requestCounterOffset + sizeof(int)
            ? BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(requestCounterOffset, sizeof(int)))
            : 0;
        layout = new ServerInventoryHeaderLayout(
            widthOffset,
            heightOffset,
            itemPointerVectorOffset,
            requestCounterOffset);
        header = new ServerInventoryHeader(
            width,
            height,
            requestCounterValue,
            itemPointerVector,
            layout);
        return true;
    }

    /// <summary>
    /// Reads an 8-byte entity pointer and four ints, taken as start X, start Y, end X and end Y.
    /// The ends must be greater than the starts and no more than 512, and the starts must not be
    /// negative. The zero and empty fields are filled later by ReadItemsFromHeader.
    /// </summary>
    private static bool TryParseInventoryItemEntryAt(
        ReadOnlySpan<byte> bytes,
        int pointerOffset,
        int rectOffset,
        out ServerInventoryItemEntry? item,
        out ServerInventoryItemLayout layout)
    {
        item = null;
        layout = default;
        if (pointerOffset < 0
            || rectOffset < 0
            || bytes.Length < pointerOffset + sizeof(long)
            || bytes.Length < rectOffset + (sizeof(int) * 4))
        {
            return false;
        }

        var itemEntityPointer = (nint)BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(pointerOffset, sizeof(long)));
        var startX = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(rectOffset, sizeof(int)));
        var startY = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(rectOffset + sizeof(int), sizeof(int)));
        var endX = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(rectOffset + sizeof(int) * 2, sizeof(int)));
        var endY = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(rectOffset + sizeof(int) * 3, sizeof(int)));
        if (!LooksLikePointer(itemEntityPointer.ToInt64())
            || startX < 0
            || startY < 0
            || endX <= startX
            || endY <= startY
            || endX > 512
            || endY > 512)
        {
            return false;
        }

        item = new ServerInventoryItemEntry(
            0,
            itemEntityPointer,
            startX,
            startY,
            endX,
            endY,
            string.Empty,
            string.Empty,
            default(ServerInventoryItemLayout));
        layout = new ServerInventoryItemLayout(
            pointerOffset,
            rectOffset,
            rectOffset + sizeof(int),
            rectOffset + sizeof(int) * 2,
            rectOffset + sizeof(int) * 3);
        return true;
    }

    /// <summary>
    /// Accepts values from 0x10000000000 up to, but not including, 0x7FF000000000, and only
    /// multiples of 8. Item entity pointers in entries are checked with this test.
    /// </summary>
    private static bool LooksLikePointer(long value)
    {
        return value >= 0x10000000000 && value < 0x7FF000000000 && (value & 7) == 0;
    }

    /// <summary>
    /// Forwards to the reader so every hop in this class reads pointers the same way.
    /// </summary>
    private static bool TryReadPointer(ProcessMemoryReader reader, nint address, out nint value)
    {
        return reader.TryReadPointer(address, out value);
    }
}
