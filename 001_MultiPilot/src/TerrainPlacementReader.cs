/// <summary>
/// Layout of the area's terrain placement records. Each record holds the placement's sub-cell
/// x and y bytes at SubCellOffset, followed by a flags byte; a set SubCellRotationFlag means
/// x and y are stored swapped. One terrain cell spans SubCellsPerCell grid units.
/// </summary>
internal static class TerrainPlacementReader
{
    public const int SubCellOffset = 0;
    public const byte SubCellRotationFlag = 0x01;
    public const int SubCellsPerCell = 23;
}

internal enum TerrainPlacementKind
{
    QuestBossArena,
    QuestExit,
    QuestFeature,
    Campaign,
}

/// <summary>
/// A radar marker placed from terrain data. Entity is a negative handle, never a real address.
/// </summary>
internal sealed record TerrainPlacementMarker(nint Entity, TerrainPlacementKind Kind, string Path, double GridX, double GridY, string? Label = null);
