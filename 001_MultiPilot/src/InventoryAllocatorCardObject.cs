/// <summary>
/// Holds 22 values in one immutable positional record. Two instances count as equal only when every
/// field matches. Object is the only string that can't be null.
/// </summary>
sealed record InventoryAllocatorCardObject(
    string? Superblock,
    string? Slab,
    int Segment,
    int SlotIndex,
    string? Slot,
    int AllocationSlotSize,
    string Object,
    int SubobjectOffset,
    string? Vtable,
    long VtableRva,
    string? PlayerContext,
    string? ContextPlayer,
    int Player,
    string? SelectedItem,
    bool SelectedPointerPlausible,
    InventoryCardPointerAlias? Alias,
    bool? OwnerMatchesAliasPlayer,
    string? Self,
    bool SelfMatches,
    string? Parent,
    string? Flags,
    string? ObjectDigest);
