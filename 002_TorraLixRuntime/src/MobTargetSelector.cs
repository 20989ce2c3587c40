namespace TorraLix.Runtime;

/// <summary>Settings of the target selector.</summary>
/// <param name="MaxRangeCells">Farthest a target may be from the player, in grid cells.</param>
/// <param name="MinRarity">Lowest rarity worth targeting.</param>
public sealed record MobTargetConfig(double MaxRangeCells = 24, MonsterRarity MinRarity = MonsterRarity.Normal);

/// <summary>
/// Target selection rules over <see cref="MonsterDto"/>.
/// </summary>
public static class MobTargetSelector
{
    /// <summary>
    /// Why the monster may not be targeted from (<paramref name="cx"/>, <paramref name="cy"/>), as one
    /// snake_case log token, or null when it may. The first failing rule wins, in this order: dead,
    /// friendly, untargetable (only when <paramref name="requireTargetable"/>), below_min_rarity,
    /// out_of_range. A monster exactly at the maximum range is still in range.
    /// </summary>
    public static string? IneligibleReason(MonsterDto monster, MobTargetConfig config, float cx, float cy, bool requireTargetable)
    {
        if (!monster.IsAlive) return "dead";
        if (monster.IsFriendly) return "friendly";
        if (requireTargetable && !monster.IsTargetable) return "untargetable";
        if (monster.Rarity < config.MinRarity) return "below_min_rarity";
        var dx = monster.GridX - cx;
        var dy = monster.GridY - cy;
        if (dx * dx + dy * dy > config.MaxRangeCells * config.MaxRangeCells) return "out_of_range";
        return null;
    }
}
