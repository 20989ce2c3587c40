/*
 * Turns one inventory feed sample into an "inventory-selection" payload. It filters eligible
 * player backpacks, reads the in-game inventory UI grids from process memory, and diffs each
 * player's single selected card against the previous call. Selection changes become per-player
 * arrival records. When exactly one player changed, that change also becomes a retained arrival
 * used by the combined view. ReadCursorCell lazily opens a read handle and cursor tracker, then
 * reports either the tracker snapshot or the grid-based cursor snapshot. Both paths can set
 * _inventorySelectionEmissionPending, which ConsumeInventorySelectionEmission clears; when nothing
 * is pending it re-emits every 100 ms during activity and every 1,000 ms otherwise.
 */
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using System.Diagnostics;

internal sealed partial class ProbeSession
{
    /// <summary>
    /// Each call mutates the stored selection state, so a second call on the same sample sees no
    /// changes. _interactionSequence rises once per changed player, once more when a single change
    /// produces the retained arrival, and once for the payload's own sequence.
    /// </summary>
    object CaptureCurrentInventorySelection(InventoryFeedDto inventory, long tickMs)
    {
        // The previous grid count and the previous retained arrival reference are kept so that the
        // pending check further down can detect changes by count and by reference identity.
        var previousGridCount = _currentInventoryGrids.Count;
        var previousArrival = _retainedInventorySelection;
        // Only players 1 or 2 are passed to the UI reader, and only with a fresh, reliably owned,
        // fully loaded main inventory of id 1 measuring 12 by 5 cells. Any other backpack is
        // dropped rather than bound.
        var players = inventory.Players.Where(p => p.Player is 1 or 2 && p.Fresh && p.OwnershipReliable &&
            p.MainInventory is { ItemsComplete: true, InventoryId: 1, Width: 12, Height: 5 })
            .Select(p => new InventoryUiOwner(
                p.Player!.Value,
                Address(p.PlayerData),
                Address(p.OrderedPlayerEntity),
                Address(p.MainInventory.Pointer),
                p.MainInventory.Items.Select(i => new InventoryUiItem(Address(i.Entity), i.BaseId, i.Name, i.X, i.Y, i.EndX, i.EndY)).ToArray()))
            .ToArray();
        // The timer starts before the memory read, and elapsedMilliseconds is taken near the end
        // of the payload, so it covers the read and most of the payload building.
        var perUiSw = Stopwatch.StartNew();
        // The read callback returns null unless the partial read delivered exactly count bytes, so
        // the reader sees a short read as a failure. The tick passed here is
        // Environment.TickCount64, not tickMs.
        _currentInventoryGrids = _currentInventoryUi.Read(
            (address, count) => _reader!.TryReadBytesPartial((nint)address, count, out var data, out _) && data.Length == count ? data : null,
            _process!.BaseAddress.ToInt64(),
            _process.ModuleSize,
            _ingameState.ToInt64(),
            _currentInventoryVtableRva,
            Environment.TickCount64,
            players);
        // A grid counts as a selection only when exactly one card is selected; zero or several
        // selected cards count as no selection for that player.
        var currentSelections = _currentInventoryGrids
            .Where(g => g.Selected.Count == 1)
            .Select(g => (Grid: g, Selection: g.Selected[0]))
            .ToArray();
        // A player counts as changed when no card was recorded for them last call, or when the
        // card, item entity, X or Y differs. For example, the same entity moving from (3,1) to
        // (4,1) is a change.
        var selectionChanges = currentSelections.Where(a =>
        {
            if (!_currentInventorySelectedCards.TryGetValue(a.Grid.Binding.Player, out var previous)) return true;
            return previous.Card != a.Selection.Card || previous.Entity != a.Selection.Item.Entity ||
                previous.X != a.Selection.Item.X || previous.Y != a.Selection.Item.Y;
        }).ToArray();
        // Players without a single selection now lose their paired arrival, so pairedUis reports
        // hasSelectionBaseline false for them. The keys are copied first so the dictionary can be
        // modified inside the loop.
        foreach (var oldPlayer in _pairedInventoryArrivals.Keys.ToArray())
            if (!currentSelections.Any(a => a.Grid.Binding.Player == oldPlayer))
                _pairedInventoryArrivals.Remove(oldPlayer);
        // Each changed player gets a new paired arrival with its own sequence number, while
        // unchanged players keep their earlier one.
        foreach (var change in selectionChanges)
        {
            var item = change.Selection.Item;
            _pairedInventoryArrivals[change.Grid.Binding.Player] = new InventorySelectionArrivalDto(
                ++_interactionSequence, tickMs, Hex((nint)change.Selection.Card), change.Grid.Binding.Player,
                Hex((nint)change.Grid.Binding.Inventory), Hex((nint)item.Entity), item.X, item.Y, item.BaseId, item.Name);
        }
        // The recorded cards are rebuilt from scratch on each call. A player whose selection
        // vanished is therefore treated as changed when a selection returns.
        _currentInventorySelectedCards.Clear();
        foreach (var s in currentSelections)
            _currentInventorySelectedCards[s.Grid.Binding.Player] = (s.Selection.Card, s.Selection.Item.Entity, s.Selection.Item.X, s.Selection.Item.Y);
        // arrival1 holds only this call's single fresh change and is reported as the new arrival
        // in the combined tracking.
        InventorySelectionArrivalDto? arrival1 = null;
        // The retained arrival is replaced only when exactly one player changed. Two or more
        // simultaneous changes clear it. It is also cleared when its player no longer selects the
        // same entity, compared as hex strings.
        if (selectionChanges.Length == 1)
        {
            var current = selectionChanges[0];
            var item = current.Selection.Item;
            arrival1 = new(++_interactionSequence, tickMs, Hex((nint)current.Selection.Card),
                current.Grid.Binding.Player, Hex((nint)current.Grid.Binding.Inventory),
                Hex((nint)item.Entity), item.X, item.Y, item.BaseId, item.Name);
            _retainedInventorySelection = arrival1;
        }
        else if (selectionChanges.Length > 1 || (_retainedInventorySelection is not null &&
            !currentSelections.Any(a => a.Grid.Binding.Player == _retainedInventorySelection.Player &&
                Hex((nint)a.Selection.Item.Entity) == _retainedInventorySelection.Entity)))
            _retainedInventorySelection = null;
        // The OR keeps a pending flag set earlier, for example by ReadCursorCell, until
        // ConsumeInventorySelectionEmission clears it. The reference check catches both a replaced
        // and a cleared retained arrival.
        _inventorySelectionEmissionPending |= selectionChanges.Length != 0 ||
            _currentInventoryGrids.Count != previousGridCount || !ReferenceEquals(previousArrival, _retainedInventorySelection);
        var arrival = _retainedInventorySelection;
        // While a retained arrival exists or any grid was read, emission stays on the faster 100
        // ms heartbeat.
        _currentInventorySelectionActive = arrival is not null || _currentInventoryGrids.Count > 0;
        // The `with` expression builds a new inventory value carrying a Ui authority taken from
        // the retained arrival, so the caller's argument is unchanged.
        inventory = inventory with { Ui = new InventoryUiAuthorityDto(_currentInventoryUi.Status, null,
            arrival?.Inventory, arrival is null ? null : new InventoryUiSelectedItemDto(arrival.Entity, arrival.X, arrival.Y)) };
        // The sequence is incremented here, before pairedUis is built, so each paired entry
        // reports the same value as the combined payload.
        return new
        {
            schema = "inventory-selection",
            ok = true, fresh = true, tickMs,
            sequence = ++_interactionSequence, process = ProcessDto.From(_process), area = Hex(_areaInstance),
            playerOrderReliable = inventory.PlayerOrderReliable,
            playerOrderSource = inventory.PlayerOrderSource,
            inventoryContext = new
            {
                inventory.Ok, inventory.TickMs, inventory.Fresh, inventory.Authority,
                inventory.Status, inventory.PlayerOrderReliable,
                inventory.ExpectedPlayerCount, inventory.ResolvedPlayerCount, inventory.Ui
            },
            sourceInventory = _options.IncludeDiagnostics ? inventory : null,
            ui = ReadCursorCell(),
            pairedUis = Enumerable.Range(1, 2).Select(player =>
            {
                // Stored arrivals keep their original tick; only the emitted copies are re-stamped
                // with the current tickMs through `with`.
                var pairedArrival = _pairedInventoryArrivals.GetValueOrDefault(player);
                // SingleOrDefault throws if the reader returned two grids bound to the same
                // player.
                var grid = _currentInventoryGrids.SingleOrDefault(g => g.Binding.Player == player);
                // Exchange takes and clears this player's pending cursor seed, so each seed
                // reaches the tracker at most once.
                var snapshot = _pairedInventoryCursors[player - 1]
                    .Snapshot(_currentInventoryGrids, Interlocked.Exchange(ref _pairedCursorSeeds[player - 1], null));
                return new
                {
                    schema = "inventory-selection", ok = true, fresh = true,
                    tickMs, sequence = _interactionSequence, area = Hex(_areaInstance),
                    playerOrderReliable = inventory.PlayerOrderReliable,
                    playerOrderSource = "current-owned-backpack-ui", player,
                    hasSelectionBaseline = pairedArrival is not null,
                    selectionArrival = pairedArrival is null ? null : pairedArrival with { TickMs = tickMs },
                    tracking = new InventorySelectionTrackingDto(grid is not null, tickMs,
                        grid?.JoinedCards ?? 0,
                        selectionChanges.Count(a => a.Grid.Binding.Player == player),
                        _currentInventoryUi.Status,
                        selectionChanges.Any(a => a.Grid.Binding.Player == player) ? pairedArrival : null, pairedArrival),
                    ui = PairedCursorDto(snapshot)
                };
            }).ToArray(),
            grids = _currentInventoryGrids.Select(g => new { player = g.Binding.Player,
                inventory = Hex((nint)g.Binding.Inventory), address = Hex((nint)g.Address),
                x = g.X, y = g.Y, backpackFocused = g.BackpackFocused, joinedCards = g.JoinedCards }).ToArray(),
            hasSelectionBaseline = arrival is not null,
            selectionArrival = arrival is null ? null : arrival with { TickMs = tickMs },
            gridDiagnostics = _options.IncludeDiagnostics
                ? _currentInventoryGrids.Select(g => new { player = g.Binding.Player, inventory = Hex((nint)g.Binding.Inventory),
                    backpackFocused = g.BackpackFocused, x = g.X, y = g.Y, ownerPresent = g.Owner != 0 }).ToArray()
                : null,
            tracking = new InventorySelectionTrackingDto(_currentInventoryGrids.Count > 0,
                tickMs, _currentInventoryGrids.Sum(g => g.JoinedCards), selectionChanges.Length,
                _currentInventoryUi.Status, arrival1, arrival),
            status = "current-owned-backpack-ui", complete = false,
            relayCalls = 0, inputSendCalls = 0,
            elapsedMilliseconds = perUiSw.Elapsed.TotalMilliseconds,
            fallbackUsed = true, stale = false
        };
    }
    /// <summary>
    /// Projects a paired cursor snapshot, formatting present addresses as hex and leaving absent
    /// ones null. It carries none of the scan statistics that ReadCursorCell reports.
    /// </summary>
    static object PairedCursorDto(CursorTrackerSnapshot s) => new { s.Status, s.Locked, s.StructuralValid,
        s.OwnershipJoined, s.BackpackFocused, s.X, s.Y, s.Player,
        s.Epoch, address = s.Address is { } a ? Hex((nint)a) : null,
        owner = s.Owner is { } o ? Hex((nint)o) : null,
        inventory = s.Inventory is { } inv ? Hex((nint)inv) : null,
        playerData = s.PlayerData is { } pd ? Hex((nint)pd) : null,
        playerEntity = s.PlayerEntity is { } pe ? Hex((nint)pe) : null,
        seedX = s.SeedX, seedY = s.SeedY, seedAcceptedTickMs = s.SeedAcceptedTickMs,
        seedRevision = s.SeedRevision, candidateCount = s.CandidateCount,
        scanning = s.Scanning };
    /// <summary>The environment variable that switches cursor acquisition off when it is "0".</summary>
    internal const string CursorAcquireVariable = "POE2_CURSOR_ACQUIRE";
    /// <summary>
    /// Returns null when there is no process or the read handle cannot be opened. On the first
    /// successful open, the handle, tracker and seed reader are created once and then reused.
    /// </summary>
    object ReadCursorCell()
    {
        if (_process is null) return null!;
        if (_cursorReadHandle == 0)
        {
            _cursorReadHandle = NativeProcessMemory.OpenReadHandle(_process.ProcessId);
            if (_cursorReadHandle == 0) return null!;
            _cursorTracker = new CursorTracker(_cursorReadHandle);
            StartCursorSeedReader();
        }
        if (_cursorTracker is null) return null!;
        // The disabled response is returned only when the variable is exactly "0". It returns a
        // fixed object carrying the seed input counters and leaves the latest seed, the tracker
        // and the emission signature untouched.
        if (string.Equals(Environment.GetEnvironmentVariable(CursorAcquireVariable), "0", StringComparison.Ordinal))
        {
            var input = Volatile.Read(ref _cursorSeedInputState);
            return new { status = "acquisition-disabled", locked = false, structuralValid = false,
                ownershipJoined = false, address = (string?)null, owner = (string?)null,
                playerData = (string?)null, playerEntity = (string?)null,
                backpackFocused = false, x = (int?)null, y = (int?)null, player = (int?)null,
                inventory = (string?)null, epoch = (long?)null, seedX = (int?)null, seedY = (int?)null,
                seedAcceptedTickMs = (long?)null, seedRevision = 0L,
                candidateCount = 0, scanning = false, lastScanMs = 0L, lastScanRegions = 0,
                lastScanVisitedRegions = 0, lastScanBytes = 0L, lastScanReadFailures = 0,
                lastScanSkippedLargeRegions = 0, lastScanRange = "disabled", lastScanStatus = "disabled",
                lastPageOffsetScanMs = 0L, lastPageOffsetAddresses = 0L, lastPageOffsetCandidates = 0,
                lastPageOffsetReadFailures = 0, cursorSeedStatus = input.Status,
                cursorSeedRevision = input.Revision, legacyCursorSeedIgnoredCount = input.LegacyIgnoredCount,
                invalidCursorSeedCount = input.InvalidCount, cachedGridInputAvailable = true };
        }

