namespace TorraLix.Runtime;

/// <summary>Frozen in-memory stash export.</summary>
/// <param name="CapturedAt">Timestamp of the export.</param>
/// <param name="Tabs">Tabs of the stash, each with its items.</param>
/// <param name="Valuation">Value attached to the snapshot, if any.</param>
public sealed record StashSnapshot(
    DateTimeOffset CapturedAt,
    IReadOnlyList<ExportedTab> Tabs,
    StashValuation? Valuation = null)
{
    /// <summary>
    /// Computed from Tabs, so it always matches the list.
    /// </summary>
    public int TabCount => Tabs.Count;

    /// <summary>
    /// Summed across all tabs on every read, not cached; no tabs gives zero.
    /// </summary>
    public int ItemCount => Tabs.Sum(static t => t.Items.Count);
}
