namespace Program.Tests.MultiPilot;

/// <summary>Quest markers from an area's terrain tile names, with the worked examples of their comments.</summary>
public class QuestMapMarkersTests
{
    private const string Arena = "Metadata/Terrain/Maps/Trenches/Tiles/mudburrow_devourertrap_01.tdt";

    [Fact]
    public void OneMarkerPerMatchedFileAtItsTileCentre()
    {
        var tiles = new string[50];
        tiles[23] = Arena;
        tiles[3] = "Metadata/Terrain/Other.tdt";

        var markers = QuestMapMarkers.Build("MapTrenches", tiles, 10, 5, out var matched);

        // With 10 columns tile 23 has its origin at (69, 46); the marker sits half a tile further.
        var marker = Assert.Single(markers);
        Assert.Equal(((nint)(-1000), TerrainPlacementKind.QuestBossArena, 80.5, 57.5), (marker.Entity, marker.Kind, marker.GridX, marker.GridY));
        Assert.Equal(1, matched);

        // Two copies of one file, differently cased, give one marker on the copy nearest their mean:
        // origins (46, 23) and (69, 46) tie, so the earlier wins and becomes (57.5, 34.5).
        tiles[12] = Arena.ToUpperInvariant();
        marker = Assert.Single(QuestMapMarkers.Build("MapTrenches", tiles, 10, 5, out matched));
        Assert.Equal((57.5, 34.5, 2), (marker.GridX, marker.GridY, matched));
    }

    [Fact]
    public void TilesOnTheGridEdgeGiveAMarkerOtherAreasAndShortGridsNone()
    {
        var tiles = new string[50];
        tiles[3] = Arena;

        // Tile 3 lies in row 0, so its origin is (69, 0).
        var marker = Assert.Single(QuestMapMarkers.Build("MapTrenches", tiles, 10, 5, out var matched));
        Assert.Equal((80.5, 11.5, 1), (marker.GridX, marker.GridY, matched));
        Assert.Empty(QuestMapMarkers.Build("MapHeadland", tiles, 10, 5, out matched));
        Assert.Equal(0, matched);
        Assert.Empty(QuestMapMarkers.Build("MapTrenches", tiles, 10, 6, out _));
        Assert.Equal((0, 0), QuestMapMarkers.RepresentativePoint([(0, 0), (46, 0)]));
        Assert.Equal(TerrainPlacementKind.QuestExit, QuestMapMarkers.KindOf(QuestMapMarkers.IconExit));
        Assert.Equal(TerrainPlacementKind.QuestFeature, QuestMapMarkers.KindOf(999));
    }
}
