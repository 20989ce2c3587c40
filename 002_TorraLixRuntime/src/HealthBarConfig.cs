namespace TorraLix.Runtime;

/// <summary>
/// Config for the small health bar the overlay draws above attackable
/// monsters, plus the pure decision helpers the bar follows.
/// </summary>
/// <param name="Enabled">Master switch.</param>
/// <param name="ShowNormal">Draw the bar on <see cref="MonsterRarity.Normal"/> monsters too.</param>
/// <param name="HideFullHealth">Hide the bar when current health is at or above maximum.</param>
/// <param name="MinRarity">Lowest rarity that gets a bar.</param>
public sealed record HealthBarConfig(
    bool Enabled = true,
    bool ShowNormal = false,
    bool HideFullHealth = false,
    MonsterRarity MinRarity = MonsterRarity.Normal)
{
    /// <summary>
    /// Whether a monster of the given rarity and health gets a bar.
    /// </summary>
    public bool ShouldShow(MonsterRarity rarity, bool isAlive, int hpCur, int hpMax)
    {
        // A non-positive maximum never gets a bar, the same rule Fraction uses to avoid dividing
        // by zero.
        if (!Enabled || !isAlive || hpMax <= 0) return false;
        if (rarity < MinRarity) return false;
        // Both gates apply: Normal monsters need ShowNormal even when MinRarity is Normal.
        if (!ShowNormal && rarity == MonsterRarity.Normal) return false;
        if (HideFullHealth && hpCur >= hpMax) return false;
        return true;
    }

    /// <summary>
    /// Filled part of the bar, clamped to 0..1; 0 when the maximum is not positive.
    /// </summary>
    public static double Fraction(int hpCur, int hpMax)
    {
        if (hpMax <= 0) return 0d;
        // The cast comes before the division so 30/120 gives 0.25, not integer 0. Overheal such as
        // 150/100 clamps to 1.
        double fraction = (double)hpCur / hpMax;
        if (fraction < 0d) return 0d;
        if (fraction > 1d) return 1d;
        return fraction;
    }
}
