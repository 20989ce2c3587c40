/*
 * Takes three read-only diagnostic snapshots of an attached game process and returns each one as
 * an anonymous object with a kind tag, for JSON reporting. The inventory-card snapshot reads the
 * area's entities and the player order. It builds two address-keyed alias maps from the main
 * backpacks of players 1 and 2, then passes them to allocator scans and a reverse-reference scan,
 * and decodes the allocator layout around each matching owner. The two character-select methods
 * scan prompt UI text for the configured name and extract structured row lists. The watch variant
 * first learns which row bytes change on their own, then waits for a lasting change. Each method
 * starts with EnsureAttached and turns any exception into an ok=false result instead of throwing.
 */
using System.Linq;
using System.Text.Json;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

internal sealed partial class ProbeSession
{
    /// <summary>
    /// Builds a read-only report that ties backpack items to item-card objects. It uses the shared
    /// reader and area state, and it also refreshes the fast item-card order fields as a side
    /// effect.
    /// </summary>
    public object CaptureInventoryCardDiagnostics()
    {
        try
        {
            // When attachment fails, the error object from EnsureAttached is returned as-is, so
            // callers get that shape rather than this method's own.
            var (ready, error) = EnsureAttached();
            if (!ready)
                return error!;

            if (!EnsureAreaInstance())
                return Error("IngameState resolved, but AreaInstance was not readable.", running: true);

            var entityResult = AreaEntityListReader.ReadEntities(_reader!, _areaInstance);
            var playerResolution = PlayerSlotVectorResolver.Resolve(_reader!, _areaInstance, entityResult.Entities, _pathCache);
            // One timestamp is used for both the inventory feed and the result, so the two agree.
            var observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var inventoryFeed = ReadInventoryFeed(observedAt, playerResolution);
            var identityByAddress = new Dictionary<long, InteractionPointerAlias>();
            var inventoryByAddress = new Dictionary<long, InventoryCardPointerAlias>();
            foreach (var player in inventoryFeed.Players)
            {
                // Skips players whose data is stale, any slot other than 1 or 2, and backpacks
                // whose item list was not fully read. Only complete inventories feed the maps.
                if (!player.Fresh || player.Player is not (1 or 2) ||
                    player.MainInventory is not { ItemsComplete: true })
                {
                    continue;
                }

                foreach (var item in player.MainInventory.Items)
                {
                    // Both aliases below share this candidate. The kind falls back to classifying
                    // the item's metadata path when the feed gave none.
                    var candidate = new InteractionLootCandidate(
                        item.Entity, null, item.Entity, item.BaseId, item.Name,
                        item.Kind ?? LootMetadata.Classify(item.Path), true, 0, item.X, item.Y,
                        $"P{player.Player} main backpack");
                    // Each item can be keyed twice, once by entity address and once by
                    // inventory-item address. Strings that do not parse are skipped. A repeated
                    // address overwrites the earlier entry, so the last item wins.
                    if (TryParseHexPointer(item.Entity, out var entity))
                    {
                        identityByAddress[entity] =
                            new InteractionPointerAlias(candidate, $"P{player.Player} main-backpack entity at cell ({item.X},{item.Y})");
                        inventoryByAddress[entity] = new InventoryCardPointerAlias(
                            player.Player!.Value, "entity", player.MainInventory.Pointer, item.Entity,
                            item.InventoryItem, item.X, item.Y, item.BaseId, item.Name);
                    }

                    if (TryParseHexPointer(item.InventoryItem, out var inventoryItem))
                    {
                        identityByAddress[inventoryItem] =
                            new InteractionPointerAlias(candidate, $"P{player.Player} main-backpack InventoryItemPointer at cell ({item.X},{item.Y})");
                        inventoryByAddress[inventoryItem] = new InventoryCardPointerAlias(
                            player.Player!.Value, "inventory-item", player.MainInventory.Pointer, item.Entity,
                            item.InventoryItem, item.X, item.Y, item.BaseId, item.Name);
                    }
                }
            }

            // Discovery state is tied to one area instance and is reset when the area changes,
            // before any scan runs.
            if (_interactionItemCardArea != _areaInstance)
            {
                ResetInteractionItemCardDiscovery();
                _interactionItemCardArea = _areaInstance;
            }

            // The order counts as reliable only when the resolver reports reliability and at least
            // the configured number of players was found. Only the first two ordered players are
            // kept.
            _fastItemCardOrderReliable = playerResolution.IsReliable && playerResolution.OrderedPlayers.Count >= _options.ExpectedPlayerCount;
            _fastItemCardOrderSource = playerResolution.Source;
            _fastItemCardOrderedPlayers = playerResolution.OrderedPlayers.Take(2).ToArray();

            var inventoryMap = ScanInventoryAllocatorCardObjects(inventoryByAddress, _fastItemCardOrderedPlayers);
            var broadMap = ScanAllocatorItemCardObjects(identityByAddress);
            var reverse = ScanReverseLootReferences(identityByAddress);
            // Keeps only reverse references whose field offset within the owner is
            // CardSelectedItemOffset and whose owner string parses as a pointer.
            var sharedCells = reverse.References
                .Where(reference => reference.OwnerOffset == CardSelectedItemOffset &&
                    TryParseHexPointer(reference.Owner, out _))
                .Select(reference =>
                {
                    // The owner was already checked by the filter above, so this parse succeeds.
                    // The referenced pointer is parsed again for the exact-link comparison.
                    TryParseHexPointer(reference.Owner, out var ownerAddress);
                    TryParseHexPointer(reference.Pointer, out var referencedPointer);
                    _reader!.TryReadInt64((nint)(ownerAddress + CardOwnerItemOffset), out var ownerItemPointer);
                    var ownerItemPointerValid = ProcessMemoryReaderExtensions.IsPlausibleUserPointer(ownerItemPointer);
                    // ownerItemBase stays 0 unless the owner's item pointer looks like a plausible
                    // user-mode address.
                    long ownerItemBase = 0;
                    if (ownerItemPointerValid)
                        _reader.TryReadInt64((nint)(ownerItemPointer + InventoryFeedDecoder.OwnerEntityOffset), out ownerItemBase);
                    _reader.TryReadInt64((nint)(ownerAddress + CardSelectedItemOffset), out var ownerDirectPointer);
                    // Example: owner 0x7F0012345678 gives slotBase 0x7F0012000000 (32 MiB aligned)
                    // and metadata offset 0x7F0012340000 (64 KiB aligned).
                    var ownerSlotBase = ownerAddress & ~0x1FFFFFFL;
                    var ownerMetadataOffset = ownerAddress & ~0xFFFFL;
                    // The gap between the two aligned addresses divided by 0x10000 is always 0 to
                    // 511. For the example above it is 0x34, which is 52.
                    var ownerSlotIndex = checked((int)((ownerMetadataOffset - ownerSlotBase) / 0x10000));
                    // For index 52 the record lies at slotBase + 55 * 0x60, which is slotBase +
                    // 0x14A0.
                    var ownerMetadataRecord = ownerSlotBase + (ownerSlotIndex + 3L) * 0x60;
                    _reader.TryReadInt64((nint)(ownerSlotBase + 0x20), out var ownerNextLink);
                    _reader.TryReadInt64((nint)(ownerMetadataRecord + 0x28), out var ownerCellStride);
                    _reader.TryReadInt64((nint)(ownerMetadataRecord + 0x30), out var ownerMetadataBase);
                    // The stride is trusted only when it falls between 0x100 and 0x4000 and the
                    // record's base field equals the 64 KiB-aligned address. Otherwise no cell is
                    // derived.
                    var ownerStrideNonZero = ownerCellStride is >= 0x100 and <= 0x4000 && ownerMetadataBase == ownerMetadataOffset;
                    // Rounds the owner's offset down to a multiple of the stride. Offset 0x5678
                    // with stride 0x400 gives the cell metadata+0x5400, so the owner lies 0x278
                    // into it.
                    var ownerCell = ownerStrideNonZero
                        ? ownerMetadataOffset + ((ownerAddress - ownerMetadataOffset) / ownerCellStride * ownerCellStride)
                        : 0;
                    // -1 marks owners whose cell could not be derived. The filter below then drops
                    // them, because their offset cannot equal CardSubobjectOffset.
                    var ownerOffset = ownerCell == 0 ? -1 : checked((int)(ownerAddress - ownerCell));
                    // After projection, sharedCells keeps only cards whose selected-item field
                    // points exactly at the referenced pointer. The card must also map to player 1
                    // or 2 and have the expected slot size and subobject offset.
                    return new
                    {
                        reference.Owner,
                        reference.OwnerVtableRva,
                        Cell = Hex((nint)ownerCell),
                        subobjectOffset = ownerOffset,
                        reference.Pointer,
                        reference.PointerKind,
                        reference.BaseId,
                        reference.Name,
                        exactSelectedItemLink = ownerDirectPointer == referencedPointer,
                        ownerItemPointer = Hex((nint)ownerItemPointer),
                        ownerItemBase = Hex((nint)ownerItemBase),
                        player = ResolveItemCardPlayer(ownerAddress),
                        promptUiChain = ReadPromptUiChain((nint)ownerAddress),
                        allocator = new
                        {
                            slotBase = Hex((nint)ownerSlotBase),
                            metadataBase = Hex((nint)ownerMetadataOffset),
                            slotIndex = ownerSlotIndex,
                            nextLink = $"0x{ownerNextLink:X}",
                            metadataRecord = Hex((nint)ownerMetadataRecord),
                            slotSize = $"0x{ownerCellStride:X}",
                            slotSizeBytes = ownerCellStride,
                            metadataBaseValue = Hex((nint)ownerMetadataBase),
                            metadataBaseMatches = ownerMetadataBase == ownerMetadataOffset
                        }
                    };
                })
                .Where(card => card.exactSelectedItemLink && card.player is 1 or 2 &&
                    card.allocator.slotSizeBytes == CardSlotSize && card.subobjectOffset == CardSubobjectOffset)
                .ToArray();

            // Lists broad-scan objects that have a base id. The prompt UI chain is read only when
            // the object address parses, otherwise it is empty.
            var fiftySix = broadMap.Objects
                .Where(item => !string.IsNullOrWhiteSpace(item.BaseId))
                .Select(item =>
                {
                    IReadOnlyList<InteractionPromptUiNode> promptUiChain = TryParseHexPointer(item.Object, out var address)
                        ? ReadPromptUiChain((nint)address)
                        : Array.Empty<InteractionPromptUiNode>();
                    return new
                    {
                        item.Object,
                        item.SelectedItem,
                        item.Player,
                        promptUiChain
                    };
                })
                .ToArray();

            // The sequence counter goes up once per call on both the success path and the
            // exception path, so reports can be ordered.
            return new
            {
                kind = "inventory-card-diag",
                ok = inventoryFeed.Ok,
                running = true,
                observedAtMilliseconds = observedAt,
                sequence = ++_interactionSequence,
                process = ProcessDto.From(_process!),
                areaInstance = Hex(_areaInstance),
                playerVectorReliable = playerResolution.IsReliable,
                playerVectorSource = playerResolution.Source,
                inventoryFeed,
                identityPointerCount = identityByAddress.Count,
                inventoryPointerCount = inventoryByAddress.Count,
                sharedCells,
                inventoryMap,
                broadMap,
                reverse,
                fiftySix,
                readOnly = true,
                click = false
            };
        }
        catch (Exception ex)
        {
            // running reflects only whether a reader exists, so a fault after attachment still
            // reports true.
            return new
            {
                kind = "inventory-card-diag",
                ok = false,
                running = _reader is not null,
                observedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sequence = ++_interactionSequence,
                processId = _process?.ProcessId ?? _options.Pid,
                error = ex.Message,
                errorType = ex.GetType().Name,
                readOnly = true,
                click = false
            };
        }
    }

