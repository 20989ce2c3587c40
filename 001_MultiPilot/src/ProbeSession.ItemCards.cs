using System.Diagnostics;
using System.Security.Cryptography;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

internal sealed partial class ProbeSession
{
    // The item-card allocator: 64 KiB slabs inside 4 MiB superblocks, cut into 1792-byte slots;
    // the card sub-object sits 800 bytes into its slot and links its selected item at +0x100; the
    // owner item at +0x10 holds the player context at +0x300.
    private const int CardSlotSize = 1792, CardSubobjectOffset = 800, CardSelectedItemOffset = 0x100, CardOwnerItemOffset = 0x10;
    private const long SlabBytes = 0x10000, SuperblockBytes = 0x40_0000;
    private const uint MemPrivate = 0x20000, WritableProtections = 0xCC;

    /// <summary>Counters of one scan over memory.</summary>
    private sealed class MemoryScanStats
    {
        public int Regions, Slots, ModuleVtables;
        public long Bytes;
    }

    /// <summary>Null for entities that are not ground loot.</summary>
    private sealed record LootRead(string BaseId, string Name, string ItemClass);

    private LootRead? TryReadLoot(nint entity, MonsterEntitySnapshot read)
    {
        var inner = WorldItemReader.ResolveInnerItem(_reader!, entity, read.Path, _cache!, out _);
        if (inner == 0)
            return null;
        var path = ServerInventoryReader.ReadEntityPath(_reader!, inner);
        var name = ItemNameCatalog.Default.Resolve(path);
        return new LootRead(LootMetadata.BaseId(path) ?? ShortName(path), string.IsNullOrWhiteSpace(name) ? ShortName(path) : name, LootMetadata.Classify(path));
    }

    /// <summary>
    /// The full type-token pass: every slot of the private writable memory whose sub-object starts
    /// with a module vtable and links an alias. Its slabs, superblocks and vtables are kept for the
    /// fast slab scans.
    /// </summary>
    private InteractionItemCardReport ScanAllocatorItemCardObjects(IReadOnlyDictionary<long, InteractionPointerAlias> aliases)
    {
        var stopwatch = Stopwatch.StartNew();
        var stats = new MemoryScanStats();
        var objects = new List<InteractionItemCardObject>();
        foreach (var (subobject, rva, link) in CardSlots(WritableChunks(0, long.MaxValue, stats), stats))
        {
            if (!aliases.TryGetValue(link, out var alias))
                continue;
            _interactionItemCardAllocatorSlabs.Add(subobject & ~(SlabBytes - 1));
            _interactionItemCardAllocatorSuperblocks.Add(subobject & ~(SuperblockBytes - 1));
            _interactionItemCardValidatedVtableRvas.Add(rva);
            objects.Add(CardObject(subobject, rva, link, alias));
        }

        return CardReport("type-token full pass", _interactionItemCardAllocatorSlabs.Count, stats, stopwatch, objects);
    }

    /// <summary>
    /// The same slot test over the given slabs only, read through the fast read handle; a slot
    /// whose vtable the full pass proved counts, and one without an alias comes back unnamed.
    /// With no slab known yet the full pass runs instead.
    /// </summary>
    private InteractionItemCardReport ScanGroundItemCardObjects(IReadOnlyDictionary<long, InteractionPointerAlias> aliases, IReadOnlyList<long> slabs)
    {
        if (slabs.Count == 0 || _fastItemCardReadHandle == 0)
            return ScanAllocatorItemCardObjects(aliases);
        var stopwatch = Stopwatch.StartNew();
        var stats = new MemoryScanStats();
        var objects = new List<InteractionItemCardObject>();
        foreach (var (subobject, rva, link) in CardSlots(SlabChunks(slabs, stats), stats))
            if (_interactionItemCardValidatedVtableRvas.Contains(rva))
                objects.Add(CardObject(subobject, rva, link, aliases.GetValueOrDefault(link)));
        return CardReport("cached-slab pass", slabs.Count, stats, stopwatch, objects);
    }

