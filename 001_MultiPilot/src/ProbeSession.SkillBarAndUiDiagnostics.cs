/*
 * Builds diagnostic reports as anonymous objects from another process's memory, through the shared
 * _reader and _cache that must already be set. ReadSkillBarIdDiscovery starts from a reliable
 * inventory-chain candidate and, for each player data pointer, looks for runs of (id, container
 * index) pairs near the inventories vector. It then uses the ids it finds to search the player's
 * Actor component for pointer vectors, follows container headers to skill id strings, and dumps
 * two fixed tables beside the player data. ReadUiSkillIcons and ReadUiBindPrompt both read the
 * _uiWatchNodes list that ReadUiWatch fills. The first builds that list only when it is missing,
 * while the second always clears and rebuilds it, so it changes what later calls see.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;

internal sealed partial class ProbeSession
{
    private object ReadSkillBarIdDiscovery(PlayerSlotResolution playerSlots)
    {
        // Without a reliable candidate only the status is returned and no player memory is read.
        var anchor = ResolveStrictInventoryChain(playerSlots);
        if (!anchor.Reliable || anchor.Candidate is not { } candidate)
            return new { query = anchor.Status };
        var reader = _reader!;
        var players = new List<object>();
        for (var playerIndex = 0; playerIndex < candidate.PlayerDataPointers.Count; playerIndex++)
        {
            var playerData = candidate.PlayerDataPointers[playerIndex];
            // When there are fewer mapped players than data pointers this yields the default
            // value, which later fails the 1..2 slot check, so no Actor scans run for that player.
            var mappedSlot = candidate.MappedPlayers.ElementAtOrDefault(playerIndex);
            // The window starts 768 bytes before the inventories vector, clamped at zero; with the
            // vector at 0x1000 it starts at 0xD00, while a vector at 0x200 starts it at 0.
            var startOffset = Math.Max(0, candidate.InventoriesVectorOffset - 768);
            const int windowSize = 0x2000;
            // A partial read is accepted, but fewer than 64 bytes records an error entry for this
            // player and moves on.
            if (!reader.TryReadBytesPartial(playerData + startOffset, windowSize, out var window, out _) || window.Length < 64)
            {
                players.Add(new { mappedSlot, playerData = Hex(playerData), error = "window unreadable" });
                continue;
            }

            var clusters = new List<object>();
            var idSet = new HashSet<ushort>();
            // Each candidate run holds BindSlotFirstInventoryId entries of 4 bytes, a ushort id
            // followed by a ushort container index; the loop bound keeps the whole run inside the
            // window, and the 2-byte stride lets accepted runs overlap.
            for (var position = 0; position + BindSlotFirstInventoryId * 4 <= window.Length; position += 2)
            {
                var pairs = new List<(ushort Id, ushort ContainerIndex)>(BindSlotFirstInventoryId);
                for (var k = 0; k < BindSlotFirstInventoryId; k++)
                    pairs.Add((BitConverter.ToUInt16(window, position + k * 4), BitConverter.ToUInt16(window, position + k * 4 + 2)));
                var nonZeroIds = pairs.Count(p => p.Id != 0);
                var allContiguous = pairs.All(p => p.ContainerIndex == 65535);
                var distinctNonZero = pairs.Where(p => p.Id != 0).Select(p => p.Id).Distinct().Count();
                // A run is kept only if every container index is 65535 and it holds 2 to 12
                // non-zero ids, all different; zero ids may sit between them as gaps.
                if (!allContiguous || nonZeroIds < 2 || nonZeroIds > 12 || distinctNonZero < 2 || distinctNonZero != nonZeroIds)
                    continue;
                // Ids from every accepted run are pooled per player and later serve as the search
                // set for the Actor containers.
                foreach (var (id, _) in pairs)
                    if (id != 0) idSet.Add(id);
                // dataOffset is signed relative to the inventories vector: start 0xD00, position
                // 0x10 and vector 0x1000 give 0xD10 - 0x1000, shown as -0x2F0.
                clusters.Add(new
                {
                    dataOffset = $"{(startOffset + position - candidate.InventoriesVectorOffset >= 0 ? "+" : "-")}0x{Math.Abs(startOffset + position - candidate.InventoriesVectorOffset):X}",
                    absolute = Hex(playerData + startOffset + position),
                    nonZeroIds,
                    distinctNonZero,
                    entries = pairs.Select((pair, i) => new { slot = i, id = pair.Id, containerIndex = pair.ContainerIndex }).ToArray()
                });
                // The cluster list is capped at 24, which also ends the scan of the window.
                if (clusters.Count >= 24) break;
            }

            // Resolve the player's Actor component and scan its pointer vectors for containers
            // whose fields hold the ids found in the contiguous BindSlot clusters.
            IntPtr actorComponent = mappedSlot is >= 1 and <= 2 && playerSlots.OrderedPlayers.Count >= mappedSlot
                ? playerSlots.OrderedPlayers[mappedSlot - 1]
                : IntPtr.Zero;
            var actorContainerClusters = new List<object>();
            // This is the same set object as idSet, not a copy.
            var containerScanIds = idSet;
            if (actorComponent != IntPtr.Zero && containerScanIds.Count > 0)
            {
                var actorHead = TorraLix.Offsets.Reading.AreaEntityListReader.ResolveComponentByName(
                    reader, actorComponent, "Actor", null, _cache!);
                // A zero component head or a read of 16 bytes or fewer skips the whole cluster
                // scan.
                if (actorHead != 0 && reader.TryReadBytesPartial(actorHead, 0x1400, out var actorWindow, out _) && actorWindow.Length > 16)
                {
                    for (var actorOffset = 0; actorOffset + 16 <= actorWindow.Length; actorOffset += 8)
                    {
                        var begin = BitConverter.ToInt64(actorWindow, actorOffset);
                        var end = BitConverter.ToInt64(actorWindow, actorOffset + 8);
                        // Each 8-aligned pair of adjacent qwords is treated as the begin and end
                        // of a vector of 8-byte pointers: begin must look like a user pointer, end
                        // must lie above it, and the span must be a multiple of 8.
                        if (!begin.IsPlausibleUserPointer() || end <= begin || (end - begin) % 8 != 0) continue;
                        var pointerCount = (int)((end - begin) / 8);
                        // Only vectors of 1 to 64 entries are read, and they must be read in full.
                        if (pointerCount is < 1 or > 64 || !reader.TryReadBytesExact((IntPtr)begin, pointerCount * 8, out var vectorBuffer))
                            continue;
                        // Counts, for each even offset within a container's first 0x80 bytes, how
                        // many ushort hits from the id set fall there across this vector's
                        // containers; three containers holding a known id at +0x10 give {0x10: 3}.
                        var idHitsByOffset = new Dictionary<int, int>();
                        var readContainers = new List<(IntPtr Pointer, byte[] ContainerBytes)>();
                        for (var pointerIndex = 0; pointerIndex < pointerCount; pointerIndex++)
                        {
                            var container = BitConverter.ToInt64(vectorBuffer, pointerIndex * 8);
                            if (!container.IsPlausibleUserPointer() || !reader.TryReadBytesPartial((IntPtr)container, 0x80, out var containerBytes, out _) || containerBytes.Length < 8)
                                continue;
                            readContainers.Add(((IntPtr)container, containerBytes));
                            for (var containerOffset = 0; containerOffset + 2 <= containerBytes.Length; containerOffset += 2)
                            {
                                var id = BitConverter.ToUInt16(containerBytes, containerOffset);
                                if (containerScanIds.Contains(id))
                                    idHitsByOffset[containerOffset] = idHitsByOffset.GetValueOrDefault(containerOffset) + 1;
                            }
                        }
                        // With no hits FirstOrDefault returns a zero count, so the vector is
                        // dropped by the next check like any offset with only one hit.
                        var best = idHitsByOffset.OrderByDescending(kv => kv.Value).FirstOrDefault();
                        if (best.Value < 2) continue;
                        // nonZeroIds here is the hit count at the best offset; firstBindSlot is
                        // null for any container whose buffer is too short to hold that offset.
                        actorContainerClusters.Add(new
                        {
                            vectorOffset = $"0x{actorOffset:X}",
                            vectorCount = pointerCount,
                            baseContainerOffset = $"0x{best.Key:X}",
                            nonZeroIds = best.Value,
                            containers = readContainers.Select(container => new
                            {
                                pointer = Hex(container.Pointer),
                                firstBytes = Convert.ToHexString(container.ContainerBytes, 0, Math.Min(64, container.ContainerBytes.Length)),
                                firstBindSlot = best.Key + 2 <= container.ContainerBytes.Length ? BitConverter.ToUInt16(container.ContainerBytes, best.Key) : (ushort?)null
                            }).ToArray()
                        });
                    }
                }
            }

            // Direct Actor-component inventory-table scan, independent of the global cluster heuristic.
            var actorDirectLocations = new List<object>();
            if (actorComponent != IntPtr.Zero)
            {
                // Unlike the cluster scan this runs even when no ids were found, needing only a
                // resolved Actor component.
                var actorHead2 = TorraLix.Offsets.Reading.AreaEntityListReader.ResolveComponentByName(
                    reader, actorComponent, "Actor", null, _cache!);
                if (actorHead2 != 0 && reader.TryReadBytesPartial(actorHead2, 0x1400, out var actorWindow2, out _) && actorWindow2.Length > 16)
                {
                    for (var actorOffset = 0; actorOffset + 16 <= actorWindow2.Length; actorOffset += 8)
                    {
                        var begin = BitConverter.ToInt64(actorWindow2, actorOffset);
                        var end = BitConverter.ToInt64(actorWindow2, actorOffset + 8);
                        if (!begin.IsPlausibleUserPointer() || end <= begin || (end - begin) % 8 != 0) continue;
                        var pointerCount = (int)((end - begin) / 8);
                        // This scan needs at least 3 pointers, and only the first 8 containers of
                        // each vector are examined.
                        if (pointerCount < 3 || pointerCount > 64 || !reader.TryReadBytesExact((IntPtr)begin, pointerCount * 8, out var vectorBuffer2))
                            continue;
                        var containers = new List<object>();
                        var nonEmptyContainers = 0;
                        for (var container = 0; container < Math.Min(pointerCount, 8); container++)
                        {
                            var containerPointer = BitConverter.ToInt64(vectorBuffer2, container * 8);
                            if (!containerPointer.IsPlausibleUserPointer() || !reader.TryReadBytesPartial((IntPtr)containerPointer, 0x60, out var containerWindow, out _) || containerWindow.Length < 32)
                                continue;
                            // Follow header pointer fields breadth-first (up to depth 4) and collect
                            // credible actor skill id strings, labelled with the field offset path.
                            var skillNames = new List<string>();
                            // Seeding visited with the container stops the walk from queueing the
                            // container again when a field points back to it.
                            var visited = new HashSet<long> { containerPointer };
                            var scan = new Queue<(IntPtr Pointer, string Path, int Depth)>();
                            scan.Enqueue(((IntPtr)containerPointer, "", 0));
                            // The name limit is checked only between dequeues, so a single header
                            // can push the list past three entries.
                            while (scan.Count > 0 && skillNames.Count < 3)
                            {
                                var (current, path, depth) = scan.Dequeue();
                                if (!reader.TryReadBytesPartial(current, 0x120, out var headerWindow, out _) || headerWindow.Length < 8)
                                    continue;
                                for (var headerOffset = 0; headerOffset + 8 <= headerWindow.Length; headerOffset += 8)
                                {
                                    // At the starting container the qword at +0x8 is never read as
                                    // a pointer or followed.
                                    if (depth == 0 && headerOffset == 8) continue;
                                    var p = BitConverter.ToInt64(headerWindow, headerOffset);
                                    if (!p.IsPlausibleUserPointer()) continue;
                                    // A pointer that yields a credible skill id is recorded and
                                    // not followed, while any other pointer is queued if it is
                                    // unseen and above depth 4; labels read like
                                    // "+0x10+0x28:text".
                                    var text = TryReadUtf16Whole(reader, (IntPtr)p);
                                    if (text is not null && IsCredibleActorSkillId(text))
                                        skillNames.Add($"{path}+0x{headerOffset:X}:{text}");
                                    else if (depth < 4 && visited.Add(p))
                                        scan.Enqueue(((IntPtr)p, $"{path}+0x{headerOffset:X}", depth + 1));
                                }
                            }
                            if (skillNames.Count > 0) nonEmptyContainers++;
                            containers.Add(new { index = container, pointer = Hex((IntPtr)containerPointer), firstBytes = Convert.ToHexString(containerWindow, 0, Math.Min(64, containerWindow.Length)), names = skillNames });
                        }
                        // Vectors where no container produced any name are left out of the report.
                        if (nonEmptyContainers == 0) continue;
                        actorDirectLocations.Add(new { vectorOffset = $"0x{actorOffset:X}", vectorCount = pointerCount, nonEmptyContainerCount = nonEmptyContainers, containers });
                    }
                }
            }

            uint[]? ids = null;
            string[]? names = null;
            string? inventoryPointerHex = null;
            // 148 bytes are 37 uint32 slots; a short read leaves ids null rather than partly
            // filled.
            if (reader.TryReadBytesPartial(playerData + BindSlotIdTableOffset, 148, out var idTable, out _) && idTable.Length == 148)
            {
                ids = Enumerable.Range(0, 37).Select(slot => BitConverter.ToUInt32(idTable, slot * 4)).ToArray();
            }
            // The 312 bytes start 16 before InventoryByIdTableOffset: the first qword is reported
            // as the inventory pointer, and 37 qwords follow from byte 16 (16 + 37 × 8 = 312).
            if (reader.TryReadBytesPartial(playerData + InventoryByIdTableOffset - 16, 312, out var namesWindow, out _) && namesWindow.Length == 312)
            {
                inventoryPointerHex = Hex((IntPtr)BitConverter.ToInt64(namesWindow, 0));
                names = Enumerable.Range(0, 37).Select(slot =>
                {
                    var ptr = BitConverter.ToInt64(namesWindow, 16 + slot * 8);
                    if (!ptr.IsPlausibleUserPointer()) return string.Empty;
                    // Implausible pointers give an empty string, and a pointer whose text cannot
                    // be read falls back to its hex address.
                    return TryReadUtf16(reader, (IntPtr)ptr, 64) ?? Hex((IntPtr)ptr);
                }).ToArray();
            }
            // The whole window is included as hex, so a full 0x2000-byte read adds 16384
            // characters per player.
            players.Add(new
            {
                mappedSlot,
                playerData = Hex(playerData),
                inventoriesVectorOffset = $"0x{candidate.InventoriesVectorOffset:X}",
                ids,
                inventoryPointer = inventoryPointerHex,
                names,
                window = Convert.ToHexString(window),
                clusters,
                actorContainerClusters,
                actorDirectLocations
            });
        }
        return new { query = anchor.Status, players };
    }

    // Scans the watched UI nodes for pointer fields (directly or one level deeper) that resolve
    // to SkillIcons, Gamepad or .dds strings.
    private object ReadUiSkillIcons()
    {
        // The node list is built only when it is missing; if it is still null afterwards the
        // method returns just a status.
        if (_uiWatchNodes is null) { ReadUiWatch(); if (_uiWatchNodes is null) return new { query = "ui tree unavailable" }; }
        var reader = _reader!;
        var results = new List<object>();
        var stringCache = new Dictionary<long, string?>();
        // Caches every lookup by address, failed ones as null included, so a string shared by many
        // nodes is read once per call.
        string? Probe(long address) => stringCache.TryGetValue(address, out var cached) ? cached : stringCache[address] = TryReadUtf16At(reader, (nint)address);
        foreach (var (node, path) in _uiWatchNodes)
        {
            // 320 bytes give 40 qword fields per node.
            if (!reader.TryReadBytesPartial(node, 320, out var window, out _) || window.Length < 8) continue;
            var strings = new List<string>();
            // Each node collects at most four matches; a field adds either its own direct match or
            // its first nested match, because the inner loop breaks after one hit.
            for (var fieldOffset = 0; fieldOffset + 8 <= window.Length && strings.Count < 4; fieldOffset += 8)
            {
                var p = BitConverter.ToInt64(window, fieldOffset);
                if (!p.IsPlausibleUserPointer()) continue;
                var text = Probe(p);
                if (text is not null && (text.Contains("SkillIcons", StringComparison.OrdinalIgnoreCase) || text.Contains("Gamepad", StringComparison.OrdinalIgnoreCase) || text.Contains(".dds", StringComparison.OrdinalIgnoreCase)))
                    strings.Add($"+0x{fieldOffset:X}:{text}");
                else if (reader.TryReadBytesPartial((IntPtr)p, 288, out var inner, out _) && inner.Length >= 8)
                    for (var innerOffset = 0; innerOffset + 8 <= inner.Length; innerOffset += 8)
                    {
                        var q = BitConverter.ToInt64(inner, innerOffset);
                        if (!q.IsPlausibleUserPointer()) continue;
                        var text2 = Probe(q);
                        if (text2 is not null && (text2.Contains("SkillIcons", StringComparison.OrdinalIgnoreCase) || text2.Contains("Gamepad", StringComparison.OrdinalIgnoreCase) || text2.Contains(".dds", StringComparison.OrdinalIgnoreCase)))
                        { strings.Add($"+0x{fieldOffset:X}+0x{innerOffset:X}:{text2}"); break; }
                    }
            }
            if (strings.Count == 0) continue;
            // The return value is ignored, so testCount is whatever the call leaves in tc.
            reader.TryReadInt32(node + 0x88, out var tc);
            results.Add(new { path, testCount = tc, node = Hex(node), strings });
            // Reporting stops after 6000 matching nodes.
            if (results.Count >= 6000) break;
        }
        // clusters is the total number of watched nodes, not the number that matched.
        return new { clusters = _uiWatchNodes.Count, nodes = results };
    }

    // Rebuilds the UI node list, finds nodes whose strings carry the bind prompt text and
    // reports the subtrees under their nearest known ancestors.
    private object ReadUiBindPrompt()
    {
        var reader = _reader!;
        // Clearing the list and baseline forces ReadUiWatch to rebuild from scratch, and later
        // ReadUiSkillIcons calls reuse the rebuilt list.
        _uiWatchNodes = null;
        _uiWatchBaseline.Clear();
        ReadUiWatch();
        if (_uiWatchNodes is null) return new { query = "ui tree unavailable" };
        // ToDictionary throws if two watched nodes share a path, so paths must be unique.
        var lookup = _uiWatchNodes.ToDictionary(n => n.Path, n => n.Node, StringComparer.Ordinal);
        // Report the prompt nodes plus the nodes under their nearest ancestors.
        var promptNodes = new List<(IntPtr Node, string Path)>();
        foreach (var (node, path) in _uiWatchNodes)
        {
            // A node counts as a prompt if any string it returns contains either phrase, ignoring
            // case; at most 12 are gathered.
            if (!Strings(node, 6).Any(s => s.Contains("Select button to bind", StringComparison.OrdinalIgnoreCase) || s.Contains("Permafrost", StringComparison.OrdinalIgnoreCase)))
                continue;
            promptNodes.Add((node, path));
            if (promptNodes.Count >= 12) break;
        }
        var ancestors = new List<object>();
        // Only the first three prompts get ancestor reports.
        foreach (var (promptNode, promptPath) in promptNodes.Take(3))
        {
            var parts = promptPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Climbs one to four levels without ever reaching the root; for "/a/b/c/d", depth 1
            // gives "/a/b/c" and depth 3 gives "/a".
            for (var depth = 1; depth <= 4 && parts.Length - depth >= 1; depth++)
            {
                var ancestorPath = "/" + string.Join('/', parts.Take(parts.Length - depth));
                // Ancestors that are not themselves watched nodes are skipped, and the next level
                // up is tried.
                if (!lookup.TryGetValue(ancestorPath, out _)) continue;
                // Takes the ancestor itself plus descendants at most four slashes deeper, capped
                // at 400 nodes.
                var under = _uiWatchNodes.Where(n => n.Path.StartsWith(ancestorPath + "/", StringComparison.Ordinal) || n.Path == ancestorPath)
                    .Where(n => n.Path.Count(c => c == '/') - ancestorPath.Count(c => c == '/') <= 4).Take(400).ToArray();
                // Paths over 150 characters keep only the part after the first 150, so a
                // 170-character path shows its last 20.
                ancestors.Add(new { prompt = promptPath, depth, ancestorPath, count = under.Length, nodes = under.Select(u => new { path = u.Path.Length > 150 ? u.Path[150..] : u.Path, node = Hex(u.Node), strings = Strings(u.Node) }).ToArray() });
                // Climbing stops once an ancestor's subtree holds at least 14 nodes.
                if (under.Length >= 14) break;
            }
        }
        // Prompt nodes are reported with the default Strings overload instead of the 6 used to
        // detect them.
        var nodes = promptNodes.Select(n => new { path = n.Path, strings = Strings(n.Node) }).ToArray();
        return new { nodes, ancestors };
    }
}
