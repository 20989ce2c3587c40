/*
 * Reads a player's main inventory from another process's memory through _reader and cross-checks
 * it along the way. Player-data pointers come from a std::vector-shaped header, and each pointer's
 * owner field is mapped one-to-one onto the ordered players. A single ID-1 12x5 inventory entry is
 * then located and its item entries decoded, with stack size, rarity, identified flag, mod count
 * and stack capacity added to each item. RevalidateStrictInventoryChain and the end of
 * ReadMainInventory re-read what was read earlier and report "stale" when a pointer or header
 * changed during traversal. A ComponentIndexCache passed in by the caller is reset with BeginScan
 * before each item's components are resolved.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorraLix.Memory;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using ValmeRio.Shared;

internal sealed partial class ProbeSession
{
    /// <summary>
    /// Reads 24 bytes (the first, last and end pointers) and parses them with the given element
    /// size and count limit. A short partial read is rejected. An empty vector is accepted without
    /// pointer checks. A non-empty vector needs all three pointers to be plausible user-space
    /// addresses.
    /// </summary>
    private bool TryReadStdVectorHeader(
        nint address,
        int elementSize,
        int maxCount,
        out StdVectorHeader header)
    {
        header = default;
        if (!_reader.TryReadBytesPartial(address, 24, out var bytes, out _) ||
            bytes.Length < 24 ||
            !GameHelperInventoryOffsets.TryParseStdVectorHeader(
                bytes,
                elementSize,
                maxCount,
                out header))
            return false;

        // A Count of 0 passes even when the three pointers are zero, so callers must not
        // dereference First for an empty vector.
        return header.Count == 0 ||
               (header.First.ToInt64().IsPlausibleUserPointer() &&
                header.Last.ToInt64().IsPlausibleUserPointer() &&
                header.End.ToInt64().IsPlausibleUserPointer());
    }

    /// <summary>
    /// Accepts only a vector of one or two pointer-sized entries whose count equals expectedCount
    /// exactly. The byte span from First to Last must be Count*8; for two entries, Last - First
    /// must be 16. The generic status is left in place for every structural failure, and later
    /// failures overwrite it with a specific reason.
    /// </summary>
    private bool TryReadPlayerDataPointers(
        StdVectorHeader vector,
        int expectedCount,
        out IReadOnlyList<nint> playerDataPointers,
        out string status)
    {
        playerDataPointers = Array.Empty<nint>();
        status = "player-data vector was invalid";

        if (expectedCount is < 1 or > 2 ||
            vector.Count != expectedCount ||
            !vector.First.ToInt64().IsPlausibleUserPointer() ||
            !vector.Last.ToInt64().IsPlausibleUserPointer() ||
            !vector.End.ToInt64().IsPlausibleUserPointer() ||
            vector.Last.ToInt64() - vector.First.ToInt64() != vector.Count * 8L ||
            !_reader.TryReadBytesExact(vector.First, vector.Count * 8, out var bytes))
            return false;

        var result = new List<nint>(vector.Count);
        for (var i = 0; i < vector.Count; i++)
        {
            // Each 8-byte slot is one player-data address. A single implausible slot rejects the
            // whole vector rather than being skipped.
            var value = BitConverter.ToInt64(bytes, i * 8);
            if (!value.IsPlausibleUserPointer())
            {
                status = $"player-data vector entry {i} was not a plausible pointer";
                return false;
            }
            result.Add((nint)value);
        }

        // Duplicate addresses are rejected because two data slots sharing one object could not map
        // to two distinct players later.
        if (result.Distinct().Count() != result.Count)
        {
            status = "player-data vector contained duplicate pointers";
            return false;
        }

        playerDataPointers = result;
        status = $"read exactly {result.Count} expected player-data vector entries";
        return true;
    }

    /// <summary>
    /// Returns one InventoryOwnerEvidence per player-data pointer, and either all entries resolve
    /// or all are unresolved with the same status. Each pointer's owner field at OwnerEntityOffset
    /// must hold a plausible pointer. The fields are then matched one-to-one against the ordered
    /// players' addresses. The mapping yields 1-based player numbers: if data index 0 maps to
    /// player 2, its evidence carries orderedPlayers[1].
    /// </summary>
    private IReadOnlyList<InventoryOwnerEvidence> ResolveInventoryOwners(
        IReadOnlyList<nint> playerDataPointers,
        PlayerSlotResolution playerSlots)
    {
        if (!playerSlots.IsReliable || playerSlots.OrderedPlayers.Count == 0)
            return UnresolvedInventoryOwners(
                playerDataPointers.Count,
                "ordered player identity was not reliable");

        // Only the first two ordered players are used, matching the most entries
        // TryReadPlayerDataPointers accepts; the counts must still be equal.
        var orderedPlayers = playerSlots.OrderedPlayers.Take(2).ToArray();
        if (playerDataPointers.Count != orderedPlayers.Length)
            return UnresolvedInventoryOwners(
                playerDataPointers.Count,
                "player-data count did not match the ordered-player count");

        var ownerFields = new long[playerDataPointers.Count];
        for (var i = 0; i < playerDataPointers.Count; i++)
        {
            if (!_reader.TryReadInt64(playerDataPointers[i] + InventoryFeedDecoder.OwnerEntityOffset, out ownerFields[i]) ||
                !ownerFields[i].IsPlausibleUserPointer())
            {
                return UnresolvedInventoryOwners(
                    playerDataPointers.Count,
                    $"playerData[{i}]+0x{InventoryFeedDecoder.OwnerEntityOffset:X} owner field was unreadable");
            }
        }

        if (!InventoryFeedDecoder.TryMapOneToOneOwners(
                ownerFields,
                orderedPlayers.Select(static player => player.ToInt64()).ToArray(),
                out var mappedPlayersByDataIndex))
            return UnresolvedInventoryOwners(
                playerDataPointers.Count,
                $"playerData+0x{InventoryFeedDecoder.OwnerEntityOffset:X} did not form a one-to-one ordered-player mapping");

        return mappedPlayersByDataIndex
            .Select(player => new InventoryOwnerEvidence(
                player,
                orderedPlayers[player - 1],
                true,
                $"validated ordered-player pointer at playerData+0x{InventoryFeedDecoder.OwnerEntityOffset:X}"))
            .ToArray();
    }

    /// <summary>
    /// Walks the chain again from _areaInstance and compares each link with the captured candidate.
    /// The order is: the area pointer, the optional nested server-data pointer, the player vector
    /// header and its pointers in order, the owner fields, then every player's main-inventory
    /// vector and pointer. The first mismatch returns false with a "stale:" status naming that
    /// link. The initial success status is kept only when every check passes.
    /// </summary>
    private bool RevalidateStrictInventoryChain(
        StrictInventoryChainCandidate candidate,
        out string status)
    {
        status = "strict inventory chain remained stable";
        if (!_reader.TryReadInt64(
                _areaInstance + candidate.AreaPointerOffset,
                out var currentAreaPointer) ||
            currentAreaPointer != candidate.AreaPointer.ToInt64())
        {
            status = "stale: current-area inventory root changed during inventory traversal";
            return false;
        }

        var chainRoot = candidate.AreaPointer;
        // In nested mode the server data is reached through the area pointer plus
        // LocalPlayerServerDataPtrOffset. Otherwise the area pointer itself must equal ServerData,
        // which the next check enforces.
        if (candidate.Nested)
        {
            if (!_reader.TryReadInt64(
                    candidate.AreaPointer + GameHelperInventoryOffsets.LocalPlayerServerDataPtrOffset,
                    out var nestedServerData) ||
                nestedServerData != candidate.ServerData.ToInt64())
            {
                status = "stale: nested server-data pointer changed during inventory traversal";
                return false;
            }
            chainRoot = (nint)nestedServerData;
        }

        // The player vector is re-read with 8-byte elements and a 16-entry limit, and its header
        // must match the captured one. SequenceEqual also requires the same pointer order, not
        // just the same set. playerDataStatus is not used.
        if (chainRoot != candidate.ServerData ||
            !TryReadStdVectorHeader(
                candidate.ServerData + candidate.PlayerVectorOffset,
                8,
                16,
                out var playerVector) ||
            !StrictInventoryChainResolver.VectorHeadersMatch(playerVector, candidate.PlayerVector) ||
            !TryReadPlayerDataPointers(
                playerVector,
                candidate.PlayerDataPointers.Count,
                out var currentPlayerDataPointers,
                out var playerDataStatus) ||
            !currentPlayerDataPointers.SequenceEqual(candidate.PlayerDataPointers))
        {
            status = "stale: exact ordered-player vector changed during inventory traversal";
            return false;
        }

        // Here the owner fields only need to be readable. Whether they are valid is decided solely
        // by comparing them with the captured values.
        var latestOwnerFields = new long[candidate.PlayerDataPointers.Count];
        for (var i = 0; i < candidate.PlayerDataPointers.Count; i++)
        {
            if (!_reader.TryReadInt64(
                    candidate.PlayerDataPointers[i] + InventoryFeedDecoder.OwnerEntityOffset,
                    out latestOwnerFields[i]))
            {
                status = $"stale: playerData[{i}]+0x{InventoryFeedDecoder.OwnerEntityOffset:X} owner field was unreadable after inventory traversal";
                return false;
            }
        }

        if (!InventoryFeedDecoder.OwnerFieldsMatchExpected(
                latestOwnerFields,
                candidate.OwnerFields))
        {
            status = $"stale: playerData+0x{InventoryFeedDecoder.OwnerEntityOffset:X} owner fields changed during inventory traversal";
            return false;
        }

        for (var i = 0; i < candidate.PlayerDataPointers.Count; i++)
        {
            // Main-inventory evidence is derived again with the same vector offset. Both the
            // vector header and the chosen ID-1 pointer must equal what was captured for that
            // player index.
            if (!TryReadMainInventoryVectorEvidence(
                    candidate.PlayerDataPointers[i],
                    candidate.InventoriesVectorOffset,
                    out var currentMainInventory,
                    out var mainInventoryStatus) ||
                !StrictInventoryChainResolver.VectorHeadersMatch(
                    currentMainInventory.Vector,
                    candidate.InventoryVectors[i]) ||
                currentMainInventory.MainEntry.InventoryPointer != candidate.MainInventoryPointers[i])
            {
                status = $"stale: P{candidate.MappedPlayers[i]} main-inventory vector changed during inventory traversal";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Produces count identical unresolved entries so the result still lines up index-for-index
    /// with the player-data pointers.
    /// </summary>
    private static IReadOnlyList<InventoryOwnerEvidence> UnresolvedInventoryOwners(
        int count,
        string status) =>
        Enumerable.Range(0, count)
            .Select(_ => InventoryOwnerEvidence.Unresolved(status))
            .ToArray();

    /// <summary>
    /// Validates the inventory vector first, then compares the chosen main pointer with
    /// expectedFirstMainInventory. Passing nint.Zero skips that comparison. ReadMainInventory then
    /// re-reads the header on its own instead of trusting the evidence check.
    /// </summary>
    private InventoryMainDto? TryReadMainInventory(
        nint playerData,
        int inventoriesVectorOffset,
        nint expectedFirstMainInventory,
        ComponentIndexCache componentCache,
        out string status)
    {
        status = "main inventory was not readable";
        var vectorValid = TryReadMainInventoryVectorEvidence(
            playerData,
            inventoriesVectorOffset,
            out var stableEvidence,
            out status);
        if (!vectorValid)
            return null;

        if (expectedFirstMainInventory != nint.Zero &&
            stableEvidence.MainEntry.InventoryPointer != expectedFirstMainInventory)
        {
            status = "main inventory pointer disagreed with the strict player-chain evidence";
            return null;
        }

        return ReadMainInventory(
            stableEvidence.MainEntry,
            componentCache,
            out status);
    }

    /// <summary>
    /// The vector offset must be a multiple of 8 between 0 and 0x2000. The vector holds at most 50
    /// entries of InventoryArrayStructSize bytes, and the whole array is read in one exact read.
    /// Entries that fail to parse are ignored, and exactly one entry with InventoryId 1 must
    /// remain. Its 512-byte header must describe a 12x5 grid with 0 to 120 item pointers. On
    /// failure evidence is null, so callers may use it only after a true result.
    /// </summary>
    private bool TryReadMainInventoryVectorEvidence(
        nint playerData,
        int inventoriesVectorOffset,
        out StrictMainInventoryVectorEvidence evidence,
        out string status)
    {
        evidence = null!;
        status = "main inventory was not readable";

        if (inventoriesVectorOffset is < 0 or > 0x2000 ||
            inventoriesVectorOffset % 8 != 0 ||
            !_reader.TryReadBytesPartial(
                playerData + inventoriesVectorOffset,
                24,
                out var vectorBytes,
                out _) ||
            vectorBytes.Length < 24)
            return false;

        if (!GameHelperInventoryOffsets.TryParseStdVectorHeader(
                vectorBytes,
                GameHelperInventoryOffsets.InventoryArrayStructSize,
                50,
                out var vector) ||
            vector.Count is < 0 or > 50 ||
            !vector.First.ToInt64().IsPlausibleUserPointer() ||
            !vector.Last.ToInt64().IsPlausibleUserPointer() ||
            !vector.End.ToInt64().IsPlausibleUserPointer())
        {
            status = "player inventory vector failed structural validation";
            return false;
        }

        // For example, 3 entries need 3*InventoryArrayStructSize bytes. checked makes an overflow
        // throw rather than wrap into a wrong read length.
        var arrayLength = checked(vector.Count * GameHelperInventoryOffsets.InventoryArrayStructSize);
        if (!_reader.TryReadBytesExact(vector.First, arrayLength, out var arrayBytes))
        {
            status = "player inventory array was not readable";
            return false;
        }

        var mainEntries = new List<ServerInventoryArrayEntry>();
        for (var i = 0; i < vector.Count; i++)
        {
            var offset = i * GameHelperInventoryOffsets.InventoryArrayStructSize;
            if (ServerInventoryReader.TryParseInventoryArrayEntry(
                    arrayBytes.AsSpan(offset, GameHelperInventoryOffsets.InventoryArrayStructSize),
                    out var entry) &&
                entry.InventoryId == 1)
                mainEntries.Add(entry);
        }
        // Zero matches and several matches fail alike, so an ambiguous main inventory is never
        // picked.
        if (mainEntries.Count != 1)
        {
            status = $"expected one main inventory entry, found {mainEntries.Count}";
            return false;
        }
        var main = mainEntries[0];

        if (!_reader.TryReadBytesPartial(
                main.InventoryPointer,
                512,
                out var header,
                out _) ||
            header.Length < 512 ||
            !ServerInventoryReader.TryDiscoverInventoryHeader(
                header,
                out var inventoryHeader,
                out _) ||
            inventoryHeader.Width != 12 ||
            inventoryHeader.Height != 5 ||
            inventoryHeader.ItemPointerVector.Count is < 0 or > 12 * 5 * 2 ||
            inventoryHeader.ItemPointerVector.Count > 0 &&
                (!inventoryHeader.ItemPointerVector.First.ToInt64().IsPlausibleUserPointer() ||
                 !inventoryHeader.ItemPointerVector.Last.ToInt64().IsPlausibleUserPointer() ||
                 !inventoryHeader.ItemPointerVector.End.ToInt64().IsPlausibleUserPointer()))
        {
            status = "main inventory entry was not a validated 12x5 backpack";
            return false;
        }

        evidence = new StrictMainInventoryVectorEvidence(
            vector,
            main);
        status = "validated unique ID-1 12x5 main inventory";
        return true;
    }

    /// <summary>
    /// Re-reads and re-checks the header, then reads the item-pointer array. Zero slots are skipped
    /// without marking the result partial. Any other slot that fails to read, to decode, to point
    /// at an entity, or to fit in the grid sets complete to false and is dropped. Bounds need Start
    /// ≥ 0, End &gt; Start and End ≤ Width/Height: an item at StartX 10 with EndX 12 fits, but EndX
    /// 13 is rejected.
    /// </summary>
    private InventoryMainDto? ReadMainInventory(
        ServerInventoryArrayEntry entry,
        ComponentIndexCache componentCache,
        out string status)
    {
        status = "main inventory header was not readable";
        if (!_reader.TryReadBytesPartial(entry.InventoryPointer, 512, out var header, out _) ||
            header.Length < 512 ||
            !ServerInventoryReader.TryDiscoverInventoryHeader(header, out var inventoryHeader, out _) ||
            inventoryHeader.Width != 12 ||
            inventoryHeader.Height != 5 ||
            inventoryHeader.ItemPointerVector.Count is < 0 or > 12 * 5 * 2)
            return null;

        var items = new List<ServerInventoryItemEntry>();
        var complete = true;
        if (inventoryHeader.ItemPointerVector.Count > 0)
        {
            if (!inventoryHeader.ItemPointerVector.First.ToInt64().IsPlausibleUserPointer() ||
                !inventoryHeader.ItemPointerVector.Last.ToInt64().IsPlausibleUserPointer() ||
                !_reader.TryReadBytesExact(
                    inventoryHeader.ItemPointerVector.First,
                    inventoryHeader.ItemPointerVector.Count * 8,
                    out var pointerBytes))
            {
                status = "main inventory item-pointer vector was not readable";
                return null;
            }

            // The loop limit means only whole 8-byte slots are read.
            for (var offset = 0; offset <= pointerBytes.Length - 8; offset += 8)
            {
                var entryPointer = BitConverter.ToInt64(pointerBytes, offset);
                if (entryPointer == 0) continue;
                if (!entryPointer.IsPlausibleUserPointer() ||
                    !_reader.TryReadBytesPartial(
                        (nint)entryPointer,
                        GameHelperInventoryOffsets.ItemEntryMinimumReadLength,
                        out var entryBytes,
                        out _) ||
                    entryBytes.Length < GameHelperInventoryOffsets.ItemEntryMinimumReadLength ||
                    !ServerInventoryReader.TryDiscoverInventoryItemEntry(
                        entryBytes,
                        out var candidate,
                        out var itemLayout) ||
                    (!candidate.ItemEntityPointer.ToInt64().IsPlausibleUserPointer() ||
                     candidate.StartX < 0 || candidate.StartY < 0 ||
                     candidate.EndX <= candidate.StartX || candidate.EndY <= candidate.StartY ||
                     candidate.EndX > inventoryHeader.Width || candidate.EndY > inventoryHeader.Height))
                {
                    complete = false;
                    continue;
                }

                var path = ServerInventoryReader.ReadEntityPath(
                    _reader,
                    candidate.ItemEntityPointer);
                // An entity whose metadata path is empty or lacks "/Items/" is treated as an
                // undecodable slot, not as a real item.
                if (string.IsNullOrWhiteSpace(path) ||
                    !path.Contains("/Items/", StringComparison.OrdinalIgnoreCase))
                {
                    complete = false;
                    continue;
                }

                // The catalog name is preferred, and ShortName of the path is used when the
                // catalog has none.
                var catalogName = ItemNameCatalog.Default.Resolve(path);
                items.Add(candidate with
                {
                    InventoryItemPointer = (nint)entryPointer,
                    MetadataPath = path,
                    DisplayName = string.IsNullOrWhiteSpace(catalogName)
                        ? ShortName(path)
                        : catalogName,
                    Layout = itemLayout
                });
            }
        }

        // Entries are deduplicated by entity before the per-item reads. An item whose read threw
        // (null) marks the inventory partial and is dropped. The rest are sorted by row (Y), then
        // by column (X).
        var inventoryItems = ServerInventoryReader
            .DeduplicateItemsByEntity(items)
            .Select(candidate => ReadInventoryItem(candidate, componentCache))
            .ToArray();
        if (inventoryItems.Any(static item => item is null))
            complete = false;
        var orderedItems = inventoryItems
            .Where(static item => item is not null)
            .Select(static item => item!)
            .OrderBy(static item => item.Y)
            .ThenBy(static item => item.X)
            .ToArray();
        // The header is read once more after item traversal. If it is unreadable, or
        // InventoryHeadersMatch reports a change, a stale status replaces the complete/partial
        // message. The DTO is still returned, with complete set to false.
        string? staleMainInventory = null;
        if (!_reader.TryReadBytesPartial(
                entry.InventoryPointer,
                512,
                out var latestHeaderBytes,
                out _) ||
            latestHeaderBytes.Length < 512 ||
            !ServerInventoryReader.TryDiscoverInventoryHeader(
                latestHeaderBytes,
                out var latestHeader,
                out _))
        {
            complete = false;
            staleMainInventory =
                "stale: main inventory header was unreadable after item traversal";
        }
        else if (!InventoryFeedDecoder.InventoryHeadersMatch(inventoryHeader, latestHeader))
        {
            complete = false;
            staleMainInventory =
                "stale: main inventory header or server request counter changed during item traversal";
        }
        status = staleMainInventory ?? (complete
            ? $"complete 12x5 main inventory with {orderedItems.Length} item(s)"
            : $"partial 12x5 main inventory with {orderedItems.Length} decoded item(s)");
        // The DTO carries the header values read before traversal, not the latest re-read.
        return new InventoryMainDto(
            entry.InventoryId,
            Hex(entry.InventoryPointer),
            inventoryHeader.Width,
            inventoryHeader.Height,
            inventoryHeader.ServerRequestCounter,
            inventoryHeader.ItemPointerVector.Count,
            orderedItems.Length,
            complete,
            orderedItems);
    }

    /// <summary>
    /// Builds one item DTO from the entity's stack and mods components. Any exception makes the
    /// whole item null, which the caller counts as a partial inventory.
    /// </summary>
    private InventoryFeedItemDto? ReadInventoryItem(
        ServerInventoryItemEntry item,
        ComponentIndexCache componentCache)
    {
        try
        {
            // BeginScan runs before both component lookups so cached state from the previous item
            // is not reused for this entity.
            componentCache.BeginScan();
            var stackComponent = AreaEntityListReader.ResolveComponentByName(
                _reader,
                item.ItemEntityPointer,
                GameHelperInventoryOffsets.StackComponentTypeName,
                item.MetadataPath,
                componentCache);
            var modsComponent = AreaEntityListReader.ResolveComponentByName(
                _reader,
                item.ItemEntityPointer,
                GameHelperInventoryOffsets.ModsComponentTypeName,
                item.MetadataPath,
                componentCache);
            // Vtable addresses are the process base plus fixed RVAs. They are handed to the
            // ServerInventoryReader fallback readers.
            var processBase = _process.BaseAddress.ToInt64();
            nint stackVtable = (nint)(processBase + GameHelperInventoryOffsets.StackComponentVtableRva);
            nint modsVtable = (nint)(processBase + GameHelperInventoryOffsets.ModsComponentVtableRva);
            int? count = ServerInventoryReader.ReadStackSize(
                _reader,
                item.ItemEntityPointer,
                stackVtable);
            // ReadStackSize comes first. If it is missing or outside 1..999999 and a stack
            // component exists, the size field of that component is used when it lies in that
            // range. For example, 0 from ReadStackSize and 20 in the component gives 20. Any value
            // still out of range becomes null.
            if (count is null or < 1 or > 999999 &&
                stackComponent != nint.Zero &&
                _reader.TryReadInt32(
                    stackComponent + GameHelperInventoryOffsets.StackComponentSizeOffset,
                    out var exactSize) &&
                exactSize is >= 1 and <= 999999)
            {
                count = exactSize;
            }
            if (count is < 1 or > 999999)
                count = null;

            // An in-range 0..3 value from the mods component wins. Otherwise ReadRarity through
            // the vtable is converted with RawFromRarity. A normalized rarity is produced only
            // when the raw value is not null.
            int? rarityRaw = null;
            if (modsComponent != nint.Zero &&
                _reader.TryReadInt32(
                    modsComponent + GameHelperInventoryOffsets.ModsComponentRarityOffset,
                    out var exactRarity) &&
                exactRarity is >= 0 and <= 3)
                rarityRaw = exactRarity;
            rarityRaw ??= InventoryFeedDecoder.RawFromRarity(
                ServerInventoryReader.ReadRarity(
                    _reader,
                    item.ItemEntityPointer,
                    modsVtable));

            // Reads a single byte at offset 144 of the mods component. When TryDecodeBooleanByte
            // rejects it, identified stays null instead of false.
            bool? identified = null;
            if (modsComponent != nint.Zero &&
                _reader.TryReadBytesPartial(
                    modsComponent + 144,
                    1,
                    out var identifiedByte,
                    out _) &&
                identifiedByte.Length == 1 &&
                InventoryFeedDecoder.TryDecodeBooleanByte(
                    identifiedByte[0],
                    out var value))
            {
                identified = value;
            }

            // The mod count is read only when ClassifyKind returns a kind and a mods component was
            // found. Otherwise it stays null.
            var kind = InventoryFeedDecoder.ClassifyKind(item.MetadataPath);
            var modCount = kind is not null && modsComponent != nint.Zero
                ? ReadExplicitModCount(modsComponent)
                : null;
            // BaseId falls back to ShortName. The account-bound field is either true or null and
            // is never false.
            return new InventoryFeedItemDto(
                Hex(item.ItemEntityPointer),
                Hex(item.InventoryItemPointer),
                item.MetadataPath,
                LootMetadata.BaseId(item.MetadataPath) ??
                    ShortName(item.MetadataPath),
                string.IsNullOrWhiteSpace(item.DisplayName)
                    ? ShortName(item.MetadataPath)
                    : item.DisplayName,
                item.StartX,
                item.StartY,
                item.EndX,
                item.EndY,
                count,
                rarityRaw,
                rarityRaw is null
                    ? null
                    : InventoryFeedDecoder.NormalizeRarity(rarityRaw.Value),
                identified,
                modCount,
                kind,
                ValmeRio.Shared.AccountBoundItemCatalog.IsAlwaysBound(item.MetadataPath)
                    ? true
                    : null,
                ReadNormalStackCapacity(stackComponent, count));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads 16 bytes at offset 184 of the mods component and lets TryDecodeExplicitModVector
    /// produce the count. A short read or a failed decode gives null.
    /// </summary>
    private int? ReadExplicitModCount(
        nint modsComponent)
    {
        if (!_reader.TryReadBytesPartial(
                modsComponent + 184,
                16,
                out var vectorBytes,
                out _) ||
            vectorBytes.Length < 16 ||
            !InventoryFeedDecoder.TryDecodeExplicitModVector(
                vectorBytes,
                out var explicitModCount))
            return null;

        return explicitModCount == 0 ? (int?)0 : explicitModCount;
    }

    /// <summary>
    /// Runs only when StackComponentSizeOffset is 24, because it reads offsets 24 and 16 directly.
    /// The size at +24 must equal count, which ties the component to the count already chosen. The
    /// pointer at +16 must be plausible. Up to 44 bytes read from that pointer go to
    /// ReadBackpackMaximum, and every failed step returns null.
    /// </summary>
    private int? ReadNormalStackCapacity(
        nint component,
        int? count)
    {
        byte[] bytes = [];
        if (_reader is null ||
            component == nint.Zero ||
            count is not > 0 ||
            GameHelperInventoryOffsets.StackComponentSizeOffset != 24 ||
            !_reader.TryReadInt32(
                component + 24,
                out var stackSize) ||
            stackSize != count.Value ||
            !_reader.TryReadBytesPartial(
                component + 16,
                8,
                out bytes,
                out _) ||
            bytes.Length != 8)
            return null;

        var assetPointer = BitConverter.ToInt64(bytes);
        if (!assetPointer.IsPlausibleUserPointer() ||
            !_reader.TryReadBytesPartial(
                (nint)assetPointer,
                44,
                out var assetBytes,
                out _))
            return null;

        return InventoryStackCapacity.ReadBackpackMaximum(
            count,
            assetBytes);
    }

    /// <summary>
    /// Builds an anonymous diagnostics object from ServerInventoryReader.TryRead across all
    /// reported inventories. Entities are visited once each, zero pointers are skipped, and
    /// sampling stops at 250 items. Because seen grows in step with samples, uniqueItems also
    /// reports at most 250. Any exception is reported as unreadable, with its message as the
    /// status.
    /// </summary>
    private object ReadLootMetadataDiagnostics()
    {
        try
        {
            var report = ServerInventoryReader.TryRead(_reader, _ingameState);
            if (report is null)
                return new { readable = false, status = "server inventories were not readable" };

            // One cache is shared by all samples, and BeginScan is called before each quality
            // read.
            var componentCache = new ComponentIndexCache { AddressMemoActive = true };
            var samples = new List<object>();
            var seen = new HashSet<long>();
            foreach (var item in report.Inventories.SelectMany(inventory => inventory.Items))
            {
                if (item.ItemEntityPointer == nint.Zero || !seen.Add(item.ItemEntityPointer.ToInt64()))
                    continue;
                componentCache.BeginScan();
                samples.Add(new
                {
                    path = item.MetadataPath,
                    displayName = item.DisplayName,
                    baseId = LootMetadata.BaseId(item.MetadataPath),
                    category = LootMetadata.Classify(item.MetadataPath, false),
                    quality = LootMetadata.ReadQuality(_reader, item.ItemEntityPointer, item.MetadataPath, componentCache),
                    tier = (int?)null
                });
                if (samples.Count >= 250) break;
            }

            return new
            {
                readable = true,
                stashTabs = report.Inventories.Count,
                uniqueItems = seen.Count,
                samples
            };
        }
        catch (Exception ex)
        {
            return new { readable = false, status = ex.Message };
        }
    }
}
