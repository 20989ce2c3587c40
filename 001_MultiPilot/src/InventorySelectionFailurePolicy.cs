/*
 * Decides whether an exact cursor survives a failed inventory selection. It is kept only while
 * complete inventory authority and a stable area both hold, and the self-test checks each
 * single-failure case.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using TorraLix.Memory;
using TorraLix.Offsets;

internal static class InventorySelectionFailurePolicy
{
    /// <summary>
    /// A false value for either input means reset, so false/false resets too.
    /// </summary>
    public static bool ShouldPreserveCursor(bool completeInventoryAuthorityEstablished, bool stableAreaEstablished)
        => completeInventoryAuthorityEstablished && stableAreaEstablished;

    /// <summary>
    /// Returns 0 when all three checks hold and 1 otherwise, writing the outcome to standard error.
    /// </summary>
    public static int RunSelfTest()
    {
        bool preserve = ShouldPreserveCursor(true, true);
        bool noCompleteAuthorityReset = !ShouldPreserveCursor(false, true);
        bool areaChangeReset = !ShouldPreserveCursor(true, false);
        if (!preserve || !noCompleteAuthorityReset || !areaChangeReset)
        {
            Console.Error.WriteLine("Inventory-selection failure policy self-test failed: cursor preservation was not limited to transient card churn under stable complete authority.");
            return 1;
        }
        Console.Error.WriteLine("Inventory-selection failure policy self-test passed: transient card churn preserves the exact cursor, while inventory/area failures reset it.");
        return 0;
    }
}
