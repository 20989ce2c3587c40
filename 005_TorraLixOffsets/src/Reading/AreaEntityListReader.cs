using System.Buffers.Binary;
using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>The live entities of an area, and where their list was read (the other maps sit beside it).</summary>
public sealed record AreaEntityList(bool Success, IReadOnlyList<nint> Entities, int EntityListOffset);

/// <summary>
/// The area instance of IngameState, its entity maps and an entity's components by name.
/// </summary>
public static class AreaEntityListReader
{
    public static bool TryResolveAreaInstance(ProcessMemoryReader reader, nint ingameState, out nint area)
    {
        area = 0;
        return ingameState != 0 && reader.TryReadPointer(ingameState + GameHelperInventoryOffsets.InGameStateAreaInstanceOffset, out area);
    }

    /// <summary>The awake entities in id order; not successful when the map fails any structural check.</summary>
    public static AreaEntityList ReadEntities(ProcessMemoryReader reader, nint area)
    {
        var success = TryReadEntityMap(reader, area + E.EntityListOffset, out var entities);
        return new AreaEntityList(success, entities, E.EntityListOffset);
    }

    /// <summary>The map the game keeps beside the live list for entities with high ids; empty when unreadable.</summary>
    public static IReadOnlyList<nint> ReadHighIdEntities(ProcessMemoryReader reader, nint area, int entityListOffset)
        => TryReadEntityMap(reader, area + entityListOffset + E.HighIdEntityMapDelta, out var entities) ? entities : [];

    /// <summary>
    /// The component's address, or 0 when the entity has no component of that name. The path, when
    /// given, keys the cached name→index table of the entity's type.
    /// </summary>
    public static nint ResolveComponentByName(
        ProcessMemoryReader reader,
        nint entity,
        string name,
        string? path = null,
        ComponentIndexCache? cache = null)
        => entity == 0 || string.IsNullOrEmpty(name) ? 0 : (cache ?? new ComponentIndexCache()).Resolve(reader, entity, name, path);

    /// <summary>
    /// Begin and end of an array of 8-byte values (a std::vector's first two fields) holding
    /// 1..max values, and the values; begin must be a plausible pointer.
    /// </summary>
    internal static bool TryReadPointerArray(ProcessMemoryReader reader, nint bounds, int max, out long[] values)
    {
        values = [];
        if (!reader.TryReadBytesExact(bounds, 16, out var bytes))
        {
            return false;
        }

        var begin = BinaryPrimitives.ReadInt64LittleEndian(bytes);
        var count = (BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8)) - begin) / 8;
        if (!begin.IsPlausibleUserPointer() || count < 1 || count > max || !reader.TryReadBytesExact((nint)begin, (int)count * 8, out var slots))
        {
            return false;
        }

        values = Enumerable.Range(0, (int)count).Select(i => BinaryPrimitives.ReadInt64LittleEndian(slots.AsSpan(i * 8))).ToArray();
        return true;
    }

    /// <summary>
    /// A std::map header (head node, size). The head node is the nil sentinel whose parent is the
    /// root; every other node must be a readable non-nil node, reached once, and their number must
    /// equal the size. Entities come back in id order; implausible values are left out.
    /// </summary>
    internal static bool TryReadEntityMap(ProcessMemoryReader reader, nint header, out IReadOnlyList<nint> entities)
    {
        entities = [];
        if (!reader.TryReadBytesExact(header, 16, out var headerBytes))
        {
            return false;
        }

        var head = BinaryPrimitives.ReadInt64LittleEndian(headerBytes);
        var size = BinaryPrimitives.ReadInt64LittleEndian(headerBytes.AsSpan(8));
        if (!head.IsPlausibleUserPointer() || size is < 0 or > E.MaxAreaEntities
            || !reader.TryReadBytesExact((nint)head, E.MapNodeSize, out var headNode) || headNode[E.MapNodeIsNilOffset] == 0)
        {
            return false;
        }

        var found = new List<(uint Id, long Entity)>();
        var visited = new HashSet<long>();
        var pending = new Stack<long>();
        pending.Push(BinaryPrimitives.ReadInt64LittleEndian(headNode.AsSpan(E.MapNodeParentOffset)));
        while (pending.TryPop(out var at))
        {
            if (at == head)
            {
                continue;
            }

            if (found.Count >= size || !visited.Add(at) || !at.IsPlausibleUserPointer()
                || !reader.TryReadBytesExact((nint)at, E.MapNodeSize, out var node) || node[E.MapNodeIsNilOffset] != 0)
            {
                return false;
            }

            found.Add((BinaryPrimitives.ReadUInt32LittleEndian(node.AsSpan(E.MapNodeKeyOffset)), BinaryPrimitives.ReadInt64LittleEndian(node.AsSpan(E.MapNodeValueOffset))));
            pending.Push(BinaryPrimitives.ReadInt64LittleEndian(node.AsSpan(E.MapNodeRightOffset)));
            pending.Push(BinaryPrimitives.ReadInt64LittleEndian(node.AsSpan(E.MapNodeLeftOffset)));
        }

        if (found.Count != size)
        {
            return false;
        }

        entities = found.Where(static node => node.Entity.IsPlausibleUserPointer()).OrderBy(static node => node.Id).Select(static node => (nint)node.Entity).ToArray();
        return true;
    }
}

/// <summary>The dormant entities the area keeps in its sleeping-entity map beside the live list.</summary>
public static class SleepingEntityMapReader
{
    /// <summary>Empty when the map is unreadable, so the caller retries later.</summary>
    public static IReadOnlyList<nint> Read(ProcessMemoryReader reader, nint area, int entityListOffset)
        => AreaEntityListReader.TryReadEntityMap(reader, area + entityListOffset + AreaEntityOffsets.SleepingEntityMapDelta, out var entities) ? entities : [];
}
