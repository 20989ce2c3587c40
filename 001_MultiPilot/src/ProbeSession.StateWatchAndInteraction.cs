/*
 * Reads another process's memory through the session's shared reader, entity cache and path cache,
 * and builds diagnostic result objects from what it finds. CaptureCharacterSelectStateChange
 * snapshots memory blocks reached from the GameState anchor. It first learns which bytes change on
 * their own during a short quiet period, then waits up to two minutes for a change outside those
 * bytes and reports the differing bytes for each block. CaptureInteraction resolves P1, collects
 * nearby loot and stash entities, and adds pointer graphs and optional scans that share one
 * pointer-alias map. ReadStashInteractionAuthorities decides for each player slot whether a stash
 * can be named as the interaction target. The two public captures call EnsureAttached first and
 * turn any exception into a not-ready result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;

internal sealed partial class ProbeSession
{
    public object CaptureCharacterSelectStateChange()
    {
        try
        {
            // When not attached, the error object from EnsureAttached is returned unchanged as the
            // whole result.
            var (ready, error) = EnsureAttached();
            if (!ready) return error!;

            // A missing anchor and a null resolved pointer both become 0, so one check covers both
            // cases.
            var gameState = FindAnchor(_scan!, "GameState")?.ResolvedPointer ?? 0;
            if (gameState == 0)
            {
                return new
                {
                    Action = "character-select-state-watch",
                    Ready = false,
                    Error = "GameState was unavailable.",
                    ReadOnly = true,
                    Synthetic = false
                };
            }

            var watch = new CharacterSelectStateWatch();
            // The initializer uses the indexer, so if _ingameState equals the GameState address,
            // the second label overwrites the first instead of throwing on a duplicate key.
            watch.roots = new()
            {
                [gameState.ToInt64()] = "GameState", [_ingameState.ToInt64()] = "IngameState candidate"
            };
            AddStructPointers(gameState, "GameState", 0x60, watch);
            // ToArray copies the matching roots first, so the loop works on a fixed list even if
            // AddStructPointers changes watch.roots while it runs.
            foreach (var root in watch.roots.Where(root => root.Value.StartsWith("GameState struct", StringComparison.OrdinalIgnoreCase)).ToArray())
                AddStructPointers(root.Key, root.Value, 0xA0, watch);
            // Noise sets are created only after the root set is final. This gives every root a
            // set, which the diff loop below relies on when it indexes watch.noise[root.Key]
            // without a check.
            watch.noise = watch.roots.Keys
                .ToDictionary(address => address, _ => new HashSet<int>());
            var baseline = watch.SnapshotRoots();

            // Takes 20 samples 50 ms apart, about one second in total. Any byte index that differs
            // between two consecutive samples is marked as noise for that root. Only the
            // overlapping length of the two snapshots is compared.
            for (var stable = 0; stable < 20; stable++)
            {
                Thread.Sleep(50);
                var sample = watch.SnapshotRoots();
                foreach (var root in sample)
                    if (baseline.TryGetValue(root.Key, out var old))
                        for (var i = 0; i < Math.Min(old.Length, root.Value.Length); i++)
                            if (old[i] != root.Value[i]) watch.noise[root.Key].Add(i);
                baseline = sample;
            }
            // A fresh baseline is taken after noise learning, so later diffs compare against the
            // settled state rather than the first snapshot.
            watch.baseline = watch.SnapshotRoots();
            // The readiness line goes to stderr and is flushed at once, so whoever is waiting can
            // see that the watch has begun before the two-minute window starts.
            Console.Error.WriteLine($"CHARACTER_SELECT_STATE_WATCH_READY pid={_process!.ProcessId} roots={watch.baseline.Count}");
            Console.Error.Flush();

            // The baseline is never advanced inside this loop, so once a change happens it stays
            // visible on every later poll until it is reported or the deadline passes.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(2);
            while (DateTimeOffset.UtcNow < deadline)
            {
                Thread.Sleep(50);
                var quickSample = watch.SnapshotRoots();
                // A cheap gate that compares every byte, noisy ones included. A change found only
                // in noise passes this gate but then yields no blocks, and the loop continues at
                // the blocks check.
                if (!quickSample.Any(pair => watch.baseline.TryGetValue(pair.Key, out var old) &&
                        Math.Min(old.Length, pair.Value.Length) is var bytes &&
                        Enumerable.Range(0, bytes).Any(index => old[index] != pair.Value[index])))
                    continue;
                // The extra 250 ms wait lets a change settle before the full sample is diffed.
                Thread.Sleep(250);
                var sample = watch.SnapshotRoots();
                var blocks = new List<CharacterSelectStateBlockDiffDto>();
                foreach (var root in sample)
                {
                    if (!watch.baseline.TryGetValue(root.Key, out var old)) continue;
                    var bytes = new List<CharacterSelectByteDiffDto>();
                    for (var i = 0; i < Math.Min(old.Length, root.Value.Length); i++)
                    {
                        // Bytes that are equal or were learned as noise are dropped. For example,
                        // a noisy index 8 is ignored even if it changed, while index 16 going from
                        // 0 to 1 is kept as (16, 0, 1).
                        if (old[i] == root.Value[i] || watch.noise[root.Key].Contains(i)) continue;
                        // At most 512 diffs are stored per block, but the scan still runs to the
                        // end of the block.
                        if (bytes.Count < 512) bytes.Add(new CharacterSelectByteDiffDto(i, old[i], root.Value[i]));
                    }
                    // A block is reported only when it has at least one non-noise diff, and it is
                    // labelled with the name that root was given when it was registered.
                    if (bytes.Count > 0) blocks.Add(new CharacterSelectStateBlockDiffDto(watch.roots[root.Key], Hex((nint)root.Key), bytes));
                }
                if (blocks.Count == 0) continue;
                return new
                {
                    Action = "character-select-state-watch",
                    Ready = true,
                    Process = ProcessDto.From(_process),
                    BaselineRoots = watch.baseline.Count,
                    NoisyBytes = watch.noise.Sum(pair => pair.Value.Count),
                    Blocks = blocks,
                    ReadOnly = true,
                    Synthetic = false
                };
            }
            // This is reached only when the deadline passes without any poll producing a non-empty
            // block list.
            return new
            {
                Action = "character-select-state-watch",
                Ready = false,
                Error = "No stable GameState/UI change was observed.",
                ReadOnly = true,
                Synthetic = false
            };
        }
        catch (Exception ex) { return new { Action = "character-select-state-watch", Ready = false, Error = ex.Message, Exception = ex.GetType().Name, ReadOnly = true, Synthetic = false }; }
    }


    /// <summary>
    /// Removes an optional "0x" or "0X" prefix and parses the rest as invariant-culture hex, so
    /// "0x1A" gives 26. Empty or invalid text gives 0, and a value with the top bit set, such as
    /// "FFFFFFFFFFFFFFFF", parses to -1, so callers must treat anything at or below 0 as unusable.
    /// </summary>
    private static long ParseHex(string value)
    {
        var text = value.AsSpan();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        return long.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0;
    }



    /// <summary>
    /// For each card in every list, reads one byte at the card owner's address plus 456. Only cards
    /// whose byte is nonzero produce a selection. Cards with an owner of 0 or less, or an
    /// unreadable byte, are skipped without any error.
    /// </summary>
    private IReadOnlyList<CharacterSelectSelectionDto> ReadCharacterSelectFlags(IReadOnlyList<CharacterSelectListDto> lists)
    {
        var selections = new List<CharacterSelectSelectionDto>();
        foreach (var list in lists)
            foreach (var card in list.Cards)
            {
                var owner = ParseHex(card.Owner);
                if (owner <= 0 || !_reader!.TryRead<byte>((nint)(owner + 456), out var selected) || selected == 0)
                    continue;
                selections.Add(new CharacterSelectSelectionDto(list.List, card.Index, card.Name, card.Owner, 456, selected));
            }
        return selections;
    }


    public object CaptureInteraction()
    {
        try
        {
            var (ready, error) = EnsureAttached();
            if (!ready) return error!;
            // The area instance has to be readable before the usable area entity list and
            // _areaInstance are used below.
            if (!EnsureAreaInstance())
                return Error("IngameState resolved, but AreaInstance was not readable.", true);

            var areaEntities = _usableAreaEntities!;
            // The resolver returns players in slot order, and the code below treats index 0 as P1.
            var playerSlots = PlayerSlotVectorResolver.Resolve(
                _reader!, _areaInstance, areaEntities.Entities, _pathCache!);
            // Every not-ready tick still increments _interactionSequence, so sequence numbers keep
            // rising even when a capture fails.
            object NotReady(string error) => new
            {
                Action = "interaction",
                Ready = false,
                ReadOnly = true,
                TickMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                TickSequence = ++_interactionSequence,
                AreaInstance = Hex(_areaInstance),
                Synthetic = false,
                PlayerOrigin = playerSlots.Source,
                Error = error
            };
            // Both checks are needed before indexing OrderedPlayers[0]. A reliable but empty
            // resolution would otherwise throw.
            if (!playerSlots.IsReliable || playerSlots.OrderedPlayers.Count == 0)
                return NotReady("P1 could not be resolved safely.");

            var player = playerSlots.OrderedPlayers[0];
            var playerEntityId = MonsterEntityReader.ReadId(_reader!, player);
            var playerPath = _pathCache!.GetOrRead(_reader!, player, playerEntityId);
            _cache!.BeginScan();
            // Without P1's position every distance would be measured from the map origin.
            if (!MonsterEntityReader.TryReadGridPosition(_reader!, player, out var playerX, out var playerY, playerPath, _cache))
                return NotReady("P1 position could not be read.");
            // The success flag is ignored here, so world coordinates are reported even when this
            // read fails. Only the grid position above is required.
            MonsterEntityReader.TryReadWorldPosition(_reader!, player, out var playerWorldX, out var playerWorldY, out var playerWorldZ, playerPath, _cache);
            var pointerAliases = new Dictionary<long, InteractionPointerAlias>();
            var candidates = new List<InteractionLootCandidate>();

            // Distinct stops a repeated pointer from producing two candidates. The MaxEntities cap
            // counts kept candidates, not scanned entities, so far or non-loot entities do not use
            // it up.
            foreach (var entity in areaEntities.Entities.Distinct())
            {
                if (candidates.Count >= _options.MaxEntities)
                    break;
                try
                {
                    _cache.BeginScan();
                    var read = MonsterEntityReader.Read(_reader!, entity, _cache, _pathCache);
                    if (!read.HasPosition) continue;
                    var distance = Distance(playerX, playerY, read.GridX, read.GridY);
                    // The radius is compared against the grid distance from P1, not the world
                    // distance.
                    if (distance > _options.Radius) continue;
                    var loot = TryReadLoot(entity, read);
                    // An entity is kept if its loot reads, or if its path contains "/Stash" or
                    // "StashSkins/". Stash-only entries get no component pointers, the item class
                    // "Stash" and the link label "Interactable".
                    var add = loot != null || read.Path.Contains("/Stash", StringComparison.OrdinalIgnoreCase) || read.Path.Contains("StashSkins/", StringComparison.OrdinalIgnoreCase);
                    if (!add) continue;
                    var worldItemPointer = loot != null
                        ? AreaEntityListReader.ResolveComponentByName(_reader!, entity, AreaEntityOffsets.WorldItemComponentName, read.Path, _cache)
                        : 0;
                    var innerLink = WorldItemReader.LootLink.None;
                    var innerPointer = loot != null
                        ? WorldItemReader.ResolveInnerItem(_reader!, entity, read.Path, _cache, out innerLink)
                        : 0;
                    var interaction = new InteractionLootCandidate(
                        Hex(entity),
                        worldItemPointer == 0 ? null : Hex(worldItemPointer),
                        innerPointer == 0 ? null : Hex(innerPointer),
                        loot?.BaseId ?? read.Path,
                        loot?.Name ?? ShortName(read.Path),
                        loot?.ItemClass ?? "Stash",
                        read.IsTargetable,
                        Math.Round(distance, 2),
                        Round(read.GridX),
                        Round(read.GridY),
                        loot == null ? "Interactable" : innerLink.ToString());
                    candidates.Add(interaction);
                    // All three addresses of a candidate are registered against the same
                    // candidate, so the later graph and reverse scans can map any of them back to
                    // it.
                    AddInteractionAlias(pointerAliases, entity, interaction, "world-item entity");
                    AddInteractionAlias(pointerAliases, worldItemPointer, interaction, "WorldItem component");
                    AddInteractionAlias(pointerAliases, innerPointer, interaction, "inner item entity");
                }
                catch
                {
                    // A rapidly changing area entity is skipped; other independent reads continue.
                }
            }

            // The canary scan runs at most once per session and its result is cached. If the game
            // module is not found, the field stays null and the scan is tried again on the next
            // call.
            if (_interactionCanaries == null && _process != null)
            {
                var gameModule = TorraLix.Offsets.Validation.OffsetCanaryScanner.FindGameModule(_process.ProcessId);
                if (gameModule != null)
                    _interactionCanaries = TorraLix.Offsets.Validation.OffsetCanaryScanner.Scan(_reader!, gameModule);
            }

            var graph = ReadInteractionPointerGraph(player, playerPath, pointerAliases);
            // Follows a two-step chain, player plus 48 and then that value plus 40. Neither read's
            // success is checked, and the results are reported as LiveTargetInterface and
            // LiveTargetVector.
            TryReadPointer(player + 48, out var playerOwner);
            TryReadPointer(playerOwner + 40, out var playerComponent);
            var focusedLiveTarget = ReadFocusedInteractionPointers(playerOwner, pointerAliases);
            var focusedEntityTarget = ReadFocusedInteractionPointers(playerComponent, pointerAliases);
            // The reverse-reference and item-card scans run only when their diagnostic options are
            // enabled. Otherwise their report fields are null.
            var reverseReport = _options.InteractionReverseDiagnostics
                ? ScanReverseLootReferences(pointerAliases)
                : null;
            var itemCardReport = _options.InteractionPromptDiagnostics
                ? ScanAllocatorItemCardObjects(pointerAliases)
                : null;
            // The reverse item-card scan needs the item-card report as input, so it is skipped
            // whenever that report is null.
            var itemCardReverseReport = itemCardReport == null
                ? null
                : ScanReverseItemCardReferences(itemCardReport);
            // Keeps only objects whose first prompt match passed the "vector-handler-source-slot"
            // reason, matched with ordinal comparison. Matches after the first are not looked at.
            var itemCardPromptContracts = itemCardReport == null ? null : itemCardReport.Objects
                .Where(item => item.PromptUiTextMatches.Count > 0 &&
                               item.PromptUiTextMatches[0].PassReasons.Contains("vector-handler-source-slot", StringComparer.Ordinal))
                .Select(item => new { ObjectPointer = item.Object, item.PromptUiTextMatches[0].NearbyNodes })
                .ToArray();
            var promptUiReport = _options.InteractionPromptDiagnostics
                ? ScanPromptUiCandidates("Ritual Stash")
                : null;

            // Loot is sorted by ascending grid distance from P1. The interaction sequence is
            // incremented again here, once per successful tick.
            return new
            {
                Action = "interaction",
                Ready = true,
                ReadOnly = true,
                TickMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                TickSequence = ++_interactionSequence,
                Process = ProcessDto.From(_process),
                AreaInstance = Hex(_areaInstance),
                PlayerReliable = true,
                PlayerOrigin = playerSlots.Source,
                Player = new
                {
                    Pointer = Hex(player), Path = playerPath,
                    X = Round(playerX), Y = Round(playerY), WorldX = Round(playerWorldX), WorldY = Round(playerWorldY), WorldZ = Round(playerWorldZ)
                },
                Loot = candidates.OrderBy(candidate => candidate.Distance).ToArray(),
                LiveTargetInterface = Hex(playerOwner),
                LiveTargetVector = Hex(playerComponent),
                FocusedLiveTarget = focusedLiveTarget,
                FocusedEntityTarget = focusedEntityTarget,
                Graph = graph,
                ReverseReferences = reverseReport,
                ItemCard = itemCardReport,
                ItemCardReverse = itemCardReverseReport,
                ItemCardPromptContracts = itemCardPromptContracts,
                PromptUi = promptUiReport,
                Canaries = _interactionCanaries,
                ProcessMuted = true,
                Synthetic = false
            };
        }
        catch (Exception ex)
        {
            // ReadOnly reports whether a reader existed when the exception was thrown.
            return new
            {
                Action = "interaction",
                Ready = false,
                ReadOnly = _reader != null,
                TickMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                TickSequence = ++_interactionSequence,
                Error = ex.Message,
                Exception = ex.GetType().Name,
                ProcessMuted = true,
                Synthetic = false
            };
        }
    }



    /// <summary>
    /// Returns one entry per ordered player, numbered from slot 1 in resolver order. It returns an
    /// empty list when the slot resolution is not reliable.
    /// </summary>
    private IReadOnlyList<StashInteractionAuthorityDto> ReadStashInteractionAuthorities(
        PlayerSlotResolution playerSlots,
        IReadOnlyList<nint> entityPointers,
        long tickMs)
    {
        if (!playerSlots.IsReliable) return Array.Empty<StashInteractionAuthorityDto>();

        // This set is used only to confirm that an exact pointer target is one of the entities
        // listed for this tick.
        var listedEntities = new HashSet<nint>(entityPointers);
        var stashes = new List<(nint Pointer, string Path, bool Targetable, double X, double Y)>();
        // Targetable stashes that have a position are gathered once, here, and reused as the
        // fallback pool for every player.
        foreach (var entity in entityPointers.Distinct())
        {
            var id = MonsterEntityReader.ReadId(_reader!, entity);
            var path = _pathCache!.GetOrRead(_reader!, entity, id);
            // The path is checked before the full entity read, so non-stash entities are skipped
            // without reading their components.
            if (!IsSupportedStashPath(path)) continue;
            _cache!.BeginScan();
            var read = MonsterEntityReader.Read(_reader!, entity, _cache, _pathCache);
            if (read.HasPosition && read.IsTargetable)
                stashes.Add((entity, path, read.IsTargetable, read.GridX, read.GridY));
        }

        var result = new List<StashInteractionAuthorityDto>(playerSlots.OrderedPlayers.Count);
        for (var ordinal = 0; ordinal < playerSlots.OrderedPlayers.Count; ordinal++)
        {
            var player = playerSlots.OrderedPlayers[ordinal];
            var slotOrdinal = ordinal + 1;
            var playerEntityId = MonsterEntityReader.ReadId(_reader!, player);
            var playerPath = _pathCache!.GetOrRead(_reader!, player, playerEntityId);
            _cache!.BeginScan();
            var hasPlayerPosition = MonsterEntityReader.TryReadGridPosition(
                _reader!, player, out var playerX, out var playerY, playerPath, _cache);

            // The pointers start at 0, and the && chain stops at the first failed read, so a
            // pointer that is never read keeps 0. That 0 is what the final entry reports as null.
            nint client = 0, world = 0, target = 0;
            if (TryReadPointer(player + 48, out client) &&
                TryReadPointer(client + 40, out world) &&
                TryReadPointer(client + 304, out target) &&
                world == target)
            {
                var targetEntityId = MonsterEntityReader.ReadId(_reader!, world);
                var targetPath = _pathCache!.GetOrRead(_reader!, world, targetEntityId);
                var targetListed = listedEntities.Contains(world);
                var stashTarget = IsSupportedStashPath(targetPath);
                _cache!.BeginScan();
                var targetRead = MonsterEntityReader.Read(_reader!, world, _cache, _pathCache);
                var targetDistance = hasPlayerPosition && targetRead.HasPosition
                    ? Distance(playerX, playerY, targetRead.GridX, targetRead.GridY)
                    : double.PositiveInfinity;
                // The exact target is accepted only if it is listed, has a stash path, is
                // targetable and is within 20 grid units. If either position is missing, the
                // distance is infinite and this test fails.
                if (targetListed && stashTarget && targetRead.IsTargetable && targetDistance <= 20.0)
                {
                    result.Add(new StashInteractionAuthorityDto(
                        tickMs, slotOrdinal, Hex(player), Hex(client), Hex(world),
                        string.IsNullOrWhiteSpace(targetPath) ? null : targetPath,
                        double.IsFinite(targetDistance) ? Math.Round(targetDistance, 2) : null,
                        targetRead.IsTargetable, Hex(target), true,
                        "exact-pointer-target",
                        "exact current interaction target is a nearby targetable stash entity"));
                    // The continue skips the fallback, so each slot adds exactly one entry.
                    continue;
                }
            }

            // Without a player position the fallback pool is empty. Otherwise it holds the stashes
            // within 20 grid units of this player, nearest first.
            var fallback = hasPlayerPosition
                ? stashes
                    .Select(stash => (
                        stash.Pointer,
                        stash.Path,
                        stash.Targetable,
                        Distance: Distance(playerX, playerY, stash.X, stash.Y)))
                    .Where(stash => stash.Distance <= 20.0)
                    .OrderBy(stash => stash.Distance)
                    .ToArray()
                : Array.Empty<(nint Pointer, string Path, bool Targetable, double Distance)>();
            // The fallback is accepted only when a client pointer was read and exactly one stash
            // is in range. For example, stashes at 5 and 12 units give the "multiple" reason below
            // instead.
            if (client != 0 && fallback.Length == 1)
            {
                var only = fallback[0];
                result.Add(new StashInteractionAuthorityDto(
                    tickMs, slotOrdinal, Hex(player), Hex(client), Hex(only.Pointer),
                    only.Path, Math.Round(only.Distance, 2), only.Targetable,
                    null, true, "unique-nearby-stash-postcondition",
                    "one targetable stash is inside interaction radius; physical A and joined inventory surface must still prove the open transition"));
            }
            else
            {
                // The non-authoritative entry still carries whatever client, world and target
                // pointers were read, so it can be inspected later.
                result.Add(new StashInteractionAuthorityDto(
                    tickMs, slotOrdinal, Hex(player), client == 0 ? null : Hex(client),
                    world == 0 ? null : Hex(world), null, null, false,
                    target == 0 ? null : Hex(target), false, "none",
                    fallback.Length > 1 ? "multiple targetable stashes are inside interaction radius" : "no targetable stash is inside interaction radius"));
            }
        }
        return result;
    }
}
