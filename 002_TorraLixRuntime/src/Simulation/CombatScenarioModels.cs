namespace TorraLix.Runtime.Simulation;

public sealed record CombatScenarioProjectileSnapshot(
    long ProjectileId,
    string Label,
    double GridX,
    double GridY,
    double VelocityX,
    double VelocityY,
    double RadiusGrid);

/// <summary>
/// A null TargetEntityId means the decision has no target.
/// </summary>
public sealed record CombatScenarioDecision(
    long TimestampMs,
    CombatScenarioDecisionKind Kind,
    string Label,
    double FromGridX,
    double FromGridY,
    double ToGridX,
    double ToGridY,
    long? TargetEntityId = null);

/// <summary>
/// Defaults give a zero-radius event with no entity and zero amount.
/// </summary>
public sealed record CombatScenarioEvent(
    long TimestampMs,
    CombatScenarioEventKind Kind,
    string Label,
    double GridX,
    double GridY,
    double RadiusGrid = 0,
    long? EntityId = null,
    int Amount = 0);
