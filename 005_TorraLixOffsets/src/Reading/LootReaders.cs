using TorraLix.Memory.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;

namespace TorraLix.Offsets.Reading;

/// <summary>The item entity a ground entity carries in its WorldItem component.</summary>
public static class WorldItemReader
{
    /// <summary>How the inner item was reached; its name is reported as the loot source.</summary>
    public enum LootLink
    {
        None,
        WorldItemComponent,
    }

    /// <summary>The inner item entity, or 0 with <see cref="LootLink.None"/>.</summary>
    public static nint ResolveInnerItem(ProcessMemoryReader reader, nint entity, string path, ComponentIndexCache cache, out LootLink link)
    {
        var inner = ReadInnerItem(reader, MonsterEntityReader.Component(reader, entity, E.WorldItemComponentName, path, cache), out _);
        link = inner == 0 ? LootLink.None : LootLink.WorldItemComponent;
        return inner;
    }

    /// <summary>The pointer at the WorldItem component's inner-item field, when its path is an item's.</summary>
    internal static nint ReadInnerItem(ProcessMemoryReader reader, nint worldItem, out string itemPath)
    {
        itemPath = "";
        if (worldItem == 0 || !reader.TryReadPointer(worldItem + E.WorldItemInnerItemOffset, out var inner))
        {
            return 0;
        }

        itemPath = ServerInventoryReader.ReadEntityPath(reader, inner);
        return LootMetadata.BaseId(itemPath) is null ? 0 : inner;
    }
}

/// <summary>What an item's metadata path says about it, and its quality.</summary>
public static class LootMetadata
{
    /// <summary>The last path segment of an item path; null for any other path.</summary>
    public static string? BaseId(string? path)
    {
        if (path is null || !path.StartsWith(E.ItemPathPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var baseId = path[(path.LastIndexOf('/') + 1)..];
        return baseId.Length > 0 ? baseId : null;
    }

    /// <summary>
    /// The item's folder under the items root: the innermost one when detailed ("BodyArmours"),
    /// the top one otherwise ("Armours"). "Unknown" for a path that is not an item's.
    /// </summary>
    public static string Classify(string? path, bool detailed = true)
    {
        if (BaseId(path) is null)
        {
            return "Unknown";
        }

        var folders = path![E.ItemPathPrefix.Length..].Split('/')[..^1];
        return folders.Length == 0 ? "Unknown" : detailed ? folders[^1] : folders[0];
    }

    /// <summary>The Quality component's value (0..100); null without the component.</summary>
    public static int? ReadQuality(ProcessMemoryReader reader, nint entity, string path, ComponentIndexCache cache)
    {
        var quality = MonsterEntityReader.Component(reader, entity, E.QualityComponentName, path, cache);
        return quality != 0 && reader.TryReadInt32(quality + E.QualityValueOffset, out var value) && value is >= 0 and <= E.MaxQuality ? value : null;
    }
}

public static class InventoryStackCapacity
{
    /// <summary>
    /// The backpack maximum of the 44-byte stack asset. It must hold the confirmed count (1..999 999);
    /// otherwise, or without a count, null.
    /// </summary>
    public static int? ReadBackpackMaximum(int? count, byte[] asset44)
    {
        if (count is not > 0 || asset44.Length < E.StackAssetLength)
        {
            return null;
        }

        var maximum = BitConverter.ToInt32(asset44, E.StackAssetBackpackMaximumOffset);
        return maximum >= count && maximum <= 999_999 ? maximum : null;
    }
}
