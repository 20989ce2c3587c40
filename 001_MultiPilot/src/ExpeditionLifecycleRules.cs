/// <summary>
/// Conservative continuity rules for the generation-counted expedition entries.
/// An entry retires when its source is removed, when it is opened, or when an
/// opened completion companion is present.
/// </summary>
internal static class ExpeditionLifecycleRules
{
    internal const double SameNodeRadius = 3.0;
    private const string CompletionCompanionPath = "Metadata/Chests/LeagueExpedition2/HiddenEncounterChest";

    /// <summary>
    /// Any one condition retires the entry. An entry with a live source that is not opened and has
    /// no companion is kept.
    /// </summary>
    public static bool ShouldRetire(bool sourceAlive, bool opened, bool hasCompletionCompanion = false)
        => !sourceAlive || opened || hasCompletionCompanion;

    public static bool IsCompletionCompanion(string? path, bool opened)
    {
        if (!opened || string.IsNullOrWhiteSpace(path)) return false;
        // Backslashes and a trailing slash are normalised, and the comparison ignores case. A
        // companion that is not yet opened never matches.
        return string.Equals(
            path.Replace('\\', '/').TrimEnd('/'),
            CompletionCompanionPath,
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSameNode(double ax, double ay, double bx, double by)
    {
        var dx = ax - bx;
        var dy = ay - by;
        // Squared distances are compared to avoid a square root. The boundary is inclusive: dx =
        // 2, dy = 2 gives 8, which is within 9, so it is the same node. NaN coordinates always
        // compare false.
        return dx * dx + dy * dy <= SameNodeRadius * SameNodeRadius;
    }
}
