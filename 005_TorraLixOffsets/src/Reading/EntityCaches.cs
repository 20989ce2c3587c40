using System.Buffers.Binary;
using System.Text;
using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// Memoises component-name lookups. The name→index table is kept per entity type (its metadata
/// path, or its details object when no path is given); the entity's component-pointer array is
/// read once per scan, and <see cref="BeginScan"/> starts the next entity's scan. With
/// <see cref="AddressMemoActive"/> a resolved address is also kept per (entity, name) until the
/// cache is dropped, for callers that read many names of the same entities in one pass.
/// </summary>
public sealed class ComponentIndexCache
{
    private readonly Dictionary<string, IReadOnlyDictionary<string, int>> _indicesByType = new(StringComparer.Ordinal);
    private readonly Dictionary<(nint Entity, string Name), nint> _addresses = new();
    private nint _scanEntity;
    private nint[]? _scanComponents;
    private IReadOnlyDictionary<string, int>? _scanIndices;

    public bool AddressMemoActive { get; init; }

    public void BeginScan()
    {
        _scanEntity = 0;
        _scanComponents = null;
        _scanIndices = null;
    }

    internal nint Resolve(ProcessMemoryReader reader, nint entity, string name, string? path)
    {
        if (AddressMemoActive && _addresses.TryGetValue((entity, name), out var memo))
        {
            return memo;
        }

        if (_scanEntity != entity)
        {
            BeginScan();
            _scanEntity = entity;
            _scanComponents = ReadComponents(reader, entity);
        }

        if (_scanComponents is null)
        {
            return 0;
        }

        _scanIndices ??= ReadIndices(reader, entity, path);
        var address = _scanIndices.TryGetValue(name, out var index) && index < _scanComponents.Length ? _scanComponents[index] : 0;
        if (AddressMemoActive && address != 0)
        {
            _addresses[(entity, name)] = address;
        }

        return address;
    }

    /// <summary>Begin and end of the entity's component pointers; implausible slots read as 0.</summary>
    private static nint[]? ReadComponents(ProcessMemoryReader reader, nint entity)
        => AreaEntityListReader.TryReadPointerArray(reader, entity + GameHelperInventoryOffsets.EntityComponentListOffset, E.MaxComponents, out var slots)
            ? slots.Select(static slot => slot.IsPlausibleUserPointer() ? (nint)slot : 0).ToArray()
            : null;

    /// <summary>An unreadable table gives no names and is not kept, so a later scan reads it again.</summary>
    private IReadOnlyDictionary<string, int> ReadIndices(ProcessMemoryReader reader, nint entity, string? path)
    {
        var hasPath = !string.IsNullOrEmpty(path);
        if (hasPath && _indicesByType.TryGetValue(path!, out var known))
        {
            return known;
        }

        if (!reader.TryReadPointer(entity + GameHelperInventoryOffsets.EntityDetailsPtrOffset, out var details))
        {
            return new Dictionary<string, int>();
        }

        var key = hasPath ? path! : $"@{details:X}";
        if (_indicesByType.TryGetValue(key, out known))
        {
            return known;
        }

        if (!ServerInventoryReader.TryReadStdVector(reader, details + E.EntityDetailsComponentLookupOffset, E.ComponentLookupEntrySize, E.MaxComponents, out var vector)
            || vector.Count == 0
            || !reader.TryReadBytesExact(vector.First, vector.Count * E.ComponentLookupEntrySize, out var entries))
        {
            return new Dictionary<string, int>();
        }

        var indices = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var offset = 0; offset < entries.Length; offset += E.ComponentLookupEntrySize)
        {
            var index = BinaryPrimitives.ReadInt32LittleEndian(entries.AsSpan(offset + E.ComponentLookupIndexOffset));
            if (index >= 0 && TryReadName(reader, BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(offset)), out var name))
            {
                indices.TryAdd(name, index);
            }
        }

        _indicesByType[key] = indices;
        return indices;
    }

    /// <summary>A NUL-terminated ASCII name of 1..64 printable characters.</summary>
    private static bool TryReadName(ProcessMemoryReader reader, long pointer, out string name)
    {
        name = "";
        if (!pointer.IsPlausibleUserPointer() || !reader.TryReadBytesPartial((nint)pointer, E.MaxComponentNameLength + 1, out var bytes, out _))
        {
            return false;
        }

        var length = Array.IndexOf(bytes, (byte)0);
        if (length < 1 || bytes.AsSpan(0, length).ContainsAnyExceptInRange((byte)0x21, (byte)0x7E))
        {
            return false;
        }

        name = Encoding.ASCII.GetString(bytes, 0, length);
        return true;
    }
}

/// <summary>
/// Metadata paths of entities, cached per (entity, id) so a recycled entity slot is read again.
/// An unreadable path is not cached.
/// </summary>
public sealed class EntityPathCache
{
    private readonly Dictionary<nint, (uint Id, string Path)> _paths = new();

    public string GetOrRead(ProcessMemoryReader reader, nint entity, uint id)
    {
        if (_paths.TryGetValue(entity, out var cached) && cached.Id == id)
        {
            return cached.Path;
        }

        var path = ServerInventoryReader.ReadEntityPath(reader, entity);
        if (path.Length > 0)
        {
            _paths[entity] = (id, path);
        }
        else
        {
            _paths.Remove(entity);
        }

        return path;
    }
}