    /// <summary>
    /// Scans prompt UI memory for the configured character name and reports the raw findings, the
    /// extracted row lists and their flags.
    /// </summary>
    public object CaptureCharacterSelectDiagnostics()
    {
        try
        {
            var (ready, error) = EnsureAttached();
            if (!ready)
                return error!;

            // The name is assumed to be configured. If it is null, the failure is reported through
            // the catch block.
            var target = _options.CharacterSelectName!;
            var report = ScanPromptUiCandidates(target);
            var structuredLists = CharacterSelectListExtractor.Extract(report.RelatedTexts, target);
            var flags = ReadCharacterSelectFlags(structuredLists);
            // ok requires at least one text buffer and at least one extracted list.
            return new
            {
                kind = "character-select-diag",
                ok = report.TextBuffers.Count > 0 && structuredLists.Count > 0,
                running = true,
                observedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                process = ProcessDto.From(_process!),
                ingameState = Hex(_ingameState),
                selection = _ingameStateSelection,
                target,
                report = new
                {
                    promptText = report.PromptText,
                    regions = report.RegionCount,
                    bytesRead = report.BytesRead,
                    elapsedMs = report.ElapsedMs,
                    textBuffers = report.TextBuffers,
                    stringObjects = report.StringObjects,
                    candidates = report.Candidates,
                    rowReferences = report.RowReferences,
                    cardVectors = report.CardVectors,
                    relatedTextCount = report.RelatedTexts.Count,
                    structuredLists,
                    flags
                },
                readOnly = true,
                click = false
            };
        }
        catch (Exception ex)
        {
            return new
            {
                kind = "character-select-diag",
                ok = false,
                running = _reader is not null,
                observedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                processId = _process?.ProcessId ?? _options.Pid,
                target = _options.CharacterSelectName,
                error = ex.Message,
                errorType = ex.GetType().Name,
                readOnly = true,
                click = false
            };
        }
    }

