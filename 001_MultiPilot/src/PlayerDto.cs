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

/// <summary>
/// A player's vitals, current and maximum; null where the Life component or its field was unreadable.
/// </summary>
internal sealed record VitalDto(int? Health, int? MaxHealth, int? Mana, int? MaxMana, int? EnergyShield, int? MaxEnergyShield)
{
    public static VitalDto From(TorraLix.Offsets.Reading.PlayerVitals vitals)
        => new(vitals.Health?.Current, vitals.Health?.Maximum, vitals.Mana?.Current, vitals.Mana?.Maximum,
            vitals.EnergyShield?.Current, vitals.EnergyShield?.Maximum);
}
