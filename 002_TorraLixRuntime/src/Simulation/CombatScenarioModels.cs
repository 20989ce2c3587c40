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

public enum CombatScenarioDecisionKind
{
    Hold,
    Dodge,
    BreakContact,
    Kite,
    Approach,
    Attack,
}

public enum CombatScenarioEventKind
{
    FalseCueRejected,
    BotDeath,
    Dodge,
    Kill,
    AttackStart,
    AttackImpact,
    ProjectileSpawn,
    ProjectileImpact,
    PlayerDamaged,
}

public enum CombatScenarioMonsterPhase
{
    Idle,
    Approach,
    Windup,
    Recover,
    Dead,
}

public enum CombatScenarioAttackShape
{
    /// <summary>Lands on the spot the player stood on when the windup began.</summary>
    MeleeArc,
    /// <summary>Lands around the monster itself.</summary>
    RadialAoE,
    /// <summary>Fires a projectile at the spot the player stood on when the windup began.</summary>
    Projectile,
}

/// <summary>
/// One monster's attack. <paramref name="ImpactDelayMs"/> times the impact after the windup starts;
/// <paramref name="WindupMs"/> is only reported to the dodge helper, so it normally equals it.
/// </summary>
/// <param name="InitialDelayMs">Time of the first possible action; a false cue is rejected then.</param>
/// <param name="IsFalsePositiveCue">The monster shows a cue but never attacks.</param>
/// <param name="StartsAsStaleAction">The monster reports its action id even when not winding up.</param>
public sealed record CombatScenarioAttackProfile(
    string Name,
    CombatScenarioAttackShape Shape,
    double RangeGrid,
    double RadiusGrid,
    int Damage,
    int InitialDelayMs,
    int ImpactDelayMs,
    int WindupMs,
    int RecoveryMs,
    int CooldownMs,
    int ActionId,
    int AnimId,
    double ProjectileSpeedGridPerSec = 0,
    bool HoldPosition = false,
    bool IsFalsePositiveCue = false,
    bool StartsAsStaleAction = false);

public sealed record CombatScenarioMonsterSpec(
    long EntityId,
    string Name,
    string Path,
    MonsterRarity Rarity,
    double GridX,
    double GridY,
    double FacingRadians,
    double MoveSpeedGridPerSec,
    int Health,
    CombatScenarioAttackProfile Attack);

/// <param name="AttackSplashTargets">Monsters hit by one attack, nearest first; at least 1.</param>
/// <param name="RollInvulnerableMs">Time after a roll during which no hit lands.</param>
public sealed record CombatScenarioPlayerSpec(
    double GridX,
    double GridY,
    double AttackRangeGrid,
    double RollDistanceGrid,
    double MoveSpeedGridPerSec,
    int MaxHealth,
    int AttackDamage,
    int AttackSplashTargets,
    int AttackCooldownMs,
    int RollCooldownMs,
    int RollInvulnerableMs);

/// <summary>
/// A scripted fight. It runs from 0 to <paramref name="DurationMs"/> inclusive in steps of
/// <paramref name="TickMs"/>, which must be positive. Grid and terrain cells are 1:1.
/// </summary>
public sealed record CombatScenarioSimScenario(
    string Name,
    long DurationMs,
    int TickMs,
    CombatScenarioPlayerSpec Player,
    IReadOnlyList<CombatScenarioMonsterSpec> Monsters,
    TerrainSnapshot? Terrain = null);

public sealed record CombatScenarioMonsterSnapshot(
    long EntityId,
    string Name,
    MonsterRarity Rarity,
    double GridX,
    double GridY,
    int Health,
    CombatScenarioMonsterPhase Phase,
    int ActionId,
    int AnimId,
    double FacingRadians,
    string AttackName);

/// <summary>
/// The state at the end of one tick. <paramref name="NearestMonsterDistance"/> is infinity when no
/// monster is alive.
/// </summary>
public sealed record CombatScenarioTick(
    long TimestampMs,
    double PlayerGridX,
    double PlayerGridY,
    int PlayerHealth,
    IReadOnlyList<CombatScenarioMonsterSnapshot> Monsters,
    IReadOnlyList<HazardPoint> Hazards,
    IReadOnlyList<CombatScenarioProjectileSnapshot> Projectiles,
    IReadOnlyList<CombatScenarioDecision> Decisions,
    IReadOnlyList<CombatScenarioEvent> Events,
    double NearestMonsterDistance);

/// <summary>
/// A finished run. An empty <paramref name="Failures"/> means the scenario passed.
/// </summary>
/// <param name="Trace">One line per tick when the run was traced; else empty.</param>
/// <param name="MinimumDanger">Nearest live-monster distance seen; 0 when none was alive.</param>
/// <param name="AttackRatePercent">Ticks with an attack, as a percentage of all ticks.</param>
/// <param name="FirstDangerMs">Time of the first dodge; -1 when there was none.</param>
public sealed record CombatScenarioSimResult(
    string Name,
    IReadOnlyList<CombatScenarioTick> Ticks,
    IReadOnlyList<string> Trace,
    IReadOnlyList<string> Failures,
    int DamageToPlayer,
    int Kills,
    int Rolls,
    int ProjectilesFired,
    int FalseCues,
    int Retreats,
    double MinimumDanger,
    double AttackRatePercent,
    long FirstDangerMs);
