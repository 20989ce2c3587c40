/*
 * Positional records describe one player's inventory feed entry, with that player's main inventory
 * nested inside it and its items held in a read-only list.
 */
using System.Collections.Generic;

namespace MultiPilotMemoryProbe;

internal sealed record InventoryFeedPlayerDto(
    int VectorIndex,
    int? Player,
    string PlayerData,
    string OrderedPlayerEntity,
    bool OwnershipReliable,
    string OwnershipSource,
    bool Fresh,
    string Status,
    InventoryMainDto MainInventory);

/// <summary>
/// Each player record carries one of these as MainInventory, and its Items list offers no add or
/// remove through this type.
/// </summary>
internal sealed record InventoryMainDto(
    int InventoryId,
    string Pointer,
    int Width,
    int Height,
    int ServerRequestCounter,
    int ItemPointerSlots,
    int ItemCount,
    bool ItemsComplete,
    IReadOnlyList<InventoryFeedItemDto> Items);
