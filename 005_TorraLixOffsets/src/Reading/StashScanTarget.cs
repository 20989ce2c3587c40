namespace TorraLix.Offsets.Reading;

/// <summary>
/// One stash tab/inventory selected for UI validation.
/// </summary>
public sealed record StashScanTarget(
    int Index,
    string Name,
    IReadOnlyList<ServerInventoryItemEntry> Items,
    int? InventoryId = null,
    int? InventoryVectorIndex = null);
