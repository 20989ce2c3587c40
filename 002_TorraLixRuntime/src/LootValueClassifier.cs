/*
 * Assigns a loot tier from an item's metadata path, name and rarity, with the first matching rule
 * winning, so the order of checks decides overlaps. The stack argument takes no part in the
 * result. Every path test is a case-insensitive substring match.
 */
namespace TorraLix.Runtime;

public static class LootValueClassifier
{
    public static LootTier Classify(string? path, string? name, MonsterRarity rarity, int stack)
    {
        // Unique rarity wins before any path or name check.
        if (rarity == MonsterRarity.Unique)
            return LootTier.Unique;

        // Backslashes become forward slashes so the slash-based needles match either separator.
        var p = (path ?? string.Empty).Replace('\\', '/');

        // Generic maps are tested before currency because the crucible fragment path also contains
        // "/MapFragments" and would otherwise become Currency.
        if (IsNormal(p, name))
            return LootTier.Normal;

        if (IsCurrency(p))
            return LootTier.Currency;

        // Rare rarity is applied only after the currency check, so rare currency-path items stay
        // Currency.
        if (rarity == MonsterRarity.Rare)
            return LootTier.Rare;

        if (IsGem(p))
            return LootTier.Gem;

        if (IsHighBase(p))
            return LootTier.HighBase;

        // Anything matching no rule falls back to Normal.
        return LootTier.Normal;
    }

    private static bool IsNormal(string p, string? name)
        => p.Contains("/Maps/Generic_Map", StringComparison.OrdinalIgnoreCase)
           || p.Contains("/MapFragments/MoltenCrucibleFragments/Generic", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name?.Trim(), "Magic Map", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name?.Trim(), "Normal Map", StringComparison.OrdinalIgnoreCase);

    private static bool IsCurrency(string p)
        => Has(p, "/CurrencyEssence", "/Currency",
                 "/DivinationCards", "/Waystones", "/MapFragments", "/Breachstones", "/SplinterSacred",
                 "/SplinterSimulacrum");

    private static bool IsGem(string p)
        => Has(p, "Metadata/Items/Gems/SkillGem", "Metadata/Items/Gems/SupportGem", "/SupportGem",
                 "Metadata/Items/Gems/Gem");

    private static bool IsHighBase(string p)
        => Has(p, "Metadata/Items/Armours/", "Metadata/Items/Armour/", "Metadata/Items/Weapons/",
                 "Metadata/Items/Jewelry/", "Metadata/Items/Amulets/", "Metadata/Items/Rings/");

    private static bool Has(string p, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (p.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
