/*
 * Keeps memory-diff watches and a fast ground item-card sampler for one probing session over
 * another process. ReadUiWatch walks a UI node tree breadth-first on its first call and stores
 * byte baselines; later calls compare each node against that baseline in 8-byte words.
 * ReadActorWatch does the same for the local player's component regions, storing a baseline for
 * each region key the first time it is seen. CaptureFastItemCard attaches, revalidates the area,
 * scans a batch of allocator slabs for item-card objects and rebuilds pointer aliases from the
 * entity list when names are missing or the selection moves. It returns a payload only when its
 * signature changes or a throttle interval has passed, and its failures pass through the shared
 * emission gate.
 */
using System.Diagnostics;
using System.Text.Json;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Generated;
using TorraLix.Offsets.Reading;
using ValmeRio.Shared;
using System.Collections.Concurrent;

internal sealed partial class ProbeSession
{
    /// <summary>
    /// The first call builds the node list and baselines and returns only their count; each later
    /// call returns up to 3000 changed words. Nothing in this method clears _uiWatchNodes, so later
    /// calls keep comparing the same node set.
    /// </summary>
    object ReadUiWatch()
    {
        var reader = _reader!;
        if (_uiWatchNodes is null)
        {
            var gameBase = _process!.BaseAddress;
            var root = 0L;
            // The root comes from the module base plus a fixed offset, dereferenced again at
            // +0x648. If either read fails, an error object is returned and _uiWatchNodes stays
            // null, so the next call retries the whole build.
            if (!reader.TryReadInt64(gameBase + 0x04510090, out root) || !reader.TryReadInt64((nint)root + 0x648, out var rawRoot))
                return new { error = "game tree pointer unreadable" };
            var nodes = new List<(nint, string)>();
            var seen = new HashSet<nint>();
            var queue = new Queue<(nint Node, string Path, int Depth)>();

            // These default to the raw root, so if no anchor is found within depth 4 the main walk
            // starts from the root itself with an empty path.
            var ingameUi = rawRoot;
            var ingameUiPath = "";
            // The anchor search is a breadth-first walk limited to depth 4. It stops at the first
            // node whose int at +0x88 equals one of the two accepted class ids, so the shallowest
            // match wins. It keeps no seen set, and only the depth limit bounds repeated children.
            var anchorQueue = new Queue<(nint Node, string Path, int Depth)>();
            anchorQueue.Enqueue(((nint)rawRoot, "", 0));
            while (anchorQueue.Count > 0)
            {
                var (anchorNode, anchorPath, anchorDepth) = anchorQueue.Dequeue();
                if (reader.TryReadInt32(anchorNode + 0x88, out var anchorClassId)
                    && (anchorClassId == 0xEB8 || anchorClassId == 0x1300))
                {
                    ingameUi = anchorNode;
                    ingameUiPath = anchorPath;
                    break;
                }
                if (anchorDepth >= 4) continue;

                var childBytes = Array.Empty<byte>();
                // Children are a begin/end pointer pair at +0x48 and +0x50. The span must be
                // positive, a multiple of 8 and at most 1024 pointers. For example, begin 0x1000
                // and end 0x1040 give 8 children.
                if (!reader.TryReadInt64(anchorNode + 0x48, out var children) || !reader.TryReadInt64(anchorNode + 0x50, out var childrenEnd)
                    || childrenEnd <= children || ((childrenEnd - children) % 8) != 0 || ((childrenEnd - children) / 8) > 1024
                    || !ProcessMemoryReaderExtensions.IsPlausibleUserPointer(children) || !reader.TryReadBytesExact((nint)children, (int)(childrenEnd - children), out childBytes))
                    continue;
                for (var childIndex = 0; childIndex < childBytes.Length / 8; childIndex++)
                {
                    var child = BitConverter.ToInt64(childBytes, childIndex * 8);
                    if (ProcessMemoryReaderExtensions.IsPlausibleUserPointer(child))
                        anchorQueue.Enqueue(((nint)child, $"{anchorPath}/{childIndex}", anchorDepth + 1));
                }
            }
            // The anchor's path is used as the prefix, so watched paths stay relative to the raw
            // root, for example "/2/0/5".
            queue.Enqueue(((nint)ingameUi, ingameUiPath, 0));

            // The main walk stops at 80,000 nodes. The seen set drops duplicates and cycles, and
            // null nodes are skipped before they are recorded.
            while (queue.Count > 0 && nodes.Count < 80_000)
            {
                var (node, path, depth) = queue.Dequeue();
                if (node == 0 || !seen.Add(node)) continue;
                nodes.Add((node, path));
                // Nodes at depth 18 are recorded and watched, but their children are not queued.
                if (depth >= 18) continue;
                if (!reader.TryReadInt64(node + 0x48, out var children)
                    || !reader.TryReadInt64(node + 0x50, out var childrenEnd)
                    || childrenEnd <= children
                    || ((childrenEnd - children) % 8) != 0)
                    continue;
                var childCount = (int)((childrenEnd - children) / 8);
                if (childCount > 1024 || !ProcessMemoryReaderExtensions.IsPlausibleUserPointer(children)) continue;
                var childBytes = Array.Empty<byte>();
                if (!reader.TryReadBytesExact((nint)children, childCount * 8, out childBytes)) continue;
                for (var childIndex = 0; childIndex < childCount; childIndex++)
                {
                    var child = BitConverter.ToInt64(childBytes, childIndex * 8);
                    if (ProcessMemoryReaderExtensions.IsPlausibleUserPointer(child))
                        queue.Enqueue(((nint)child, $"{path}/{childIndex}", depth + 1));
                }
            }
            _uiWatchNodes = nodes;
            // Each baseline is a partial read of up to 320 bytes. Nodes that yield fewer than 8
            // bytes get no baseline and are skipped in every later comparison.
            foreach (var (node, _) in nodes)
                if (reader.TryReadBytesPartial(node, 320, out var capture, out _) && capture.Length >= 8)
                    _uiWatchBaseline[node] = capture;
            return new { baselineNodes = nodes.Count };
        }