    /// <summary>
    /// The full pass for backpack cards: slots whose sub-object starts with a module vtable and
    /// links a backpack item alias, with the card's player context joined to the ordered players.
    /// </summary>
    private InventoryAllocatorCardReport ScanInventoryAllocatorCardObjects(IReadOnlyDictionary<long, InventoryCardPointerAlias> aliases, IReadOnlyList<nint> orderedPlayers)
    {
        var stopwatch = Stopwatch.StartNew();
        var stats = new MemoryScanStats();
        var objects = new List<InventoryAllocatorCardObject>();
        var slabs = new HashSet<long>();
        var superblocks = new HashSet<long>();
        var players = orderedPlayers.Take(2).ToList();
        foreach (var (subobject, rva, link) in CardSlots(WritableChunks(0, long.MaxValue, stats), stats))
        {
            if (!aliases.TryGetValue(link, out var alias))
                continue;
            var slab = subobject & ~(SlabBytes - 1);
            var superblock = subobject & ~(SuperblockBytes - 1);
            slabs.Add(slab);
            superblocks.Add(superblock);
            TryReadPlausiblePointer((nint)(subobject + CardOwnerItemOffset), out var context);
            nint contextPlayer = 0;
            if (context != 0)
                TryReadPlausiblePointer(context + InventoryFeedDecoder.OwnerEntityOffset, out contextPlayer);
            var player = contextPlayer == 0 ? 0 : players.IndexOf(contextPlayer) + 1;
            _reader!.TryReadInt64((nint)(subobject + 8), out var self);
            _reader.TryReadInt64((nint)(subobject + 0xB8), out var parent);
            _reader.TryRead<uint>((nint)(subobject + 0x168), out var flags);
            _reader.TryReadBytesPartial((nint)subobject, CardSelectedItemOffset, out var window, out _);
            objects.Add(new InventoryAllocatorCardObject(
                Hex((nint)superblock), Hex((nint)slab), (int)((slab - superblock) / SlabBytes), (int)((subobject - CardSubobjectOffset - slab) / CardSlotSize),
                Hex((nint)(subobject - CardSubobjectOffset)), CardSlotSize, Hex((nint)subobject), CardSubobjectOffset,
                Hex((nint)(_process!.BaseAddress + (nint)rva)), rva, context == 0 ? null : Hex(context), contextPlayer == 0 ? null : Hex(contextPlayer), player,
                Hex((nint)link), link.IsPlausibleUserPointer(), alias, player == 0 ? null : player == alias.Player,
                Hex((nint)self), self == subobject, Hex((nint)parent), $"0x{flags:X8}",
                window.Length == 0 ? null : Convert.ToHexString(SHA256.HashData(window))[..16]));
        }

        return new InventoryAllocatorCardReport("type-token full pass", CardSlotSize, CardSubobjectOffset, CardSelectedItemOffset, stats.Regions,
            stats.ModuleVtables, superblocks.Count, slabs.Count, stats.Slots, stats.ModuleVtables, objects.Count(o => o.Player != 0), objects.Count,
            stats.Bytes, stopwatch.ElapsedMilliseconds, objects);
    }

    /// <summary>
    /// Every memory slot that holds an alias pointer, within 4 GiB of the aliases, with the nearest
    /// object before it that starts with a module vtable. At most 512 references.
    /// </summary>
    private InteractionLootReverseReport ScanReverseLootReferences(IReadOnlyDictionary<long, InteractionPointerAlias> aliases)
    {
        var stopwatch = Stopwatch.StartNew();
        var stats = new MemoryScanStats();
        var references = new List<InteractionLootReverseReference>();
        var targets = aliases.Keys.Where(key => key.IsPlausibleUserPointer()).ToArray();
        if (targets.Length > 0)
        {
            var minimum = Math.Max(0x1_0000, targets.Min() - (4L << 30));
            var maximum = targets.Max() > long.MaxValue - (4L << 30) ? long.MaxValue : targets.Max() + (4L << 30);
            foreach (var (address, bytes) in WritableChunks(minimum, maximum, stats))
            {
                for (var offset = (int)((8 - (address & 7)) & 7); offset + 8 <= bytes.Length && references.Count < 512; offset += 8)
                {
                    var value = BitConverter.ToInt64(bytes, offset);
                    if (!aliases.TryGetValue(value, out var alias))
                        continue;
                    var slot = address + offset;
                    FindNearestModuleOwner(slot, out var owner, out var ownerOffset, out var ownerRva);
                    references.Add(new InteractionLootReverseReference(Hex((nint)slot), Hex((nint)value), alias.Kind, alias.BaseId ?? "", alias.Loot?.Name ?? "",
                        owner == 0 ? null : Hex(owner), owner == 0 ? null : ownerOffset, owner == 0 ? null : ownerRva));
                }
            }
        }

        return new InteractionLootReverseReport(stats.Regions, stats.Bytes, targets.Length, stopwatch.ElapsedMilliseconds, references);
    }

