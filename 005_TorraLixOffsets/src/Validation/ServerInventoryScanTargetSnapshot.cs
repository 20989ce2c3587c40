/*
 * Records one stash scan target as its index, name, optional inventory id, optional vector index
 * and the number of items it holds.
 */
using System;
using System.Linq;
using TorraLix.Offsets.Reading;

namespace TorraLix.Offsets.Validation;

public sealed record ServerInventoryScanTargetSnapshot(
    int Index,
    string Name,
    int? InventoryId,
    int? InventoryVectorIndex,
    int ItemCount)
{
    public static ServerInventoryScanTargetSnapshot From(StashScanTarget target) =>
        new(target.Index, target.Name, target.InventoryId, target.InventoryVectorIndex, target.Items.Count);
}