        var events = new List<object>();
        foreach (var (node, path) in _uiWatchNodes)
        {
            if (!_uiWatchBaseline.TryGetValue(node, out var before))
                continue;
            if (!reader.TryReadBytesPartial(node, 320, out var after, out _)
                || after.Length < 8)
                continue;
            // This is the last offset where a full 8-byte word fits in both captures. For 320 and
            // 320 bytes it is 312, giving offsets 0 through 312 in 40 steps. For a 12-byte capture
            // it is 4, so only offset 0 is compared.
            var shared = Math.Min(before.Length, after.Length) - 8;
            // The class id is read again on every pass so events report the node's current id; it
            // is null when the read fails.
            int? uiClassId = reader.TryReadInt32(node + 0x88, out var currentClassId) ? currentClassId : null;
            for (var offset = 0; offset <= shared; offset += 8)
            {
                var oldValue = BitConverter.ToInt64(before, offset);
                var newValue = BitConverter.ToInt64(after, offset);
                if (oldValue == newValue) continue;
                // The baseline is never updated, so each event reports the change since the first
                // capture. A word that changed and then changed back produces no event.
                events.Add(new
                {
                    node = Hex(node),
                    path,
                    uiClassId,
                    rva = $"0x{offset:X}",
                    old = $"0x{oldValue:X}",
                    @new = $"0x{newValue:X}"
                });
                // The cap of 3000 is across all nodes. This break leaves only the offset loop, and
                // the check below stops the node loop.
                if (events.Count >= 3000) break;
            }
            if (events.Count >= 3000) break;
        }
        return new { observedNodes = _uiWatchNodes.Count, events };
    }

