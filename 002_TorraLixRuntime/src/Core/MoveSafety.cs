namespace TorraLix.Core.Actions;

public static class MoveSafety
{
    /// <summary>
    /// A sort may run only when every condition holds: a plan is ready, the reader that planned it
    /// is still attached, the game is in the foreground, and the offsets, item paths and inventory
    /// calibration are healthy.
    /// </summary>
    public static bool CanExecuteSort(
        bool planReady,
        bool readerAttached,
        bool inGameForeground,
        bool offsetCanariesHealthy,
        bool metadataPathsHealthy,
        bool inventoryCalibrated)
        => planReady && readerAttached && inGameForeground && offsetCanariesHealthy && metadataPathsHealthy && inventoryCalibrated;
}
