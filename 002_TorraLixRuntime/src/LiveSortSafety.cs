/*
 * Wraps MoveSafety.CanExecuteSort for live sorting and passes true for its first two conditions,
 * so only the four caller-supplied checks decide the result.
 */
using TorraLix.Core.Actions;

namespace TorraLix.Runtime;

public static class LiveSortSafety
{
    public static bool CanExecuteLiveSort(
        bool inGameForeground,
        bool offsetCanariesHealthy,
        bool metadataPathsHealthy,
        bool inventoryCalibrated)
    {
        return MoveSafety.CanExecuteSort(
            true,
            true,
            inGameForeground,
            offsetCanariesHealthy,
            metadataPathsHealthy,
            inventoryCalibrated);
    }
}