    /// <summary>
    /// A card's player: the player context of its owner item (+0x10, then +0x300) among the ordered
    /// players, 1-based; null when it is none of them.
    /// </summary>
    private int? ResolveItemCardPlayer(long ownerAddress)
    {
        if (!TryReadPlausiblePointer((nint)(ownerAddress + CardOwnerItemOffset), out var ownerItem)
            || !TryReadPlausiblePointer(ownerItem + InventoryFeedDecoder.OwnerEntityOffset, out var context))
            return null;
        var index = Array.IndexOf(_fastItemCardOrderedPlayers, context);
        return index < 0 ? null : index + 1;
    }

    private void ResetInteractionItemCardDiscovery()
    {
        _interactionItemCardAllocatorSlabs.Clear();
        _interactionItemCardAllocatorSuperblocks.Clear();
        _interactionItemCardValidatedVtableRvas.Clear();
        _fastItemCardAliases = new Dictionary<long, InteractionPointerAlias>();
        _fastItemCardHotSlabs.Clear();
        _fastItemCardColdSlabCursor = 0;
        _fastItemCardRawSignature = null;
        _fastItemCardSignature = null;
    }

    /// <summary>
    /// A bounded walk of the pointer fields from P1's entity (three levels, 256 nodes, 0x200 bytes a
    /// node): fields holding alias pointers, and nodes whose interaction owner (+48) names an alias
    /// as its action target (+304).
    /// </summary>
    private object ReadInteractionPointerGraph(nint player, string playerPath, IReadOnlyDictionary<long, InteractionPointerAlias> aliases)
    {
        var nodes = new List<InteractionGraphNode>();
        var references = new List<InteractionPointerReference>();
        var shapes = new List<InteractionShapeCandidate>();
        var seen = new HashSet<nint> { player };
        var queue = new Queue<InteractionGraphNode>([new InteractionGraphNode(player, playerPath, 0)]);
        while (queue.TryDequeue(out var node) && nodes.Count < 256)
        {
            if (!_reader!.TryReadBytesPartial(node.Address, 0x200, out var window, out _) || window.Length < 8)
                continue;
            nodes.Add(node);
            for (var offset = 0; offset + 8 <= window.Length; offset += 8)
            {
                var value = BitConverter.ToInt64(window, offset);
                if (aliases.TryGetValue(value, out var alias))
                    references.Add(new InteractionPointerReference(Hex(node.Address), node.Path, node.Depth, offset, Hex((nint)value), alias.Kind, alias.BaseId ?? "", alias.Loot?.Name ?? ""));
                else if (node.Depth < 3 && value.IsPlausibleUserPointer() && seen.Add((nint)value))
                    queue.Enqueue(new InteractionGraphNode((nint)value, $"{node.Path}+0x{offset:X}", node.Depth + 1));
            }

            if (TryReadPointer(node.Address + 48, out var owner) && TryReadPointer(owner + 304, out var target) && aliases.ContainsKey(target))
            {
                TryReadPointer(owner + 40, out var child);
                _reader.TryReadBytesPartial(target, 64, out var targetBytes, out _);
                shapes.Add(new InteractionShapeCandidate(Hex(node.Address), node.Path, node.Depth, Hex(owner), Hex(child), Hex(target),
                    Convert.ToHexString(SHA256.HashData(targetBytes))[..16]));
            }
        }

        return new
        {
            Nodes = nodes.Count,
            Visited = nodes.Take(64).Select(node => new { Address = Hex(node.Address), node.Path, node.Depth }).ToArray(),
            References = references,
            ShapeCandidates = shapes
        };
    }

