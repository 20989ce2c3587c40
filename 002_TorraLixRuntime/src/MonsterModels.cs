namespace TorraLix.Runtime;

/// <summary>
/// Monster rarity, lowest first. The same scale types ground-loot rarity, so <see cref="Magic"/> sits
/// between Normal and Rare; <see cref="HealthBarConfig.MinRarity"/> compares with &lt;, so Normal must stay 0.
/// </summary>
public enum MonsterRarity
{
    Normal,
    Magic,
    Rare,
    Unique,
    Elite,
    Boss,
}

/// <summary>What an action does. Values beyond Unknown come with the classifier that produces them.</summary>
public enum CombatIntelActionKind
{
    Unknown,
}

/// <summary>How an action picks its target. Values beyond Unknown come with the classifier that produces them.</summary>
public enum CombatTargetingKind
{
    Unknown,
}

/// <summary>
/// One monster as the overlay and the target selector see it.
/// </summary>
/// <param name="GridX">Grid X.</param>
/// <param name="GridY">Grid Y.</param>
/// <param name="Rarity">Monster rarity.</param>
/// <param name="Path">Monster path.</param>
/// <param name="Name">Monster name.</param>
/// <param name="IsAlive">True while alive.</param>
/// <param name="IsFriendly">True for friendly monsters.</param>
/// <param name="HpCur">Current health, as <see cref="HealthBarConfig.ShouldShow"/> takes it; 0 when not read.</param>
/// <param name="HpMax">Maximum health; 0 when not read.</param>
/// <param name="WorldX">World X.</param>
/// <param name="WorldY">World Y.</param>
/// <param name="WorldZ">World Z.</param>
/// <param name="IsCasting">True while an action is in progress.</param>
/// <param name="EntityId">Monster entity id.</param>
/// <param name="ActionId">Current action id; 0 when not casting.</param>
/// <param name="ActingPulse">True at the moment a brief action state fires.</param>
/// <param name="FacingRadians">Facing angle in radians.</param>
/// <param name="HasFacing">True when the monster has facing info.</param>
/// <param name="IsTargetable">True for targetable monsters.</param>
/// <param name="IsSpellCasting">True when the monster is in a windup for a spell.</param>
/// <param name="SpellStage6D0">Spell-stage counter.</param>
/// <param name="SpellStage708">Spell-stage word.</param>
/// <param name="SpellStage728">Sibling spell-stage word.</param>
/// <param name="AnimId">Animation id.</param>
/// <param name="AnimProgress">Animation progress. -1 when not read.</param>
/// <param name="WindupCompletesInSec">Countdown until windup completes. -1 when not read.</param>
/// <param name="WindupDurationSec">Total windup duration. -1 when not read.</param>
/// <param name="SkillIndex">Index of the skill in use. -1 when not read.</param>
/// <param name="ModifierCount">Count of monster modifiers.</param>
/// <param name="BuffCount">Count of active buffs.</param>
/// <param name="IsInvulnerable">True while the monster cannot be damaged.</param>
public sealed record MonsterDto(
    float GridX,
    float GridY,
    MonsterRarity Rarity,
    string Path,
    string Name,
    bool IsAlive,
    bool IsFriendly,
    int HpCur,
    int HpMax,
    float WorldX,
    float WorldY,
    float WorldZ,
    bool IsCasting,
    long EntityId,
    int ActionId,
    bool ActingPulse,
    float FacingRadians,
    bool HasFacing,
    bool IsTargetable,
    bool IsSpellCasting,
    int SpellStage6D0,
    int SpellStage708,
    int SpellStage728,
    int AnimId,
    float AnimProgress,
    float WindupCompletesInSec,
    float WindupDurationSec,
    int SkillIndex,
    int ModifierCount,
    int BuffCount,
    bool IsInvulnerable);

/// <summary>A danger circle on the grid, such as a radial attack winding up.</summary>
public readonly record struct HazardPoint(float GridX, float GridY, double DistanceToPlayer, double Radius);

/// <summary>
/// Walkability of an area's grid: row-major, index y*Cols+x, nonzero = walkable, the layout
/// <see cref="CombatPathfinder"/> takes.
/// </summary>
/// <param name="AreaHash">Hash of the area the grid belongs to.</param>
public sealed record TerrainSnapshot(int Cols, int Rows, byte[]? Walkable, int AreaHash);

/// <summary>
/// One read of the area around the player: the monsters, the terrain and the danger circles.
/// </summary>
/// <param name="Ok">True when the read succeeded.</param>
/// <param name="Source">Where the snapshot came from, such as a live read or a simulation.</param>
/// <param name="AreaName">Area name.</param>
/// <param name="AreaHash">Area hash; 0 outside an area.</param>
public sealed record AreaMonsterSnapshot(
    bool Ok,
    string Source,
    string AreaName,
    int AreaHash,
    float PlayerGridX,
    float PlayerGridY,
    IReadOnlyList<MonsterDto> Monsters,
    TerrainSnapshot? Terrain)
{
    public IReadOnlyList<HazardPoint> Hazards { get; init; } = [];

    /// <summary>Map entities of the area; null when they were not read.</summary>
    public IReadOnlyList<MapEntity>? Entities { get; init; }
}
