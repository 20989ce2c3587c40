/// <summary>
/// Nearby loot, a stash, or a backpack item as an interaction candidate. Pointers are hex text;
/// WorldItem and InnerItem are null when they were not resolved. Distance is in grid units from P1.
/// </summary>
internal sealed record InteractionLootCandidate(
    string Entity,
    string? WorldItem,
    string? InnerItem,
    string BaseId,
    string Name,
    string ItemClass,
    bool IsTargetable,
    double Distance,
    double X,
    double Y,
    string Source);

/// <summary>
/// What a pointer found in memory stands for. Ground-item wrappers give the eight values of their
/// resolution; a loot candidate or backpack item gives itself and the kind of pointer (entity,
/// WorldItem component, inventory item). Kind is the Route of a wrapper alias.
/// </summary>
internal sealed record InteractionPointerAlias(
    string Pointer,
    string? BaseId,
    int? RarityId,
    string? VisualIdentity,
    int Player,
    string Route,
    double Score,
    string Wrapper)
{
    public InteractionPointerAlias(InteractionLootCandidate loot, string kind)
        : this(loot.Entity, loot.BaseId, null, null, 0, kind, 0, loot.Entity)
    {
        Loot = loot;
    }

    /// <summary>Null for wrapper aliases.</summary>
    public InteractionLootCandidate? Loot { get; init; }

    public string Kind { get; init; } = Route;
}

/// <summary>
/// One node of a prompt-UI chain: TextId is the 32-bit id at +440 as 0x-hex, Next the +264 link,
/// Digest the first 16 hex digits of the node window's SHA-256 (null when unreadable).
/// </summary>
internal sealed record InteractionPromptUiNode(
    string Node,
    int Depth,
    long VtableRva,
    bool OwnerIsSelf,
    string TextId,
    string Next,
    string? Digest);

/// <summary>
/// A UI object that holds a string object with the prompt text. PassReasons name the checks it
/// passed; NearbyNodes are the hex addresses of UI nodes found around it.
/// </summary>
internal sealed record InteractionPromptUiCandidate(
    string Owner,
    string StringObject,
    int OwnerOffset,
    long VtableRva,
    IReadOnlyList<string> PassReasons,
    IReadOnlyList<string> NearbyNodes);

/// <summary>
/// Result of tracing the interaction aliases back to the memory slots that hold them.
/// </summary>
internal sealed record InteractionLootReverseReport(
    int RegionCount,
    long BytesRead,
    int TargetPointerCount,
    long ElapsedMs,
    IReadOnlyList<InteractionLootReverseReference> References);

/// <summary>
/// A slot holding an alias pointer, with the alias it names and, when one was found, the nearest
/// object before it that starts with a module vtable (Owner, at OwnerOffset bytes before Slot).
/// </summary>
internal sealed record InteractionLootReverseReference(
    string Slot,
    string Pointer,
    string PointerKind,
    string BaseId,
    string Name,
    string? Owner,
    int? OwnerOffset,
    long? OwnerVtableRva);