    /// <summary>
    /// localSlot is 1-based. Null is returned when the slot resolution is unreliable or there are
    /// fewer ordered players than the slot number.
    /// </summary>
    object ReadActorWatch(PlayerSlotResolution playerSlots, int localSlot)
    {
        var reader = _reader!;
        if (!playerSlots.IsReliable || playerSlots.OrderedPlayers.Count < localSlot) return null;
        var playerEntity = playerSlots.OrderedPlayers[localSlot - 1];
        var regions = new List<(string Region, nint Address, int Length)>();
        // Each component is resolved by name. Actor regions get 0x2000 bytes and the others 0x800;
        // a component that resolves to 0 is left out.
        foreach (var component in new[] { "Actor", "Player", "Positioned", "Life", "Stats", "Buffs" })
        {
            var value = AreaEntityListReader.ResolveComponentByName(reader, playerEntity, component, cache: _cache);
            if (value != 0) regions.Add((component, value, component == "Actor" ? 0x2000 : 0x800));
        }
        regions.Add(("Entity", playerEntity, 0x400));
        var actor = regions.FirstOrDefault(region => region.Region == "Actor").Address;
        // At Actor+0x20 sits a begin/end pointer pair. A span of 0x30 bytes gives 6 records, and
        // only counts from 1 to 64 are followed.
        if (actor != 0
            && reader.TryReadBytesPartial(actor + 0x20, 0x10, out var records, out _)
            && records.Length >= 0x10)
        {
            var begin = BitConverter.ToInt64(records, 0);
            var end = BitConverter.ToInt64(records, 8);
            var count = end > begin ? (int)((end - begin) / 8) : 0;
            var recordBytes = Array.Empty<byte>();
            if (ProcessMemoryReaderExtensions.IsPlausibleUserPointer(begin) && count > 0 && count <= 64
                && reader.TryReadBytesExact((nint)begin, count * 8, out recordBytes))
            {
                // The pointer array becomes one region, and each plausible record pointer in it
                // becomes a 0x100-byte region named by its index.
                regions.Add(("Actor+0x20[]", (nint)begin, count * 8));
                for (var i = 0; i < count; i++)
                {
                    var value = BitConverter.ToInt64(recordBytes, i * 8);
                    if (ProcessMemoryReaderExtensions.IsPlausibleUserPointer(value))
                        regions.Add(($"Actor+0x20[{i}]", (nint)value, 0x100));
                }
            }
        }

        var events = new List<object>();
        var baselineCount = 0;
        foreach (var (region, address, size) in regions)
        {
            if (!reader.TryReadBytesPartial(address, size, out var after, out _) || after.Length < 8)
                continue;
            // The key includes the address, so a region that moves gets a fresh baseline instead
            // of being compared with unrelated memory. Old keys stay in _actorWatchBaseline.
            var key = $"{region}@{Hex(address)}";
            // A region seen for the first time only stores its baseline and adds to baselineCount;
            // it yields events from the next call on.
            if (!_actorWatchBaseline.TryGetValue(key, out var before))
            {
                _actorWatchBaseline[key] = after;
                baselineCount++;
                continue;
            }
            var lastOffset = Math.Min(before.Length, after.Length) - 8;
            for (var offset = 0; offset <= lastOffset; offset += 8)
            {
                var oldValue = BitConverter.ToInt64(before, offset);
                var newValue = BitConverter.ToInt64(after, offset);
                if (oldValue == newValue) continue;
                events.Add(new
                {
                    region,
                    address = Hex(address),
                    rva = $"0x{offset:X}",
                    old = $"0x{oldValue:X}",
                    @new = $"0x{newValue:X}"
                });
                // The test is greater than 400, so up to 401 events can be returned.
                if (events.Count > 400) break;
            }
            if (events.Count > 400) break;
        }
        return new
        {
            slot = localSlot,
            player = Hex(playerEntity),
            regions = regions.Select(region => new { region.Region, address = Hex(region.Address), region.Length }).ToArray(),
            baselineRegions = baselineCount,
            events
        };
    }

    /// <summary>
    /// Only slots 0 to 15 with credible ids are kept. The display name comes from the catalog,
    /// falling back to PrettyName, and the remaining DTO fields are fixed values.
    /// </summary>
    PartySkillDto[] ReadActorSkillBar(nint playerEntity)
    {
        return SkillBarReader
            .Read(_reader!, playerEntity, _cache)
            .Where(skill =>
            {
                var slot = skill.Slot;
                return slot >= 0 && slot < 16
                    && IsCredibleActorSkillId(skill.InternalId);
            })
            .Select(skill => new PartySkillDto(
                skill.Slot,
                skill.InternalId,
                Poe2FileSkillCatalog.Resolve(skill.InternalId) ?? SkillBarReader.PrettyName(skill.InternalId),
                false,
                "Unverified",
                "actor",
                ""))
            .ToArray();
    }

