/*
 * Flattens an inventory read report, its offset health report, the visible tab state and an
 * optional canary report into one immutable record of flags, summaries, counts and addresses. From
 * builds the record in one pass. It copies the lists it receives into arrays, so later changes to
 * the caller's collections do not reach the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraLix.Offsets.Reading;

namespace TorraLix.Offsets.Validation;

public sealed record ServerInventoryOffsetHealthSnapshot(
    DateTimeOffset CapturedAt,
    bool OffsetCanariesScanned,
    bool OffsetCanariesHealthy,
    string OffsetCanarySummary,
    IReadOnlyList<OffsetCanarySnapshot> OffsetCanaries,
    bool ChainUsesExpectedOffsets,
    string ChainSummary,
    int InventoryCount,
    int ItemCount,
    int FixedHeaderLayoutCount,
    int MovedHeaderLayoutCount,
    int FixedItemLayoutCount,
    int MovedItemLayoutCount,
    int ReadableMetadataPathCount,
    int UnreadableMetadataPathCount,
    bool MetadataPathsHealthy,
    IReadOnlyList<string> VisibleTabNames,
    int SelectedVisibleTabIndex,
    IReadOnlyList<ServerInventoryScanTargetSnapshot> EffectiveScanTargets,
    long AreaInstance,
    long ServerData,
    long PlayerData)
{
    /// <summary>
    /// CapturedAt is read from the local clock at call time. When no canary report is passed, the
    /// canary fields come out as not scanned, not healthy, an empty list and the summary "not
    /// scanned".
    /// </summary>
    public static ServerInventoryOffsetHealthSnapshot From(
        ServerInventoryReadReport report,
        ServerInventoryOffsetHealthReport health,
        IReadOnlyList<string> visibleTabNames,
        int selectedVisibleTabIndex,
        OffsetCanaryReport? canaries = null)
    {
        // A null canary report yields an empty array rather than null, so consumers can enumerate
        // OffsetCanaries without a null check.
        var offsetCanaries = canaries?.Results
            .Select(OffsetCanarySnapshot.From)
            .ToArray()
            ?? [];
        // The scanned flag depends on the result count, not on whether a report was passed. A
        // report with zero results still gives OffsetCanariesScanned false.
        var canaryResults = canaries?.Results?.Count ?? 0;
        var canariesAreHealthy = canaries?.AllValid ?? false;
        var canarySummary = canaries?.Summary ?? "not scanned";

        // ItemCount adds the item counts of all inventories, so two inventories holding 3 and 5
        // items give 8. The three addresses are stored as 64-bit integers through ToInt64.
        return new ServerInventoryOffsetHealthSnapshot(
            DateTimeOffset.Now,
            OffsetCanariesScanned: canaryResults > 0,
            OffsetCanariesHealthy: canariesAreHealthy,
            OffsetCanarySummary: canarySummary,
            OffsetCanaries: offsetCanaries,
            ChainUsesExpectedOffsets: health.ChainUsesExpectedOffsets,
            ChainSummary: health.ChainSummary,
            InventoryCount: report.Inventories.Count,
            ItemCount: report.Inventories.Sum(inventory => inventory.Items.Count),
            FixedHeaderLayoutCount: health.FixedHeaderLayoutCount,
            MovedHeaderLayoutCount: health.MovedHeaderLayoutCount,
            FixedItemLayoutCount: health.FixedItemLayoutCount,
            MovedItemLayoutCount: health.MovedItemLayoutCount,
            ReadableMetadataPathCount: health.ReadableMetadataPathCount,
            UnreadableMetadataPathCount: health.UnreadableMetadataPathCount,
            MetadataPathsHealthy: health.MetadataPathsHealthy,
            VisibleTabNames: visibleTabNames.ToArray(),
            SelectedVisibleTabIndex: selectedVisibleTabIndex,
            EffectiveScanTargets: StashScanTargetSelector.Select(report)
                .Select(ServerInventoryScanTargetSnapshot.From)
                .ToArray(),
            AreaInstance: report.AreaInstance.ToInt64(),
            ServerData: report.ServerData.ToInt64(),
            PlayerData: report.PlayerData.ToInt64());
    }
}
