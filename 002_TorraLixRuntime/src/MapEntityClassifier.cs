/*
 * Sorts entity metadata paths into map-entity kinds using ordered, case-insensitive substring
 * checks, where the first matching list wins. The local player is accepted as Player before the
 * path is read; null or whitespace paths are excluded. ClassifyResult carries the inclusion flag
 * and the kind. The strongbox and quest-icon checks stand apart from Classify.
 */
using TorraLix.Memory;

namespace TorraLix.Runtime;

/// <summary>
/// A default-constructed value has Included false, so it reads as excluded.
/// </summary>
public readonly record struct ClassifyResult(bool Included, MapEntityKind Kind)
{
    /// <summary>A "not a map entity" sentinel — <c>Included == false</c>; <c>Kind</c> is unused here.</summary>
    public static readonly ClassifyResult ExcludedResult = new(false, MapEntityKind.Other);

    public static ClassifyResult Of(MapEntityKind kind) => new(true, kind);

    public bool Excluded => !Included;
}

public static class MapEntityClassifier
{
    /// <summary>
    /// This list is checked first, so any path containing one of these, such as "Chest_", "Door_"
    /// or "Belt", is excluded even when a later list would match. Only the underscore form
    /// "Area_Transition" is excluded here; "AreaTransition" reaches the area-exit list.
    /// </summary>
    private static readonly string[] IgnoredPathSegments =
    {
        "WorldItem", "Ignored", "Projectile", "Area_Transition", "Area_Transition_Two_Way", "Belt",
        "Chest_", "Door_", "AreaExit"
    };

    private static readonly string[] LeagueObjectPathSegments =
        { "Heist/Objects", "Sanctum/Objects" };

    private static readonly string[] WaypointPathSegments = { "Waypoint" };

    private static readonly string[] ShrinePathSegments = { "Shrines/" };

    /// <summary>
    /// A path containing "Door_" never reaches this list because the ignored list removes it first.
    /// </summary>
    private static readonly string[] DoorPathSegments =
        { "MiscellaneousObjects/Door", "Terrain/Doodads/Door", "/Doors/" };

    private static readonly string[] AreaExitPathSegments =
        { "AreaTransition", "MiscellaneousObjects/Exit" };

    private static readonly string[] ChestPathSegments = { "Metadata/Chests/" };

    private static readonly string[] CheckpointPathSegments = { "Checkpoint" };

    private static readonly string[] NpcPathSegments = { "NPCs/" };

    public static ClassifyResult Classify(string? path, bool isLocalPlayer = false)
    {
        if (isLocalPlayer)
            return ClassifyResult.Of(MapEntityKind.Player);

        if (string.IsNullOrWhiteSpace(path))
            return ClassifyResult.ExcludedResult;

        if (Includes(path, IgnoredPathSegments))
            return ClassifyResult.ExcludedResult;

        if (Includes(path, LeagueObjectPathSegments))
            return ClassifyResult.Of(MapEntityKind.LeagueObject);

        if (Includes(path, WaypointPathSegments))
            return ClassifyResult.Of(MapEntityKind.Waypoint);

        if (Includes(path, ShrinePathSegments))
            return ClassifyResult.Of(MapEntityKind.Shrine);

        if (Includes(path, DoorPathSegments))
            return ClassifyResult.Of(MapEntityKind.Door);

        if (Includes(path, AreaExitPathSegments))
            return ClassifyResult.Of(MapEntityKind.AreaExit);

        if (Includes(path, ChestPathSegments))
            return ClassifyResult.Of(MapEntityKind.Chest);

        // Monster paths are matched after chests and before checkpoints, so a monster path
        // containing "Checkpoint" is still a Monster.
        if (path.Contains("Metadata/Monsters/", StringComparison.OrdinalIgnoreCase))
            return ClassifyResult.Of(MapEntityKind.Monster);

        if (Includes(path, CheckpointPathSegments))
            return ClassifyResult.Of(MapEntityKind.Checkpoint);

        // Both plural "NPCs/" and singular "Metadata/NPC/" folders count as NPCs.
        if (Includes(path, NpcPathSegments) || path.Contains("Metadata/NPC/", StringComparison.OrdinalIgnoreCase))
            return ClassifyResult.Of(MapEntityKind.Npc);

        // Any other non-empty path is kept as Other rather than excluded.
        return ClassifyResult.Of(MapEntityKind.Other);
    }

    /// <summary>
    /// Returns true on the first segment found; an empty array yields false.
    /// </summary>
    private static bool Includes(string path, string[] segments)
    {
        foreach (var segment in segments)
        {
            if (path.Contains(segment, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Null or empty paths return false without searching.
    /// </summary>
    public static bool IsStrongboxPath(string? path)
        => !string.IsNullOrEmpty(path) && path.Contains("Chests/Strongboxes/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or empty icon names return false; any icon name containing "QuestInteractable" matches.
    /// </summary>
    public static bool IsQuestIcon(string? icon)
        => !string.IsNullOrEmpty(icon) && icon.Contains("QuestInteractable", StringComparison.OrdinalIgnoreCase);
}
