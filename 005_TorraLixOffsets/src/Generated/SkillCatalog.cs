namespace TorraLix.Offsets.Generated;

/// <summary>
/// Skill internal id → display name. The repository holds no table taken from the game's files:
/// these are sample rows, and every other id resolves to null, so callers fall back to their own
/// name.
/// </summary>
public static class Poe2FileSkillCatalog
{
    private static readonly Dictionary<string, string> NamesById = new(StringComparer.Ordinal)
    {
        ["BasicAttackPlayer"] = "Basic Attack",
        ["DodgeRollPlayer"] = "Dodge Roll",
    };

    public static string? Resolve(string internalId) => NamesById.GetValueOrDefault(internalId);
}
