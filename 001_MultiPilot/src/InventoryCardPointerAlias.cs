/// <summary>
/// Pairs a player and pointer kind with an inventory, entity and inventory item, plus its X/Y, base
/// id and name.
/// </summary>
internal sealed record InventoryCardPointerAlias(int Player, string PointerKind, string Inventory, string Entity, string InventoryItem, int X, int Y, string BaseId, string Name);
