/// <summary>
/// One radar marker: a live or dormant entity, a remembered one, or a terrain marker (negative
/// Entity handle). Entity is hex text; Category is lower-case ("monster", "campaign", "league",
/// "essence", or a map-wide navigation category) and so is Rarity ("normal", "magic", "rare",
/// "unique"). Distance is in grid units from P1. Label is a terrain marker's label or a
/// transition's destination name; ModifierIds are a magic or rare monster's modifiers.
/// </summary>
internal sealed record RadarEntityDto(
    string Entity,
    string Path,
    string Category,
    string Rarity,
    bool IsBoss,
    bool IsFriendly,
    bool IsAlive,
    bool IsSleeping,
    bool HasPosition,
    double GridX,
    double GridY,
    double Distance,
    int? HpCurrent,
    string? Label = null,
    IReadOnlyList<string>? ModifierIds = null);

/// <summary>
/// When a transient monster was last seen awake, and how far from P1 it was then.
/// </summary>
internal readonly record struct TransientMonsterAwakeObservation(long LastSeenAt, double Distance);

internal static class RadarMarkerRules
{
    /// <summary>
    /// Navigation markers shown anywhere on the map: area transitions, waypoints and checkpoints.
    /// </summary>
    public static bool IsMapwideNavigationCategory(string category)
        => Is(category, "transition") || Is(category, "waypoint") || Is(category, "checkpoint");

    public static bool IsMapwideNavigationPath(string path)
        => Has(path, "AreaTransition") || Has(path, "Waypoint") || Has(path, "Checkpoint");

    /// <summary>
    /// A monster flagged as a boss, or a unique monster whose path names it a boss.
    /// </summary>
    public static bool IsMapwideBossEntity(string path, string rarity, bool isBoss, bool isMonster)
        => isMonster && (isBoss || Is(rarity, "unique") && Has(path, "Boss"));

    public static bool IsMapwideEssencePath(string path) => Has(path, "Essence");

    public static bool IsDormantQuestObjectivePath(string path) => Has(path, "QuestObject");

    internal static bool Is(string? value, string expected) => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    internal static bool Has(string? value, string part) => value?.Contains(part, StringComparison.OrdinalIgnoreCase) == true;
}

internal static class RadarEntityAdmissionRules
{
    /// <summary>
    /// Quest items on the ground: their path names a quest item. Whether one is still wanted is
    /// decided once it is read.
    /// </summary>
    public static bool IsPotentialQuestWorldItemPath(string path) => RadarMarkerRules.Has(path, "QuestItem");
}

/// <summary>
/// Which entities the map-wide radar shows beyond the radius, as it is being tried now: hostile
/// rare and unique monsters.
/// </summary>
internal static class MapwideRadarTestPolicy
{
    public static bool Allows(string path, string rarity, bool isMonster, bool isFriendly)
        => isMonster && !isFriendly && !string.IsNullOrWhiteSpace(path)
           && (RadarMarkerRules.Is(rarity, "rare") || RadarMarkerRules.Is(rarity, "unique"));
}

/// <summary>
/// What the radar remembers per zone. Monsters are transient: a confirmed death evicts them. Bosses
/// and objects stay remembered, and once seen dead they stay dead.
/// </summary>
internal static class ZoneRadarPersistenceRules
{
    /// <summary>An awake monster missing this long while it was this close to P1 counts as gone.</summary>
    public const long MissingAwakeRetireMilliseconds = 1_500;
    public const double MissingAwakeRetireDistance = 60;

    public static bool EvictsConfirmedDeath(string category, string path, string rarity, bool isBoss)
        => RadarMarkerRules.Is(category, "monster") && !RadarMarkerRules.IsMapwideBossEntity(path, rarity, isBoss, true);

    /// <summary>
    /// A dormant monster's origin: its path and its grid cell, which do not move while it sleeps.
    /// For example a monster at (10.4, 20.6) gives "origin:Metadata/Monsters/A@10,21".
    /// </summary>
    public static string TransientMonsterOriginKey(RadarEntityDto entity)
        => FormattableString.Invariant($"origin:{entity.Path}@{Math.Round(entity.GridX)},{Math.Round(entity.GridY)}");

    public static bool LatchAlive(bool remembered, bool current) => remembered && current;

    /// <summary>
    /// A monster that left the entity list far from P1 may only be out of range, so only one last
    /// seen close by is retired, and only after the grace time.
    /// </summary>
    public static bool ShouldRetireMissingAwake(long lastSeenAt, long now, double distance)
        => now - lastSeenAt >= MissingAwakeRetireMilliseconds && distance <= MissingAwakeRetireDistance;

    /// <summary>Monsters remembered across the whole zone: bosses, rares and uniques.</summary>
    public static bool IsPersistentMonster(string category, string path, string rarity, bool isBoss)
        => RadarMarkerRules.Is(category, "monster")
           && (isBoss || RadarMarkerRules.Is(rarity, "rare") || RadarMarkerRules.Is(rarity, "unique"));
}

internal static class DormantScanSchedule
{
    /// <summary>
    /// The wait after a completed pass: 2 s after pass 1, doubling with each pass up to 30 s
    /// (pass 2: 4 s, pass 4: 16 s, pass 5 and later: 30 s).
    /// </summary>
    public static long RefreshDelayMilliseconds(int pass)
        => pass <= 1 ? 2_000 : Math.Min(30_000, 2_000L << Math.Min(pass - 1, 4));

    public static string DescribeDelay(int pass) => $"next pass in {RefreshDelayMilliseconds(pass) / 1_000} s";
}

internal static class AreaRadarDiscoveryPolicy
{
    /// <summary>
    /// Times after the ordered player became ready at which a prime pass is due: pass 1 at once,
    /// then re-primes once the area has settled.
    /// </summary>
    private static readonly long[] PrimePassDelays = [0, 2_000, 8_000];

    public static int RequiredPrimePass(bool orderedPlayerReady, long elapsedMs)
        => orderedPlayerReady ? PrimePassDelays.Count(delay => elapsedMs >= delay) : 0;
}
