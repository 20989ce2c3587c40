/// <summary>
/// Reports whether the baseline is ready and when it was taken, the joined and changed card counts,
/// a status, an arrival and the retained selection.
/// </summary>
internal sealed record InventorySelectionTrackingDto(bool BaselineReady, long BaselineTickMs, int JoinedCardCount, int ChangedCardCount, string Status, InventorySelectionArrivalDto Arrival, InventorySelectionArrivalDto RetainedSelection);
