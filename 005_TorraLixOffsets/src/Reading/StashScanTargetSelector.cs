/*
 * Turns a server-inventory read report into an ordered list of stash scan targets, taking them
 * from the first of three sources that yields any. Visible stash inventories in the report are
 * used first. Otherwise the code uses plausibly shaped inventories whose id equals the active
 * inventory id. Otherwise it uses recently loaded stash-like inventories. Names come from the
 * report's active name, then from special sizes or item metadata, and finally fall back to "inv#"
 * plus the id.
 */
using TorraLix.Memory;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// Reusable selector for the inventory/tab targets that should be UI-validated after server
/// inventory extraction succeeds. Prefers visible stash inventories, then inventories matching
/// the active inventory id, then falls back to recently loaded stash-like inventories.
/// </summary>
public static class StashScanTargetSelector
{
    /// <summary>
    /// Vector-index distance kept below the newest stash-like inventory; with a highest index of
    /// 40, entries from index 24 up are kept.
    /// </summary>
    private const int RecentlyLoadedTabIndexWindow = 16;
    private const string DistilledEmotionTabName = "/DistilledEmotion";
    private const string EndgameDistilledEmotionTabName = "/EndgameDistilledEmotion";

    /// <summary>
    /// Select UI scan targets from the newest server-inventory report. Callers may provide
    /// the visible tab labels used to name special tabs.
    /// </summary>
    public static IReadOnlyList<StashScanTarget> Select(
        ServerInventoryReadReport report,
        IReadOnlyList<string>? visibleTabLabels = null)
    {
        // A non-empty visible set returns at once and keeps each tab's visible index, so neither
        // the active id nor the fallback is consulted.
        if (report.VisibleStashInventories.Count > 0)
        {
            return report.VisibleStashInventories
                .Select(static c => new StashScanTarget(c.VisibleTabIndex, c.TabName, c.Items)
                {
                    InventoryId = c.InventoryId,
                })
                .ToArray();
        }

        if (report.ActiveInventoryId is { } activeInventoryId)
        {
            var activeTabs = report.Inventories
                .Where(c => c.InventoryId == activeInventoryId)
                .Where(static c => ServerInventoryReader.IsPlausibleStashInventoryShape(c))
                .Select((c, i) =>
                {
                    // The active name always applies if it is non-blank, since the id was already
                    // filtered; otherwise inference runs, then a name such as "inv#7".
                    var tabName =
                        ResolvedActiveInventoryName(report, c)
                        ?? InferSpecialTabName(c, visibleTabLabels)
                        ?? $"inv#{c.InventoryId}";
                    // The index is the position among matches, not a game tab index, and a
                    // negative vector index is stored as null.
                    return new StashScanTarget(
                        i,
                        tabName,
                        c.Items,
                        c.InventoryId,
                        c.VectorIndex >= 0 ? c.VectorIndex : null);
                })
                .ToArray();
            // If nothing plausible matches the active id, control falls through to the fallback
            // instead of returning an empty list.
            if (activeTabs.Length > 0)
            {
                return activeTabs;
            }
        }

        return RecentlyLoadedStashTabs(report.Inventories)
            .Select((c, i) =>
            {
                // The active name is not tried here; only size or content inference, then the
                // "inv#" name.
                var tabName = InferSpecialTabName(c, visibleTabLabels) ?? $"inv#{c.InventoryId}";
                return new StashScanTarget(
                    i,
                    tabName,
                    c.Items,
                    c.InventoryId,
                    c.VectorIndex >= 0 ? c.VectorIndex : null);
            })
            .ToArray();
    }

    /// <summary>
    /// Keeps likely stash ids with a plausible shape. Those with a vector index come first, newest
    /// first, followed by those without an index, highest inventory id first.
    /// </summary>
    public static IReadOnlyList<ServerInventoryEntry> RecentlyLoadedStashTabs(
        IReadOnlyList<ServerInventoryEntry> inventories)
    {
        var stashLikeInventories = inventories
            .Where(static c => GameHelperInventoryOffsets.IsLikelyStashInventoryId(c.InventoryId))
            .Where(static c => ServerInventoryReader.IsPlausibleStashInventoryShape(c))
            .ToArray();
        if (stashLikeInventories.Length == 0)
        {
            return Array.Empty<ServerInventoryEntry>();
        }

        // DefaultIfEmpty(-1) covers candidates that all have negative indexes: the threshold
        // becomes -17 and every entry passes.
        var maxVectorIndex = stashLikeInventories
            .Select(static c => c.VectorIndex)
            .Where(static c => c >= 0)
            .DefaultIfEmpty(-1)
            .Max();

        // With indexes 3, 20 and 30, the threshold is 30 - 16 = 14, so 3 is dropped; negative
        // indexes always stay.
        return stashLikeInventories
            .Where(c =>
                c.VectorIndex < 0 ||
                c.VectorIndex >= maxVectorIndex - RecentlyLoadedTabIndexWindow)
            .OrderByDescending(static c => c.VectorIndex >= 0)
            .ThenByDescending(static c => c.VectorIndex >= 0 ? c.VectorIndex : c.InventoryId)
            .ToArray();
    }

    private static string? ResolvedActiveInventoryName(
        ServerInventoryReadReport report,
        ServerInventoryEntry inventory)
    {
        // Returns null when the name is blank or the ids differ, letting the caller's next naming
        // step run.
        if (report.ActiveInventoryId == inventory.InventoryId &&
            !string.IsNullOrWhiteSpace(report.ActiveInventoryName))
        {
            return report.ActiveInventoryName!.Trim();
        }

        return null;
    }

    private static string? InferSpecialTabName(
        ServerInventoryEntry inventory,
        IReadOnlyList<string>? visibleTabLabels)
    {
        // Only these exact width/height pairs give a size-based name; any other size gives null.
        var specialTabNameFromSize = inventory switch
        {
            { Width: 53, Height: 4 } =>
                DistilledEmotionTabName,
            { Width: 88, Height: 4 } =>
                EndgameDistilledEmotionTabName,
            { Width: 250, Height: 2 } =>
                "Captured Beasts",
            _ => null,
        };
        // A size match counts only when labels are supplied, preferring the label's own spelling
        // if it matches ignoring case; without labels the content check below decides.
        if (specialTabNameFromSize is not null && visibleTabLabels is not null)
        {
            return visibleTabLabels.FirstOrDefault(tab => string.Equals(tab, specialTabNameFromSize, StringComparison.OrdinalIgnoreCase)) ?? specialTabNameFromSize;
        }

        return TryInferSpecialTabNameFromContents(inventory);
    }

    public static string? TryInferSpecialTabNameFromContents(ServerInventoryEntry inventory)
    {
        // A 12 by 12 inventory never gets a content-based name, whatever items it holds.
        if (inventory.Width == 12 &&
            inventory.Height == 12)
        {
            return null;
        }

        // One item whose metadata path contains either text, ignoring case, is enough.
        var hasSpecialTabSignal = inventory.Items.Any(static c =>
            c.MetadataPath.Contains("MapFragments", StringComparison.OrdinalIgnoreCase) ||
            c.MetadataPath.Contains("CurrencyCaptureMonster", StringComparison.OrdinalIgnoreCase));
        if (!hasSpecialTabSignal)
        {
            return null;
        }

        return "Fragment/Beast";
    }
}
