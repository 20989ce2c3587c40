/// <summary>
/// A player whose backpack grid the UI reader may report: the grid must hold this PlayerData and
/// inventory, PlayerData must point at PlayerEntity, and cards join only these items.
/// </summary>
internal sealed record InventoryUiOwner(
    int Player,
    long PlayerData,
    long PlayerEntity,
    long Inventory,
    IReadOnlyList<InventoryUiItem> Items);
