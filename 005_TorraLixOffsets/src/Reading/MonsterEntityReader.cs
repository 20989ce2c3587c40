using System.Runtime.InteropServices;
using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// One read of an area entity. Grid position only when <see cref="HasPosition"/>; rarity 0..3 of
/// its magic-properties component, and health, only when the entity has them.
/// </summary>
public sealed record MonsterEntitySnapshot(
    uint Id,
    string Path,
    bool HasPosition,
    float GridX,
    float GridY,
    bool IsTargetable,
    bool IsFriendly,
    int? RarityId,
    int? HpCurrent,
    int? HpMaximum);

/// <summary>Id, path, position, targetability, reaction, rarity and health of an area entity.</summary>
public static class MonsterEntityReader
{
    /// <summary>0 when unreadable.</summary>
    public static uint ReadId(ProcessMemoryReader reader, nint entity)
        => reader.TryRead<uint>(entity + E.EntityIdOffset, out var id) ? id : 0;

    public static MonsterEntitySnapshot Read(ProcessMemoryReader reader, nint entity, ComponentIndexCache cache, EntityPathCache pathCache)
    {
        var id = ReadId(reader, entity);
        var path = pathCache.GetOrRead(reader, entity, id);
        var hasPosition = TryReadGridPosition(reader, entity, out var x, out var y, path, cache);
        var positioned = Component(reader, entity, E.PositionedComponentName, path, cache);
        var targetable = Component(reader, entity, E.TargetableComponentName, path, cache);
        var magic = Component(reader, entity, E.ObjectMagicPropertiesComponentName, path, cache);
        var life = Component(reader, entity, E.LifeComponentName, path, cache);
        var health = life != 0 && TryReadVital(reader, life + E.LifeHealthOffset, out var vital) ? vital : (Vital?)null;
        return new MonsterEntitySnapshot(
            id,
            path,
            hasPosition,
            hasPosition ? x : 0,
            hasPosition ? y : 0,
            targetable != 0 && reader.TryRead<byte>(targetable + E.TargetableFlagOffset, out var flag) && flag != 0,
            positioned != 0 && reader.TryRead<byte>(positioned + E.PositionedReactionOffset, out var reaction) && reaction == E.FriendlyReaction,
            magic != 0 && reader.TryReadInt32(magic + E.ObjectMagicPropertiesRarityOffset, out var rarity) && rarity is >= 0 and <= 3 ? rarity : null,
            health?.Current,
            health?.Maximum);
    }

    /// <summary>The grid position of the Positioned component; both values finite.</summary>
    public static bool TryReadGridPosition(ProcessMemoryReader reader, nint entity, out float x, out float y, string path, ComponentIndexCache cache)
    {
        Span<float> values = stackalloc float[2];
        var read = TryReadFloats(reader, Component(reader, entity, E.PositionedComponentName, path, cache), E.PositionedGridOffset, values);
        (x, y) = read ? (values[0], values[1]) : (0, 0);
        return read;
    }

    /// <summary>The world position of the Render component; all three values finite.</summary>
    public static bool TryReadWorldPosition(ProcessMemoryReader reader, nint entity, out float x, out float y, out float z, string path, ComponentIndexCache cache)
    {
        Span<float> values = stackalloc float[3];
        var read = TryReadFloats(reader, Component(reader, entity, E.RenderComponentName, path, cache), E.RenderWorldPositionOffset, values);
        (x, y, z) = read ? (values[0], values[1], values[2]) : (0, 0, 0);
        return read;
    }

    /// <summary>int32 current then int32 maximum, with 0 &lt;= current &lt;= maximum.</summary>
    internal static bool TryReadVital(ProcessMemoryReader reader, nint address, out Vital vital)
    {
        vital = default;
        Span<int> values = stackalloc int[2];
        if (!reader.TryRead(address, MemoryMarshal.AsBytes(values)) || values[0] < 0 || values[0] > values[1])
        {
            return false;
        }

        vital = new Vital(values[0], values[1]);
        return true;
    }

    internal static nint Component(ProcessMemoryReader reader, nint entity, string name, string? path, ComponentIndexCache? cache)
        => AreaEntityListReader.ResolveComponentByName(reader, entity, name, path, cache);

    private static bool TryReadFloats(ProcessMemoryReader reader, nint component, int offset, Span<float> values)
    {
        if (component == 0 || !reader.TryRead(component + offset, MemoryMarshal.AsBytes(values)))
        {
            return false;
        }

        foreach (var value in values)
        {
            if (!float.IsFinite(value))
            {
                return false;
            }
        }

        return true;
    }
}
