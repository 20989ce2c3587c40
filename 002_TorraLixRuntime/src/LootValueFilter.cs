namespace TorraLix.Runtime;

/// <summary>Whether a priced label clears the HUD's minimum-Exalt floor. A non-positive floor disables
/// the gate; an unpriced entry (null) stays visible.</summary>
public static class LootValueFilter
{
    public static bool Passes(double? valueExalted, double minExalted)
    {
        if (minExalted <= 0) return true;
        if (valueExalted is null) return true;
        // A price exactly at the floor passes, e.g. 1.0 against 1.0.
        return valueExalted.Value >= minExalted;
    }
}
