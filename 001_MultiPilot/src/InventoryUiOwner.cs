/// <summary>
/// An ordered player's strict main backpack as the UI reader joins it: a grid belongs to this owner
/// only when its PlayerData, Inventory and [PlayerData + 768] = PlayerEntity all match.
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
