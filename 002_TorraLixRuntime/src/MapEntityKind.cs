namespace TorraLix.Runtime;

/// <summary>
/// What a map entity is. <see cref="MapEntityClassifier.Classify"/> never gives QuestMarker; the caller
/// sets it when <see cref="MapEntityClassifier.IsQuestIcon"/> holds.
/// </summary>
public enum MapEntityKind
{
    Player,
    Monster,
    Waypoint,
    AreaExit,
    Checkpoint,
    QuestMarker,
    LeagueObject,
    Shrine,
    Door,
    Chest,
    Npc,
    Other,
}
