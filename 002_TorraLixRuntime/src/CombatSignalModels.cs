using System.Collections.Generic;

namespace TorraLix.Runtime;
/// <summary>
/// Per-sample read of one monster's actor fields.
/// </summary>
/// <param name="TimestampMs">Sample timestamp in Unix milliseconds.</param>
/// <param name="EntityId">Monster entity id.</param>
/// <param name="Name">Monster name.</param>
/// <param name="Path">Monster path.</param>
/// <param name="Rarity">Monster rarity.</param>
/// <param name="GridX">Grid X.</param>
/// <param name="GridY">Grid Y.</param>
/// <param name="WorldX">World X.</param>
/// <param name="WorldY">World Y.</param>
/// <param name="WorldZ">World Z.</param>
/// <param name="DistanceGrid">Distance from the player.</param>
/// <param name="IsAlive">True while alive.</param>
/// <param name="IsFriendly">True for friendly monsters.</param>
/// <param name="IsTargetable">True for targetable monsters.</param>
/// <param name="ActionId">Current action id.</param>
/// <param name="ActingPulse">True at the moment a brief action state fires.</param>
/// <param name="SpellStage6D0">Spell-stage counter.</param>
/// <param name="SpellStage708">Spell-stage word.</param>
/// <param name="SpellStage728">Sibling spell-stage word.</param>
/// <param name="IsSpellWindup">True when the monster is in a windup for a spell.</param>
/// <param name="HasFacing">True when the monster has facing info.</param>
/// <param name="FacingRadians">Facing angle in radians.</param>
/// <param name="HasValidPosition">True when the monster has a plausible world position.</param>
/// <param name="Evidence">Evidence trail for this sample.</param>
/// <param name="AnimId">Animation id.</param>
/// <param name="AnimProgress">Animation progress. -1 when not read.</param>
/// <param name="WindupCompletesInSec">Countdown until windup completes. -1 when not read.</param>
/// <param name="WindupDurationSec">Total windup duration. -1 when not read.</param>
public sealed record CombatRawMonsterSample(
    long TimestampMs,
    long EntityId,
    string Name,
    string Path,
    MonsterRarity Rarity,
    float GridX,
    float GridY,
    float WorldX,
    float WorldY,
    float WorldZ,
    double DistanceGrid,
    bool IsAlive,
    bool IsFriendly,
    bool IsTargetable,
    int ActionId,
    bool ActingPulse,
    int SpellStage6D0,
    int SpellStage708,
    bool IsSpellWindup,
    bool HasFacing,
    float FacingRadians,
    bool HasValidPosition,
    IReadOnlyList<string> Evidence,
    int SpellStage728 = 0,
    int AnimId = 0,
    float AnimProgress = -1f,
    float WindupCompletesInSec = -1f,
    float WindupDurationSec = -1f);
/// <summary>
/// Raw monster frame.
/// </summary>
/// <param name="TimestampMs">Frame timestamp in Unix milliseconds.</param>
/// <param name="PlayerGridX">Player grid X.</param>
/// <param name="PlayerGridY">Player grid Y.</param>
/// <param name="Monsters">Monster samples in this frame.</param>
public sealed record CombatRawFrame(
    long TimestampMs,
    float PlayerGridX,
    float PlayerGridY,
    IReadOnlyList<CombatRawMonsterSample> Monsters);
/// <summary>
/// One classification of an action by kind and targeting.
/// </summary>
/// <param name="Kind">Action kind.</param>
/// <param name="Targeting">Targeting behavior.</param>
/// <param name="Confidence">Confidence in the classification.</param>
/// <param name="Evidence">Evidence tokens supporting the classification.</param>
public sealed record CombatActionClassification(
    CombatIntelActionKind Kind,
    CombatTargetingKind Targeting,
    double Confidence,
    IReadOnlyList<string> Evidence);