    /// <summary>
    /// Reads 768 bytes starting 512 before the address, so the address lands at index 512. It then
    /// grows a span backward and forward over UTF-16 units from 0x20 to 0x7F to recover the whole
    /// string around the address. For example, an address pointing at 'C' inside a null-terminated
    /// "ABCDEF" yields "ABCDEF".
    /// </summary>
    static string? TryReadUtf16Whole(ProcessMemoryReader reader, nint address)
    {
        var start = address - 512;
        // At least 520 bytes are required, so 8 bytes are available after the address. The result
        // needs at least 8 bytes, which is 4 characters.
        if (!reader.TryReadBytesPartial(start, 768, out var bytes, out _) || bytes.Length < 520) return null;
        var cursor = 512;
        while (cursor >= 2)
        {
            var unit = (char)(bytes[cursor - 2] | (bytes[cursor - 1] << 8));
            if (unit == 0 || unit > 0x7F || unit < ' ') break;
            cursor -= 2;
        }
        var end = 512;
        while (end + 1 < bytes.Length)
        {
            var unit = (char)(bytes[end] | (bytes[end + 1] << 8));
            if (unit == 0 || unit > 0x7F || unit < ' ') break;
            end += 2;
        }
        return end - cursor >= 8 ? System.Text.Encoding.Unicode.GetString(bytes, cursor, end - cursor) : null;
    }

    /// <summary>
    /// Scans forward from the address only, up to 128 bytes. Any non-printable unit before a null
    /// rejects the whole string. If no null is found, the full buffer is used, and at least 3
    /// characters are required.
    /// </summary>
    static string? TryReadUtf16At(ProcessMemoryReader reader, nint address)
    {
        if (!reader.TryReadBytesPartial(address, 128, out var bytes, out _) || bytes.Length < 6) return null;
        var end = 0;
        while (end + 1 < bytes.Length)
        {
            var unit = (char)(bytes[end] | (bytes[end + 1] << 8));
            if (unit == 0) break;
            if (unit > 0x7F || unit < ' ') return null;
            end += 2;
        }
        return end >= 6 ? System.Text.Encoding.Unicode.GetString(bytes, 0, end) : null;
    }

    /// <summary>
    /// The id must pass LooksLikeSkillId and either end with "Player" or start with "SkillGem",
    /// compared ordinally.
    /// </summary>
    internal static bool IsCredibleActorSkillId(string id)
        => SkillBarReader.LooksLikeSkillId(id) && (id.EndsWith("Player", StringComparison.Ordinal) || id.StartsWith("SkillGem", StringComparison.Ordinal));

    /// <summary>
    /// True only for 2 to 40 characters that include an underscore, use only uppercase letters,
    /// digits and underscores, include at least two letters, avoid COLLISION, SPHERE and SHAPE, and
    /// do not start with SKILL. So "BOSS_A1" passes, while "Boss_A" and "SKILL_X" fail. A null
    /// value short-circuits to false before Count runs.
    /// </summary>
    internal static bool LooksLikeActorCharacterName(string? value)
        => !(string.IsNullOrWhiteSpace(value) || value.Length is < 2 or > 40
            || !(value.Contains('_') && !value.Any(character => character > 0x7F)
                && !value.Any(character => !char.IsUpper(character) && !char.IsDigit(character) && character != '_')
                && !value.Contains("COLLISION", StringComparison.OrdinalIgnoreCase)
                && !value.Contains("SPHERE", StringComparison.OrdinalIgnoreCase)
                && !value.Contains("SHAPE", StringComparison.OrdinalIgnoreCase))
            || value.StartsWith("SKILL", StringComparison.OrdinalIgnoreCase))
        && value.Count(char.IsLetter) >= 2;