        // This takes and clears the latest seed. With no inventory vtable RVA, the seed goes to
        // the tracker and the tracker's snapshot is used. Otherwise the grid cursor snapshots
        // against the grids read by the last CaptureCurrentInventorySelection call.
        var seed = Interlocked.Exchange(ref _latestCursorSeed, null);
        if (seed is not null && _currentInventoryVtableRva == 0) _cursorTracker.ObserveExact(seed);
        var cursor = _currentInventoryVtableRva == 0
            ? _cursorTracker.Snapshot()
            : _currentInventoryCursor.Snapshot(_currentInventoryGrids, seed);
        var input2 = Volatile.Read(ref _cursorSeedInputState);
        // Only the joined fields can trigger an emission. Changes to SeedX, SeedY,
        // LastScanRegions, LastScanRange or the seed input counters alone do not.
        var signature = string.Join('|', cursor.Status, cursor.Locked, cursor.StructuralValid,
            cursor.OwnershipJoined, cursor.Address, cursor.Owner, cursor.PlayerData, cursor.PlayerEntity,
            cursor.BackpackFocused, cursor.X, cursor.Y, cursor.Player, cursor.Inventory, cursor.Epoch,
            cursor.SeedRevision, cursor.CandidateCount, cursor.Scanning,
            cursor.LastScanMs, cursor.LastScanVisitedRegions, cursor.LastScanBytes, cursor.LastScanStatus,
            cursor.LastPageOffsetScanMs, cursor.LastPageOffsetAddresses, cursor.LastPageOffsetCandidates,
            cursor.LastPageOffsetReadFailures);
        if (!string.Equals(signature, _cursorEmissionSignature, StringComparison.Ordinal))
        {
            _cursorEmissionSignature = signature;
            _inventorySelectionEmissionPending = true;
        }
        // The cursor keeps emission on the 100 ms heartbeat while it has a player, is locked, or
        // is scanning.
        _cursorFastHealthActive = cursor.Player is not null || cursor.Locked || cursor.Scanning;
        return new { cursor.Status, cursor.Locked, cursor.StructuralValid,
            cursor.OwnershipJoined, address = cursor.Address is { } a ? Hex((nint)a) : null,
            owner = cursor.Owner is { } o ? Hex((nint)o) : null,
            playerData = cursor.PlayerData is { } pd ? Hex((nint)pd) : null,
            playerEntity = cursor.PlayerEntity is { } pe ? Hex((nint)pe) : null,
            cursor.BackpackFocused, cursor.X, cursor.Y, cursor.Player,
            inventory = cursor.Inventory is { } inv ? Hex((nint)inv) : null,
            cursor.Epoch, cursor.SeedX, cursor.SeedY, cursor.SeedAcceptedTickMs,
            cursor.SeedRevision, cursor.CandidateCount, cursor.Scanning,
            cursor.LastScanMs, cursor.LastScanRegions, cursor.LastScanVisitedRegions, cursor.LastScanBytes,
            cursor.LastScanReadFailures, cursor.LastScanSkippedLargeRegions, cursor.LastScanRange,
            cursor.LastScanStatus, cursor.LastPageOffsetScanMs, cursor.LastPageOffsetAddresses, cursor.LastPageOffsetCandidates,
            cursor.LastPageOffsetReadFailures,
            cursorSeedStatus = input2.Status, cursorSeedRevision = input2.Revision,
            legacyCursorSeedIgnoredCount = input2.LegacyIgnoredCount,
            invalidCursorSeedCount = input2.InvalidCount };
    }
    /// <summary>
    /// Returns true when the caller should emit, and records the time. For example, with nothing
    /// pending, activity live and the last emit at 5,000: a call at 5,050 gives 50 &lt; 100 and
    /// returns false, while a call at 5,100 returns true. The first call, with the last emit time
    /// still 0, always returns true.
    /// </summary>
    public bool ConsumeInventorySelectionEmission(long nowTickMs)
    {
        var minimum = _cursorFastHealthActive || _currentInventorySelectionActive ? 100 : 1_000;
        if (!_inventorySelectionEmissionPending &&
            _inventorySelectionLastEmitAt != 0 && nowTickMs - _inventorySelectionLastEmitAt < minimum)
            return false;
        _inventorySelectionEmissionPending = false;
        _inventorySelectionLastEmitAt = nowTickMs;
        return true;
    }
}