    /// <summary>The fields of the live-target object that hold alias pointers, i.e. what it focuses.</summary>
    private IReadOnlyList<InteractionPointerReference> ReadFocusedInteractionPointers(nint owner, IReadOnlyDictionary<long, InteractionPointerAlias> aliases)
    {
        if (owner == 0 || !_reader!.TryReadBytesPartial(owner, 0x200, out var window, out _))
            return [];
        var focused = new List<InteractionPointerReference>();
        for (var offset = 0; offset + 8 <= window.Length; offset += 8)
            if (BitConverter.ToInt64(window, offset) is var value && aliases.TryGetValue(value, out var alias))
                focused.Add(new InteractionPointerReference(Hex(owner), "", 0, offset, Hex((nint)value), alias.Kind, alias.BaseId ?? "", alias.Loot?.Name ?? ""));
        return focused;
    }

    private InteractionItemCardObject CardObject(long subobject, long rva, long link, InteractionPointerAlias? alias)
        => new(Hex((nint)subobject), Hex((nint)link), "item-card", rva, alias?.Kind ?? "unmatched", alias?.BaseId ?? "",
            alias?.Loot?.Name ?? alias?.BaseId ?? "", alias?.Loot?.IsTargetable, alias?.Loot?.Distance,
            alias?.Player is 1 or 2 ? alias.Player : ResolveItemCardPlayer(subobject));

    private InteractionItemCardReport CardReport(string mode, int pages, MemoryScanStats stats, Stopwatch stopwatch, List<InteractionItemCardObject> objects)
        => new(string.Join(",", _interactionItemCardValidatedVtableRvas.Order().Select(rva => $"0x{rva:X}")), CardSelectedItemOffset, mode, pages,
            stats.Bytes, stopwatch.ElapsedMilliseconds, objects);

    /// <summary>
    /// The slots of every 64 KiB slab in the chunks whose sub-object starts with a pointer into the
    /// game module: the sub-object, its vtable RVA and its selected-item link.
    /// </summary>
    private IEnumerable<(long Subobject, long VtableRva, long Link)> CardSlots(IEnumerable<(long Address, byte[] Bytes)> chunks, MemoryScanStats stats)
    {
        long moduleBase = _process!.BaseAddress, moduleEnd = moduleBase + _process.ModuleSize;
        foreach (var (address, bytes) in chunks)
        {
            for (var slab = (address + SlabBytes - 1) & ~(SlabBytes - 1); slab < address + bytes.Length; slab += SlabBytes)
            {
                for (var slot = slab; slot + CardSubobjectOffset + CardSelectedItemOffset + 8 <= Math.Min(slab + SlabBytes, address + bytes.Length); slot += CardSlotSize)
                {
                    stats.Slots++;
                    var at = (int)(slot + CardSubobjectOffset - address);
                    var vtable = BitConverter.ToInt64(bytes, at);
                    if (vtable < moduleBase || vtable >= moduleEnd)
                        continue;
                    stats.ModuleVtables++;
                    yield return (slot + CardSubobjectOffset, vtable - moduleBase, BitConverter.ToInt64(bytes, at + CardSelectedItemOffset));
                }
            }
        }
    }

    /// <summary>The private writable regions between the two addresses, read in 8 MiB chunks.</summary>
    private IEnumerable<(long Address, byte[] Bytes)> WritableChunks(long minimum, long maximum, MemoryScanStats stats)
    {
        const int chunkSize = 8 << 20;
        foreach (var region in _reader!.EnumerateReadableRegions(minimum, maximum)
                     .Where(region => region.Type == MemPrivate && (region.Protect & WritableProtections) != 0))
        {
            stats.Regions++;
            for (long offset = 0; offset < (long)region.RegionSize; offset += chunkSize)
            {
                var address = (long)region.BaseAddress + offset;
                if (_reader.TryReadBytesPartial((nint)address, (int)Math.Min(chunkSize, (long)region.RegionSize - offset), out var bytes, out _) && bytes.Length >= 8)
                {
                    stats.Bytes += bytes.Length;
                    yield return (address, bytes);
                }
            }
        }
    }

    /// <summary>The given slabs, read whole through the fast read handle; an unreadable slab is skipped.</summary>
    private IEnumerable<(long Address, byte[] Bytes)> SlabChunks(IReadOnlyList<long> slabs, MemoryScanStats stats)
    {
        foreach (var slab in slabs)
        {
            var bytes = new byte[SlabBytes];
            if (!NativeProcessMemory.TryRead(_fastItemCardReadHandle, slab, bytes, out _))
                continue;
            stats.Regions++;
            stats.Bytes += bytes.Length;
            yield return (slab, bytes);
        }
    }
}
