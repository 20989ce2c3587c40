/*
 * Immutable records for inventory UI state: items with coordinate ranges, selections pairing a
 * card with an item, and grids holding an owner binding, position and selections.
 */
using System.Collections.Generic;

internal sealed record InventoryUiItem(
    long Entity,
    string BaseId,
    string Name,
    int X,
    int Y,
    int EndX,
    int EndY);

internal sealed record InventoryUiSelection(
    long Card,
    InventoryUiItem Item);

internal sealed record InventoryUiGrid(
    long Address,
    long Owner,
    InventoryUiOwner Binding,
    int X,
    int Y,
    IReadOnlyList<InventoryUiSelection> Selected)
{
    /// <summary>
    /// Init-only, outside the positional constructor; omitted values default to zero and false.
    /// </summary>
    public int JoinedCards { get; init; }
    public bool BackpackFocused { get; init; }
}
