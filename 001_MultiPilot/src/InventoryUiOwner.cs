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

/// <summary>
/// The backpack UI's part of an inventory feed: the reader's status and the retained selection.
/// Error stays null while the UI read itself reports through Status.
/// </summary>
internal sealed record InventoryUiAuthorityDto(
    string Status,
    string? Error,
    string? Inventory,
    InventoryUiSelectedItemDto? Selected);

internal sealed record InventoryUiSelectedItemDto(string Entity, int X, int Y);
