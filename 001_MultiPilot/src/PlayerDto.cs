/// <summary>
/// One character of the area. Index is renumbered after ordering; LocalPlayerSlot is 1-based and
/// null for players outside the ordered local-player vector. Positions are rounded.
/// </summary>
internal sealed record PlayerDto(
    int Index,
    string Entity,
    uint EntityId,
    bool IsLocalPlayer,
    int? LocalPlayerSlot,
    string Path,
    string? Name,
    string Class,
    int? Level,
    double GridX,
    double GridY,
    double WorldX,
    double WorldY,
    double WorldZ,
    VitalDto Vitals);
