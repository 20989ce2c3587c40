namespace TorraLix.Core.Sorting;

/// <summary>The item groups the stash viewer colours; anything unmatched is Misc.</summary>
public enum ItemCategory
{
    Misc,
    Currency,
    Essence,
    DistilledEmotion,
    SkillGem,
    SupportGem,
    Rune,
    Charm,
    Ring,
    Amulet,
}

public static class ItemCategoryClassifier
{
    /// <summary>
    /// Checked in order, first match wins: essences, distilled emotions and runes are currency
    /// items too, so they come before the general currency rule.
    /// </summary>
    private static readonly (string Needle, ItemCategory Category)[] Rules =
    [
        ("Essence", ItemCategory.Essence),
        ("DistilledEmotion", ItemCategory.DistilledEmotion),
        ("/Gems/SupportGem", ItemCategory.SupportGem),
        ("/Gems/", ItemCategory.SkillGem),
        ("Rune", ItemCategory.Rune),
        ("/Currency/", ItemCategory.Currency),
        ("/Charms/", ItemCategory.Charm),
        ("/Rings/", ItemCategory.Ring),
        ("/Amulets/", ItemCategory.Amulet),
    ];

    /// <summary>Null, empty or unmatched paths give Misc.</summary>
    public static ItemCategory Classify(string metadataPath)
    {
        foreach (var (needle, category) in Rules)
        {
            if (metadataPath?.Contains(needle, StringComparison.Ordinal) == true)
            {
                return category;
            }
        }

        return ItemCategory.Misc;
    }
}
