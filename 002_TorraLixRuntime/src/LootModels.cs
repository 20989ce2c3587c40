namespace TorraLix.Runtime;

/// <summary>
/// Loot value tier, best first: a tier numerically greater than the floor is below it
/// (<see cref="LootSessionRecorder.Observe"/>).
/// </summary>
public enum LootTier
{
    Unique,
    Currency,
    Rare,
    Gem,
    HighBase,
    Normal,
}

/// <summary>One item on the ground, already tiered by <see cref="LootValueClassifier"/>.</summary>
public sealed record LootDrop(string Name, string Path, float GridX, float GridY, LootTier Tier, int Stack);

/// <summary>One drop in the loot log; <paramref name="ValueExalted"/> is never negative.</summary>
public sealed record LootSessionEntry(long TimestampMs, int AreaHash, string Name, LootTier Tier, int Stack, double ValueExalted);