    /// <summary>
    /// Returns a success payload, a failure payload let through by the gate, or null when the
    /// result is throttled or suppressed.
    /// </summary>
    public object? CaptureFastItemCard()
    {
        try
        {
            var (attached, failure) = EnsureAttached();
            if (!attached) return CoalesceFastFailure(failure!);
            // The read handle is opened once, the first time a process is present, and kept in the
            // field for later calls.
            if (_fastItemCardReadHandle == 0 && _process is not null)
                _fastItemCardReadHandle = NativeProcessMemory.OpenReadHandle(_process.ProcessId);
            var now = Environment.TickCount64;
            // The area instance is revalidated when it is zero or when at least 1000 ms have
            // passed since the last check.
            if (_areaInstance == 0 || now - _fastItemCardLastAreaValidationAt >= 1_000)
            {
                if (!EnsureAreaInstance())
                    return CoalesceFastFailure(Error("IngameState resolved, but AreaInstance was not readable.", true));
                _fastItemCardLastAreaValidationAt = now;
            }

            // This window is extended to now plus 1000 ms whenever cards or selected pointers are
            // seen below; Interlocked keeps the 64-bit reads and writes atomic.
            var highFrequencyActive = now < Interlocked.Read(ref _fastItemCardHighFrequencyUntilAt);
            // Keep fast-card sampling away from the per-frame dynamic-live benchmark.
            // Fast cards may use structurally proven type slabs and freshly confirmed alias slabs only.
            var allocatorBatchSize = AllocatorScanCadencePolicy.ColdBatchSize(false, highFrequencyActive);
            // Slabs are chosen from the proven allocator set and the hot set, and the cold cursor
            // advances by reference so successive calls move through different cold slabs.
            var selectedAllocatorSlabs = AllocatorSlabBatchPlanner.Select(
                _interactionItemCardAllocatorSlabs,
                _fastItemCardHotSlabs,
                ref _fastItemCardColdSlabCursor,
                allocatorBatchSize);
            var report = ScanGroundItemCardObjects(
                _fastItemCardAliases,
                selectedAllocatorSlabs);
            RememberFastItemCardSlabs(report);
            // When no object has a BaseId, all live wrappers are sampled, every 100 ms if objects
            // were seen and otherwise every 2000 ms, and then the scan is repeated with the new
            // aliases.
            var aliasAttemptInterval = report.Objects.Count > 0 ? 100 : 2_000;
            if (!report.Objects.Any(item => !string.IsNullOrWhiteSpace(item.BaseId))
                && now - _fastItemCardLastAliasAttemptAt >= aliasAttemptInterval)
            {
                RefreshFastItemCardAliases(now, new HashSet<long>(), true);
                selectedAllocatorSlabs = AllocatorSlabBatchPlanner.Select(
                    _interactionItemCardAllocatorSlabs,
                    _fastItemCardHotSlabs,
                    ref _fastItemCardColdSlabCursor,
                    allocatorBatchSize);
                report = ScanGroundItemCardObjects(_fastItemCardAliases, selectedAllocatorSlabs);
                RememberFastItemCardSlabs(report);
            }
            // Selected-item strings that fail to parse map to 0, which the plausibility filter
            // then drops.
            var displayedPlayerPointers = report.Objects
                .Select(item => TryParseHexPointer(item.SelectedItem, out var value) ? value : 0L)
                .Where(ProcessMemoryReaderExtensions.IsPlausibleUserPointer)
                .ToHashSet();

            // The signature is sorted, so a change in scan order alone does not count as a change;
            // _fastItemCardLastRawChangeAt records when the selection last moved.
            var raw = string.Join('|', report.Objects
                .Select(item => $"{item.Object}:{item.SelectedItem}")
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase));
            var rawChanged = !string.Equals(raw, _fastItemCardRawSignature, StringComparison.Ordinal);
            if (rawChanged)
            {
                _fastItemCardRawSignature = raw;
                _fastItemCardLastRawChangeAt = now;
            }
            if (report.Objects.Count > 0 || displayedPlayerPointers.Count > 0)
                Interlocked.Exchange(ref _fastItemCardHighFrequencyUntilAt, now + 1_000);
            var hasNamedItem = report.Objects.Any(item => !string.IsNullOrWhiteSpace(item.BaseId));
            var settlingWithoutNames = !hasNamedItem && now - _fastItemCardLastRawChangeAt < 250;
            // The refresh interval is 50 ms when a named item exists, 25 ms during the 250 ms
            // after a raw change with no names, and 250 ms otherwise.
            var aliasInterval = hasNamedItem ? 50 : settlingWithoutNames ? 25 : 250;
            // A refresh runs when pointers are shown and either the raw signature changed, the
            // order is not reliable, or the interval has passed. With an unchanged signature, a
            // reliable order and named items, an attempt 30 ms ago skips the refresh and one 60 ms
            // ago triggers it.
            if (displayedPlayerPointers.Count > 0
                && (!(!rawChanged && _fastItemCardOrderReliable)
                    || now - _fastItemCardLastAliasAttemptAt >= aliasInterval))
            {
                RefreshFastItemCardAliases(now, displayedPlayerPointers);
                selectedAllocatorSlabs = AllocatorSlabBatchPlanner.Select(
                    _interactionItemCardAllocatorSlabs,
                    _fastItemCardHotSlabs,
                    ref _fastItemCardColdSlabCursor,
                    allocatorBatchSize);
                report = ScanGroundItemCardObjects(_fastItemCardAliases, selectedAllocatorSlabs);
                RememberFastItemCardSlabs(report);
            }
            // Only named items for player 1 or 2 are kept. Duplicates by player and selected
            // pointer (case-insensitive) are dropped, keeping the first, with at most 32 in the
            // payload.
            var payloadObjects = report.Objects
                .Where(item => !string.IsNullOrWhiteSpace(item.BaseId) && item.Player is 1 or 2)
                .GroupBy(item => $"{item.Player}:{item.SelectedItem}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(32)
                .ToArray();
            // Success is marked before the emission decision, so a throttled null still counts as
            // success for the gate.
            _fastFailureEmissionGate.MarkSuccess();
            var signature = string.Join('|', payloadObjects
                .Select(item => $"P{item.Player}:{item.SelectedItem}:{item.BaseId}")
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase));
            var emissionNow = Environment.TickCount64;
            // A new signature emits at once and sets one repeat frame, so the next identical call
            // emits as well. After that, identical calls emit only once 250 ms have passed since
            // the last emit: calls at 0, 10 and 20 ms give payload, payload, null, and the next
            // payload comes at 260 ms or later.
            if (!string.Equals(signature, _fastItemCardSignature, StringComparison.Ordinal))
            {
                _fastItemCardSignature = signature;
                _fastItemCardRepeatFrames = 1;
            }
            else if (_fastItemCardRepeatFrames > 0)
            {
                _fastItemCardRepeatFrames--;
            }
            else if (emissionNow - _fastItemCardLastEmitAt < 250)
            {
                return null;
            }
            _fastItemCardLastEmitAt = emissionNow;
            // Several counters here are fixed values. The byte total is the slab count times
            // 65,536, so 12 slabs give 786,432.
            return new
            {
                kind = "item-card-fast",
                strict = true,
                system = true,
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sequence = ++_interactionSequence,
                process = ProcessDto.From(_process!),
                area = Hex(_areaInstance),
                orderReliable = _fastItemCardOrderReliable,
                orderSource = _fastItemCardOrderSource,
                orderedPlayers = _options.IncludeDiagnostics
                    ? _fastItemCardOrderedPlayers.Select((Func<nint, string>)Hex).ToArray()
                    : null,
                objects = payloadObjects,
                mode = report.ScanMode,
                cachedPages = report.CachedPageCount,
                superblocks4M = _interactionItemCardAllocatorSuperblocks.Count,
                slabs64K = _interactionItemCardAllocatorSlabs.Count,
                dynamicCachedSlabs64K = 0,
                dynamicPersistentSlabs64K = 0,
                allocatorSlabs64K = _interactionItemCardAllocatorSlabs.Count,
                allocatorBytes64K = _interactionItemCardAllocatorSlabs.Count * 65_536L,
                dynamicChunks4M = _interactionItemCardAllocatorSuperblocks.Count,
                dynamicRepresentatives64K = _interactionItemCardAllocatorSlabs.Count,
                dynamicHead = Hex(0),
                dynamicProposals = 0,
                wrappers = report.Objects.Count,
                unmatchedWrappers = report.Objects.Count(item => string.IsNullOrWhiteSpace(item.BaseId)),
                aliases = _fastItemCardAliases.Count,
                aliasScanMs = _fastItemCardLastAliasRefreshMs,
                aliasAgeMs = _fastItemCardLastAliasSuccessAt == 0
                    ? -1
                    : Math.Max(0, Environment.TickCount64 - _fastItemCardLastAliasSuccessAt),
                aliasStatus = _fastItemCardAliasStatus,
                // Diagnostic only: private tooltip/cache pointers are useful
                // while reverse-engineering ownership edges but are not part
                // of the public app payload.
                all = _options.IncludeDiagnostics
                    ? report.Objects.Take(64).Select(item => new
                    {
                        wrapper = item.Object,
                        selected = item.SelectedItem,
                        player = item.Player
                    }).ToArray()
                    : null,
                validatedVtableRvas = _options.IncludeDiagnostics
                    ? _interactionItemCardValidatedVtableRvas.OrderBy(rva => rva)
                        .Select(rva => $"0x{rva:X}")
                        .ToArray()
                    : null,
                elapsedMs = report.ElapsedMs
            };
        }
        catch (Exception ex)
        {
            // The process DTO is captured before Reset so the failure payload can still name the
            // process; pid falls back to the configured option.
            var lastProcess = _process is null ? null : ProcessDto.From(_process);
            Reset();
            // Exception payloads pass through the same gate, so repeated failures are throttled
            // like other fast failures.
            return CoalesceFastFailure(new
            {
                kind = "item-card-fast",
                strict = false,
                system = false,
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sequence = ++_interactionSequence,
                process = lastProcess,
                pid = lastProcess?.Pid ?? _options.Pid,
                error = ex.Message,
                type = ex.GetType().Name
            });
        }
    }

    object? CoalesceFastFailure(object payload)
        => _fastFailureEmissionGate.ShouldEmit(Environment.TickCount64) ? payload : null;

    /// <summary>
    /// Each object address is masked down to its 64 KiB boundary, so 0x7FF612345678 marks slab
    /// 0x7FF612340000 as hot.
    /// </summary>
    void RememberFastItemCardSlabs(InteractionItemCardReport report)
    {
        foreach (var item in report.Objects)
            if (TryParseHexPointer(item.Object, out var address)) _fastItemCardHotSlabs.Add(address & ~0xFFFFL);
        // Fast roots come from the complete type-token pass; once a slab is outside that set it cannot
        // become a valid wrapper and must not preempt proven slabs.
        _fastItemCardHotSlabs.RemoveWhere(slab => !_interactionItemCardAllocatorSlabs.Contains(slab));
    }

    /// <summary>
    /// Rebuilds the alias map from the live entity list. On a read failure it keeps the previous
    /// aliases, and it throws after 250 ms of consecutive failures; CaptureFastItemCard catches
    /// that and resets the session.
    /// </summary>
    void RefreshFastItemCardAliases(
        long now,
        IReadOnlySet<long> selectedItemPointers,
        bool collectAllLiveWrappers = false)
    {
        var started = Stopwatch.StartNew();
        _fastItemCardLastAliasAttemptAt = now;
        var list = AreaEntityListReader.ReadEntities(_reader!, _areaInstance);
        if (!list.Success)
        {
            var failureNow = Environment.TickCount64;
            // The post-increment means only the first failure in a run records the start time.
            if (_fastItemCardEntityListFailures++ == 0)
                _fastItemCardEntityListFailureStartedAt = failureNow;
            _fastItemCardAliasStatus = $"entity list unavailable; retry {_fastItemCardEntityListFailures}; retained last valid aliases";
            _fastItemCardLastAliasRefreshMs = started.ElapsedMilliseconds;
            // With failures at 0, 100 and 260 ms, the third throws because 260 is at least 250.
            if (failureNow - _fastItemCardEntityListFailureStartedAt >= 250)
                throw new InvalidOperationException(
                    "Fast item-card entity list remained unavailable for 250 ms; reattaching automatically.");
            return;
        }
        _fastItemCardEntityListFailures = 0;
        _fastItemCardEntityListFailureStartedAt = 0;
        var aliasCache = new ComponentIndexCache { AddressMemoActive = true };
        var aliasPathCache = new EntityPathCache();
        // The player order is revalidated every 100 ms until it is reliable, then every 1000 ms.
        // An unreliable result updates only the source, and only when no reliable order was ever
        // found, so a known good order is kept.
        var orderInterval = _fastItemCardOrderReliable ? 1_000 : 100;
        if (now - _fastItemCardLastOrderValidationAt >= orderInterval)
        {
            _fastItemCardLastOrderValidationAt = now;
            var resolvedOrder = PlayerSlotVectorResolver.Resolve(
                _reader!,
                _areaInstance,
                list.Entities,
                aliasPathCache);
            if (resolvedOrder.IsReliable)
            {
                _fastItemCardOrderReliable = true;
                _fastItemCardOrderSource = resolvedOrder.Source;
                _fastItemCardOrderedPlayers = resolvedOrder.OrderedPlayers.Take(2).ToArray();
            }
            else if (!_fastItemCardOrderReliable)
            {
                _fastItemCardOrderSource = resolvedOrder.Source;
            }
        }
        var aliases = new Dictionary<long, InteractionPointerAlias>();
        var wrapperCount = 0;
        var scannedEntities = new HashSet<nint>();
        // Pass shares scannedEntities, so an entity already checked in the main list is skipped in
        // the high-id pass. wrapperCount counts every non-null resolution, including rejected
        // ones.
        void Pass(IReadOnlyList<nint> candidates)
        {
            foreach (var wrapper in candidates)
            {
                if (wrapper == 0 || !scannedEntities.Add(wrapper)) continue;
                var resolution = InteractionUiScanner.ReadItemOnGroundWrapper(
                    _reader!,
                    wrapper,
                    1,
                    _areaInstance,
                    aliasCache,
                    aliasPathCache);
                if (resolution is null) continue;
                wrapperCount++;
                // A resolution is accepted only for that exact route, a plausible item entity and
                // player 1 or 2.
                if (resolution.Route != "Entity.GetComponent(ItemOnGround)"
                    || !resolution.ItemEntity.HasValue
                    || !resolution.ItemEntity.Value.IsPlausibleUserPointer()
                    || !resolution.Player.HasValue || resolution.Player.Value is not (1 or 2))
                    continue;
                var itemEntity = (long)resolution.ItemEntity.Value;
                // In selected mode only pointers currently displayed are kept. A later wrapper for
                // the same item entity overwrites the earlier one.
                if (!collectAllLiveWrappers && !selectedItemPointers.Contains(itemEntity))
                    continue;
                // When BaseId is missing, the name read from the item data source object is used
                // instead.
                aliases[itemEntity] = new InteractionPointerAlias(
                    Hex((nint)itemEntity),
                    resolution.BaseId
                    ?? PropertyDescriptionReader.ReadPathOfBuilding(
                        _reader!, resolution.ItemDataSourceObject, resolution.ItemDataProbeBytes)?.BaseName,
                    resolution.RarityId,
                    resolution.VisualIdentity,
                    resolution.Player.Value,
                    resolution.Route,
                    resolution.Score,
                    Hex(wrapper));
            }
        }
        Pass(list.Entities);
        // High-id entities are scanned only when the main list produced no aliases.
        if (aliases.Count == 0)
        {
            var highId = AreaEntityListReader.ReadHighIdEntities(_reader!, _areaInstance, list.EntityListOffset);
            Pass(highId);
        }
        // The map is replaced as a whole, even when empty, so aliases for pointers no longer
        // selected are dropped on every successful refresh.
        _fastItemCardAliases = aliases;
        _fastItemCardLastAliasSuccessAt = Environment.TickCount64;
        _fastItemCardLastAliasRefreshMs = started.ElapsedMilliseconds;
        _fastItemCardAliasStatus = collectAllLiveWrappers
            ? $"sampled {aliases.Count} live ground-item pointers from {wrapperCount} wrappers ({scannedEntities.Count} entities checked)"
            : $"matched {aliases.Count}/{selectedItemPointers.Count} selected pointers from {wrapperCount} live wrappers ({scannedEntities.Count} entities checked)";
    }
}
