using TorraLix.Offsets.Reading;

internal sealed record InventoryFeedItemDto(
    string Entity,
    string InventoryItem,
    string Path,
    string BaseId,
    string Name,
    int X,
    int Y,
    int EndX,
    int EndY,
    int? StackSize,
    int? RarityRaw,
    string Rarity,
    bool? Identified,
    int? ExplicitModCount,
    string Kind,
    bool? AccountBound = null,
    int? MaxStackSize = null);

internal sealed record InventoryOwnerEvidence(
    int? Player,
    nint PlayerEntity,
    bool Reliable,
    string Source)
{
    /// <summary>
    /// Unresolved evidence names no player or entity and is never reliable; only the source string
    /// is kept, to show where lookup failed.
    /// </summary>
    public static InventoryOwnerEvidence Unresolved(string source)
        => new(null, nint.Zero, false, source);
}

internal sealed record StrictMainInventoryVectorEvidence(
    StdVectorHeader Vector,
    ServerInventoryArrayEntry MainEntry);
