using TorraLix.Memory.Reading;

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

    /// <summary>Area instance + AreaIdPointerOffset: pointer to the area id, NUL-terminated UTF-16.</summary>
    public const int AreaIdPointerOffset = 0xA8;
    /// <summary>
    /// Area instance + TerrainOffset: the terrain block, columns (int) at +0, rows (int) at +4 and
    /// the tile vector's first and last pointers at +8 and +16. Tiles are TileStride bytes in
    /// row-major order, each a placement record with the tile-details pointer at TileDetailsOffset.
    /// </summary>
    public const int TerrainOffset = 0x9E0;
    public const int TileStride = 0x20;
    public const int TileDetailsOffset = 0x08;
    /// <summary>Tile details + TileDetailsPathOffset: pointer to the tile file's path, UTF-16.</summary>
    public const int TileDetailsPathOffset = 0x00;
    public const int MaximumGridSide = 1024;
    public const int MaximumTiles = 1 << 18;

    /// <summary>
    /// Reads the area id and its terrain tiles, and places the quest markers of the tile files and,
    /// in campaign areas, the landmarks of the placement records. Null when the area id or the tile
    /// grid is unreadable or out of bounds; a tile whose details are unreadable has no name.
    /// </summary>
    public static TerrainPlacementSnapshot? Read(ProcessMemoryReader reader, nint areaInstance)
    {
        if (!reader.TryReadPointer(areaInstance + AreaIdPointerOffset, out var areaIdText)
            || TryReadUtf16(reader, areaIdText, 64) is not { Length: > 0 } areaId
            || !reader.TryReadBytesExact(areaInstance + TerrainOffset, 24, out var terrain))
            return null;

        int columns = BitConverter.ToInt32(terrain, 0), rows = BitConverter.ToInt32(terrain, 4);
        long first = BitConverter.ToInt64(terrain, 8), last = BitConverter.ToInt64(terrain, 16);
        if (columns is < 1 or > MaximumGridSide || rows is < 1 or > MaximumGridSide || columns * rows > MaximumTiles
            || !first.IsPlausibleUserPointer() || last - first != (long)columns * rows * TileStride
            || !reader.TryReadBytesExact((nint)first, columns * rows * TileStride, out var tiles))
            return null;

        // Many tiles share one tile file, so each details object is read once.
        var names = new string[columns * rows];
        var pathByDetails = new Dictionary<long, string?>();
        for (var index = 0; index < names.Length; index++)
        {
            var details = BitConverter.ToInt64(tiles, index * TileStride + TileDetailsOffset);
            if (!details.IsPlausibleUserPointer()) continue;
            if (!pathByDetails.TryGetValue(details, out var path))
                pathByDetails[details] = path = reader.TryReadPointer((nint)(details + TileDetailsPathOffset), out var text)
                    ? TryReadUtf16(reader, text, 260)
                    : null;
            names[index] = path!;
        }

        var markers = QuestMapMarkers.Build(areaId, names, columns, rows, out var matchedTiles);
        if (CampaignLandmarks.IsCampaign(areaId))
            markers.AddRange(CampaignLandmarks.Build(areaId, names, tiles, TileStride, columns));
        return new TerrainPlacementSnapshot(areaId, columns, rows, matchedTiles, markers);
    }

    /// <summary>NUL-terminated UTF-16 of at most maxChars characters; null when nothing readable.</summary>
    internal static string? TryReadUtf16(ProcessMemoryReader reader, nint address, int maxChars)
    {
        if (!reader.TryReadBytesPartial(address, maxChars * 2, out var bytes, out _)) return null;
        var length = 0;
        while (length * 2 + 1 < bytes.Length && BitConverter.ToUInt16(bytes, length * 2) != 0) length++;
        return length == 0 ? null : System.Text.Encoding.Unicode.GetString(bytes, 0, length * 2);
    }
}

/// <summary>
/// One read of an area's terrain: its id, grid size, the number of tiles that matched a quest rule
/// and the markers placed from them.
/// </summary>
internal sealed record TerrainPlacementSnapshot(string AreaId, int Columns, int Rows, int MatchedTiles, IReadOnlyList<TerrainPlacementMarker> Markers);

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

/// <summary>
/// A quest marker rule: in area AreaId, the tile file TerrainMetadata is marked with IconId.
/// </summary>
internal sealed record QuestMapRule(string AreaId, string TerrainMetadata, int IconId);
