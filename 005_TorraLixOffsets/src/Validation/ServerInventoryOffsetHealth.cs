using TorraLix.Offsets.Reading;

namespace TorraLix.Offsets.Validation;

public sealed record ServerInventoryOffsetHealthReport(
    bool ChainUsesExpectedOffsets,
    string ChainSummary,
    int FixedHeaderLayoutCount,
    int MovedHeaderLayoutCount,
    int FixedItemLayoutCount,
    int MovedItemLayoutCount,
    int ReadableMetadataPathCount,
    int UnreadableMetadataPathCount,
    bool MetadataPathsHealthy);

/// <summary>Whether the last read went through the fixed offsets or needed the fallback scans.</summary>
public sealed record OffsetSelfTestReport(bool Healthy, string Summary)
{
    /// <summary>Healthy when the chain, every inventory header and every item entry were read at the fixed offsets.</summary>
    public static OffsetSelfTestReport From(ServerInventoryOffsetHealthReport health)
        => new(
            health.ChainUsesExpectedOffsets && health.MovedHeaderLayoutCount == 0 && health.MovedItemLayoutCount == 0,
            $"offset self-test: {health.ChainSummary}; headers moved {health.MovedHeaderLayoutCount}/{health.FixedHeaderLayoutCount + health.MovedHeaderLayoutCount}"
            + $", item entries moved {health.MovedItemLayoutCount}/{health.FixedItemLayoutCount + health.MovedItemLayoutCount}");
}

/// <summary>
/// Compares a server-inventory read with this build's fixed offsets: the chain offsets, each
/// inventory's header layout and each item's entry layout. Moved layouts mean the fallback scans
/// found them.
/// </summary>
public static class ServerInventoryOffsetHealth
{
    internal static readonly ServerInventoryHeaderLayout FixedHeaderLayout = new(
        GameHelperInventoryOffsets.InventoryTotalBoxesOffset,
        GameHelperInventoryOffsets.InventoryTotalBoxesYOffset,
        GameHelperInventoryOffsets.InventoryItemListVectorOffset,
        GameHelperInventoryOffsets.InventoryServerRequestCounterOffset);

    // Entity pointer at +0, then StartX, StartY, EndX, EndY.
    private static readonly ServerInventoryItemLayout FixedItemLayout = new(0, 8, 12, 16, 20);

    /// <summary>Paths are healthy when none of the items read had an unreadable path.</summary>
    public static ServerInventoryOffsetHealthReport Analyze(ServerInventoryReadReport report)
    {
        var chain = report.ChainLayout;
        var chainIsFixed = chain.InGameStateAreaInstanceOffset == GameHelperInventoryOffsets.InGameStateAreaInstanceOffset
            && chain.AreaInstancePlayerInfoOffset == GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset
            && chain.ServerDataPlayerServerDataVectorOffset == GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset
            && chain.PlayerDataInventoriesVectorOffset == GameHelperInventoryOffsets.PlayerDataInventoriesVectorOffset;
        var items = report.Inventories.SelectMany(static inventory => inventory.Items).ToArray();
        var fixedHeaders = report.Inventories.Count(static inventory => inventory.HeaderLayout == FixedHeaderLayout);
        var fixedItems = items.Count(static item => item.Layout == FixedItemLayout);
        var readablePaths = items.Count(static item => !string.IsNullOrWhiteSpace(item.MetadataPath));
        return new ServerInventoryOffsetHealthReport(
            chainIsFixed,
            $"areaInstance+0x{chain.AreaInstancePlayerInfoOffset:X}{(chain.AreaInstanceDirectoryPointerKnown ? "->Object" : "")}"
            + $" -> serverData+0x{chain.ServerDataPlayerServerDataVectorOffset:X} -> playerServerData+0x{chain.PlayerDataInventoriesVectorOffset:X}"
            + (chainIsFixed ? " (expected offsets)" : " (moved from the expected offsets)"),
            fixedHeaders,
            report.Inventories.Count - fixedHeaders,
            fixedItems,
            items.Length - fixedItems,
            readablePaths,
            items.Length - readablePaths,
            readablePaths == items.Length);
    }
}
