using TorraLix.Offsets.Reading;

/// <summary>
/// One owner-joined route from the area to the ordered players' inventories: area + offset gives
/// AreaPointer, directly or through a nested pointer the ServerData, whose player vector holds the
/// player-data pointers. Every list is in player-vector order; MappedPlayers are 1-based.
/// </summary>
internal sealed record StrictInventoryChainCandidate(
    int AreaPointerOffset,
    bool Nested,
    nint AreaPointer,
    nint ServerData,
    int PlayerVectorOffset,
    StdVectorHeader PlayerVector,
    IReadOnlyList<nint> PlayerDataPointers,
    IReadOnlyList<long> OwnerFields,
    IReadOnlyList<int> MappedPlayers,
    int InventoriesVectorOffset,
    IReadOnlyList<StdVectorHeader> InventoryVectors,
    IReadOnlyList<nint> MainInventoryPointers,
    string Source);
