/*
 * Immutable snapshot of one map entity; BypassDistanceCull is true for rare or unique monsters,
 * waypoints, area exits, checkpoints and quest markers.
 */
using TorraLix.Memory;

namespace TorraLix.Runtime;

public sealed record MapEntity(
    float GridX,
    float GridY,
    MapEntityKind Kind,
    MonsterRarity Rarity,
    string Path,
    string Name,
    bool IsAlive,
    bool IsFriendly,
    bool IsActive = true,
    string? MinimapIcon = null,
    long EntityId = 0)
{
    public bool BypassDistanceCull =>
        (Kind == MapEntityKind.Monster && Rarity is MonsterRarity.Rare or MonsterRarity.Unique)
        || Kind is MapEntityKind.Waypoint or MapEntityKind.AreaExit or MapEntityKind.Checkpoint
        || Kind == MapEntityKind.QuestMarker;
}
