using TorraLix.Offsets.Reading;

namespace TorraLix.Offsets.Scanning;

/// <summary>One item whose display name or metadata path holds the keyword, with the tab it lies in.</summary>
public sealed record StashScanMatch(int TabIndex, string TabName, ServerInventoryItemEntry Item);

public sealed record StashScanResult(
    IReadOnlyList<StashScanTarget> Targets,
    IReadOnlyList<StashScanMatch> Matches,
    int VisibleStashIndex,
    string Summary);

/// <summary>
/// The live keyword scan: the selector's targets, narrowed to the target tab when one is named,
/// searched for the keyword.
/// </summary>
public static class StashScanPipeline
{
    /// <summary>
    /// An empty target tab keeps every target; otherwise a target matches by name ignoring case,
    /// or by its index when the target tab is a number. An empty keyword matches every item.
    /// </summary>
    public static StashScanResult Build(
        ServerInventoryReadReport report,
        string[] tabNames,
        int visibleStashIndex,
        string keyword,
        string targetTab)
    {
        var targets = StashScanTargetSelector.Select(report, tabNames.Length > 0 ? tabNames : null)
            .Where(target => string.IsNullOrWhiteSpace(targetTab)
                || string.Equals(target.Name, targetTab.Trim(), StringComparison.OrdinalIgnoreCase)
                || (int.TryParse(targetTab, out var index) && target.Index == index))
            .ToArray();
        var matches = targets
            .SelectMany(target => target.Items
                .Where(item => string.IsNullOrWhiteSpace(keyword)
                    || item.DisplayName.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)
                    || item.MetadataPath.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(item => new StashScanMatch(target.Index, target.Name, item)))
            .ToArray();
        return new StashScanResult(
            targets,
            matches,
            visibleStashIndex,
            $"{matches.Length} match(es) for '{keyword}' in {targets.Length} tab(s)");
    }
}
