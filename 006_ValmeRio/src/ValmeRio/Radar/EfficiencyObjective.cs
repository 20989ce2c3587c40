namespace ValmeRio.Radar;

/// <summary>
/// The names are spelled for display: an objective without a name of its own is shown as its
/// kind's name.
/// </summary>
internal enum EfficiencyObjectiveKind
{
    MapBoss,
    Ritual,
    Breach,
    Expedition,
}

/// <summary>
/// One route target. X and Y are in grid units.
/// </summary>
internal sealed record EfficiencyObjective(EfficiencyObjectiveKind Kind, double X, double Y, long EntityId, string Name);

/// <summary>
/// Waypoints are in grid units and end at the objective. TerrainAware is false for the straight
/// line, which holds the objective as its only waypoint.
/// </summary>
internal sealed record EfficiencyRoutePlan(EfficiencyObjective Target, IReadOnlyList<EfficiencyGridPoint> Waypoints, bool TerrainAware);

/// <summary>
/// None means the entity is not a mechanic objective.
/// </summary>
internal enum MechanicMarkerKind
{
    None,
    Ritual,
    Breach,
    Expedition,
}

internal static class MechanicMarkerRules
{
    /// <summary>
    /// Mechanic objectives carry a "custom-&lt;kind&gt;" minimap icon, like the map boss's
    /// "custom-boss". Values are compared whole and ignoring case, so a monster whose path merely
    /// contains a mechanic's name is not an objective. Null and blank values are skipped, and the
    /// first value that names a kind wins.
    /// </summary>
    public static MechanicMarkerKind Classify(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            var kind = value.Trim().ToLowerInvariant() switch
            {
                "custom-ritual" => MechanicMarkerKind.Ritual,
                "custom-breach" => MechanicMarkerKind.Breach,
                "custom-expedition" => MechanicMarkerKind.Expedition,
                _ => MechanicMarkerKind.None,
            };
            if (kind != MechanicMarkerKind.None) return kind;
        }

        return MechanicMarkerKind.None;
    }
}