    /// <summary>
    /// Watches the character rows for a selection change. It first learns which bytes change by
    /// themselves, then polls for up to two minutes and reports the first lasting change outside
    /// those bytes.
    /// </summary>
    public object CaptureCharacterSelectSelectionChange()
    {
        try
        {
            var (ready, error) = EnsureAttached();
            if (!ready)
                return error!;

            var target = _options.CharacterSelectName!;
            var report = ScanPromptUiCandidates(target);
            var structuredLists = CharacterSelectListExtractor.Extract(report.RelatedTexts, target);
            // Rows are keyed by the parsed owner address. For a duplicated owner the first
            // list/card pair is kept, and owners that parse to zero or less are dropped.
            var rows = structuredLists
                .SelectMany(list => list.Cards.Select(card => (list: list.List, card)))
                .GroupBy(item => ParseHex(item.card.Owner))
                .Where(group => group.Key > 0)
                .ToDictionary(group => group.Key, group => group.First());
            if (rows.Count == 0)
                return new { kind = "character-select-watch", ok = false, target, error = "No character row records were resolved.", readOnly = true, click = false };

            // Holds, for each row, the offsets seen changing while idle. Later diffs ignore them
            // as noise.
            var changedOffsets = rows.Keys.ToDictionary(owner => owner, _ => new HashSet<int>());
            var previous = ReadCharacterSelectRowBytes(rows);
            // Twenty reads at 50 ms intervals, about one second, compare each sample with the
            // previous one. Any differing offset is recorded as noise.
            for (var i = 0; i < 20; i++)
            {
                Thread.Sleep(50);
                var next = ReadCharacterSelectRowBytes(rows);
                foreach (var (owner, bytes) in next)
                {
                    if (!previous.TryGetValue(owner, out var old))
                        continue;
                    // Only the overlapping length is compared, so a shorter reread never indexes
                    // past either buffer.
                    for (var offset = 0; offset < Math.Min(old.Length, bytes.Length); offset++)
                        if (old[offset] != bytes[offset])
                            changedOffsets[owner].Add(offset);
                }
                previous = next;
            }

            // The baseline is taken after learning, so later diffs measure change since the watch
            // became ready.
            var baseline = ReadCharacterSelectRowBytes(rows);
            // This stderr line signals that the watch is armed. The flush makes it appear at once
            // for whoever is waiting to change the selection.
            Console.Error.WriteLine($"CHARACTER_SELECT_WATCH_READY pid={_process!.ProcessId} rows={baseline.Count} target={target}");
            Console.Error.Flush();
            var deadline = DateTimeOffset.UtcNow.AddMinutes(2);
            while (DateTimeOffset.UtcNow < deadline)
            {
                Thread.Sleep(50);
                var current = ReadCharacterSelectRowBytes(rows);
                var changedDuringPoll = false;
                foreach (var (owner, bytes) in current)
                {
                    if (!baseline.TryGetValue(owner, out var old))
                        continue;
                    for (var offset = 0; offset < Math.Min(old.Length, bytes.Length); offset++)
                    {
                        // Any single non-noise difference in any row is enough to stop scanning
                        // this poll and go on to confirm it.
                        if (old[offset] == bytes[offset] || changedOffsets[owner].Contains(offset))
                            continue;
                        changedDuringPoll = true;
                        break;
                    }
                    if (changedDuringPoll)
                        break;
                }

                if (!changedDuringPoll)
                    continue;

                // The 250 ms wait and fresh read make the diff reflect a settled state. If the
                // change has reverted by then, no row changes result and polling continues against
                // the same baseline.
                Thread.Sleep(250);
                var next = ReadCharacterSelectRowBytes(rows);
                var rowChanges = new List<CharacterSelectRowDiffDto>();
                foreach (var (owner, bytes) in next)
                {
                    if (!baseline.TryGetValue(owner, out var old))
                        continue;
                    var byteChanges = new List<CharacterSelectByteDiffDto>();
                    for (var offset = 0; offset < Math.Min(old.Length, bytes.Length); offset++)
                    {
                        if (old[offset] == bytes[offset] || changedOffsets[owner].Contains(offset))
                            continue;
                        // At most 512 byte changes are kept per row. Offsets are shifted by
                        // CharacterRowWindowBefore, so the buffer index equal to that constant is
                        // reported as 0.
                        if (byteChanges.Count < 512)
                            byteChanges.Add(new CharacterSelectByteDiffDto(offset - CharacterRowWindowBefore, old[offset], bytes[offset]));
                    }
                    if (byteChanges.Count == 0)
                        continue;
                    var row = rows[owner];
                    rowChanges.Add(new CharacterSelectRowDiffDto(row.list, row.card.Index, row.card.Name, row.card.Owner, byteChanges));
                }

                if (rowChanges.Count == 0)
                    continue;

                // allowedObservationOnlyOffsets is the total number of noise offsets across all
                // rows. Those offsets were left out of the changes.
                return new
                {
                    kind = "character-select-watch",
                    ok = true,
                    running = true,
                    observedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    process = ProcessDto.From(_process!),
                    target,
                    rows = baseline.Count,
                    allowedObservationOnlyOffsets = changedOffsets.Sum(entry => entry.Value.Count),
                    changes = rowChanges,
                    readOnly = true,
                    click = false
                };
            }

            // Reached when the deadline passes without a confirmed change. The baseline row count
            // is still reported.
            return new { kind = "character-select-watch", ok = false, running = true, target, rows = baseline.Count, error = "No persistent character-row selection change was observed within two minutes.", readOnly = true, click = false };
        }
        catch (Exception ex)
        {
            // The configured name is read directly here, so a null name shows up as a null target
            // rather than a new exception.
            return new { kind = "character-select-watch", ok = false, running = _reader is not null, target = _options.CharacterSelectName, error = ex.Message, errorType = ex.GetType().Name, readOnly = true, click = false };
        }
    }
}
