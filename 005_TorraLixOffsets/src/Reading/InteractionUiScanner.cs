using System.Buffers.Binary;
using System.Text;
using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// A ground-item wrapper resolved to its item: the item entity, the local player it is allocated
/// to, its base id, rarity (0..3) and path (the look it shows), the item's Base component with
/// the bytes read from it, and a score counting the links that held.
/// </summary>
public sealed record ItemOnGroundResolution(
    string Route,
    long? ItemEntity,
    int? Player,
    string? BaseId,
    int? RarityId,
    string? VisualIdentity,
    nint ItemDataSourceObject,
    byte[]? ItemDataProbeBytes,
    int Score);

public static class InteractionUiScanner
{
    public const string ItemOnGroundRoute = "Entity.GetComponent(ItemOnGround)";

    /// <summary>
    /// Null when the wrapper has no WorldItem component. The owner is the local player the item is
    /// allocated to, numbered from <paramref name="firstPlayerSlot"/> in the area's local-player
    /// vector; null when it is allocated to anyone or to someone else.
    /// </summary>
    public static ItemOnGroundResolution? ReadItemOnGroundWrapper(
        ProcessMemoryReader reader,
        nint wrapper,
        int firstPlayerSlot,
        nint area,
        ComponentIndexCache cache,
        EntityPathCache pathCache)
    {
        var path = pathCache.GetOrRead(reader, wrapper, MonsterEntityReader.ReadId(reader, wrapper));
        var worldItem = MonsterEntityReader.Component(reader, wrapper, E.WorldItemComponentName, path, cache);
        if (worldItem == 0)
        {
            return null;
        }

        int? player = null;
        if (reader.TryReadPointer(worldItem + E.WorldItemAllocatedToOffset, out var owner)
            && PlayerSlotVectorResolver.TryReadLocalPlayers(reader, area, out var players)
            && Array.IndexOf(players, owner) is >= 0 and var index)
        {
            player = index + firstPlayerSlot;
        }

        var item = WorldItemReader.ReadInnerItem(reader, worldItem, out var itemPath);
        if (item == 0)
        {
            return new ItemOnGroundResolution(ItemOnGroundRoute, null, player, null, null, null, 0, null, player is null ? 1 : 2);
        }

        var mods = MonsterEntityReader.Component(reader, item, GameHelperInventoryOffsets.ModsComponentTypeName, itemPath, cache);
        int? rarity = mods != 0 && reader.TryReadInt32(mods + GameHelperInventoryOffsets.ModsComponentRarityOffset, out var raw) && raw is >= 0 and <= 3 ? raw : null;
        var source = MonsterEntityReader.Component(reader, item, E.ItemBaseComponentName, itemPath, cache);
        byte[]? probe = source != 0 && reader.TryReadBytesPartial(source, E.ItemDataProbeLength, out var bytes, out _) ? bytes : null;
        return new ItemOnGroundResolution(
            ItemOnGroundRoute, item, player, LootMetadata.BaseId(itemPath), rarity, itemPath, source, probe, player is null ? 2 : 3);
    }
}

/// <summary>An item's property description: one property per line, the name block first, "--------" between blocks.</summary>
public sealed record PropertyDescription(string Text, string? BaseName);

public static class PropertyDescriptionReader
{
    private const string BlockSeparator = "--------";

    /// <summary>
    /// The description held by the item's Base component (from the probe bytes when they reach it).
    /// Its base name is the last line of the name block that is not a "Key: value" line; null
    /// when the text is unreadable.
    /// </summary>
    public static PropertyDescription? ReadPathOfBuilding(ProcessMemoryReader reader, nint source, byte[]? probe)
    {
        if (!TryReadDescription(reader, source, probe, out var text))
        {
            return null;
        }

        var baseName = text.Split('\n')
            .Select(static line => line.Trim())
            .TakeWhile(static line => !line.StartsWith(BlockSeparator, StringComparison.Ordinal))
            .LastOrDefault(static line => line.Length > 0 && !line.Contains(": ", StringComparison.Ordinal));
        return new PropertyDescription(text, baseName);
    }

    /// <summary>std::wstring: text inline when capacity &lt;= 7, else a data pointer; no NUL inside.</summary>
    private static bool TryReadDescription(ProcessMemoryReader reader, nint source, byte[]? probe, out string text)
    {
        text = "";
        var header = probe is { Length: >= E.PropertyDescriptionOffset + 32 }
            ? probe.AsSpan(E.PropertyDescriptionOffset, 32).ToArray()
            : source != 0 && reader.TryReadBytesExact(source + E.PropertyDescriptionOffset, 32, out var read) ? read : null;
        if (header is null)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(0x10));
        var capacity = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(0x18));
        var data = BinaryPrimitives.ReadInt64LittleEndian(header);
        if (length is < 1 or > E.MaxPropertyDescriptionLength || capacity < length)
        {
            return false;
        }

        var bytes = capacity <= 7 ? header.AsSpan(0, (int)length * 2).ToArray()
            : data.IsPlausibleUserPointer() && reader.TryReadBytesExact((nint)data, (int)length * 2, out var heap) ? heap : null;
        text = bytes is null ? "" : Encoding.Unicode.GetString(bytes);
        return text.Length > 0 && !text.Contains('\0');
    }
}
