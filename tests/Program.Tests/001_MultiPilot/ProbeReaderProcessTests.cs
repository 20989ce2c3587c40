using System.Text;
using TorraLix.Memory.Reading;

namespace Program.Tests.MultiPilot;

/// <summary>The probe's own readers against the stand-in game: terrain placements and monster modifiers.</summary>
public class ProbeReaderProcessTests
{
    private const long Heap = 0x100_0000_0000;

    private static ImageRecord Qwords(long address, params long[] values) => new(address, values.SelectMany(BitConverter.GetBytes).ToArray());

    private static ImageRecord Text(long address, string text) => new(address, Encoding.Unicode.GetBytes(text + "\0"));

    /// <summary>An area instance with its id and a terrain grid whose tiles name the given files.</summary>
    private static IEnumerable<ImageRecord> Area(long area, string id, int columns, int rows, params (int Tile, string Path, byte[] Placement)[] placed)
    {
        long tiles = area + 0x4000;
        yield return Qwords(area + TerrainPlacementReader.AreaIdPointerOffset, area + 0x1000);
        yield return Text(area + 0x1000, id);
        yield return new(area + TerrainPlacementReader.TerrainOffset,
            [.. BitConverter.GetBytes(columns), .. BitConverter.GetBytes(rows), .. BitConverter.GetBytes(tiles),
             .. BitConverter.GetBytes(tiles + (long)columns * rows * TerrainPlacementReader.TileStride)]);
        var bytes = new byte[columns * rows * TerrainPlacementReader.TileStride];
        foreach (var (tile, path, placement) in placed)
        {
            long details = area + 0x2000 + tile * 0x200;
            placement.CopyTo(bytes, tile * TerrainPlacementReader.TileStride + TerrainPlacementReader.SubCellOffset);
            BitConverter.GetBytes(details).CopyTo(bytes, tile * TerrainPlacementReader.TileStride + TerrainPlacementReader.TileDetailsOffset);
            yield return Qwords(details + TerrainPlacementReader.TileDetailsPathOffset, details + 0x10);
            yield return Text(details + 0x10, path);
        }
        yield return new(tiles, bytes);
    }

    [Fact]
    public void TerrainTilesBecomeQuestMarkersAndCampaignLandmarks()
    {
        const string arena = "Metadata/Terrain/Maps/Trenches/Tiles/mudburrow_devourertrap_01.tdt";
        byte[] rotated = [2, 1, TerrainPlacementReader.SubCellRotationFlag];
        using var game = new StandInGame(Area(Heap, "MapTrenches", 10, 5, (23, arena, [0, 0, 0]))
            .Concat(Area(Heap + 0x10_0000, "G1_13_2", 3, 3, (4, "Metadata/Terrain/Landmark.tdt", rotated)))
            .Append(Qwords(Heap + 0x20_0000 + TerrainPlacementReader.AreaIdPointerOffset, Heap + 0x1000)));
        using var reader = ProcessMemoryReader.Attach(game.Process);

        var quest = TerrainPlacementReader.Read(reader, (nint)Heap)!;
        var campaign = TerrainPlacementReader.Read(reader, (nint)(Heap + 0x10_0000))!;

        Assert.Equal(("MapTrenches", 10, 5, 1), (quest.AreaId, quest.Columns, quest.Rows, quest.MatchedTiles));
        Assert.Equal((TerrainPlacementKind.QuestBossArena, 80.5, 57.5), (quest.Markers[0].Kind, quest.Markers[0].GridX, quest.Markers[0].GridY));
        var landmark = Assert.Single(campaign.Markers);
        Assert.Equal((TerrainPlacementKind.Campaign, "Renly", 34.5, 34.5), (landmark.Kind, landmark.Label, landmark.GridX, landmark.GridY));
        // An area without a terrain grid gives no snapshot.
        Assert.Null(TerrainPlacementReader.Read(reader, (nint)(Heap + 0x20_0000)));
    }

    [Fact]
    public void ModifierIdsOfARareMonsterAreReadOnceAndCached()
    {
        long entity = Heap, component = Heap + 0x1000, vector = Heap + 0x2000;
        var records = new List<ImageRecord>
        {
            new(component + CompanionMonsterModifierReader.ObjectMagicPropertiesRarityOffset, BitConverter.GetBytes((int)EntityRarity.Rare)),
            Qwords(component + CompanionMonsterModifierReader.RolledModsVectorOffset, vector, vector + 0x80, vector + 0x80),
        };
        string[] ids = ["MonsterFast", "MonsterAura"];
        for (var i = 0; i < ids.Length; i++)
        {
            long record = Heap + 0x3000 + i * 0x100;
            records.Add(Qwords(vector + i * 0x40 + CompanionMonsterModifierReader.ModRecordPointerOffset, record));
            records.Add(Qwords(record, record + 0x10));
            records.Add(Text(record + 0x10, ids[i]));
        }
        using var game = new StandInGame(records);
        using var reader = ProcessMemoryReader.Attach(game.Process);
        var modifiers = new CompanionMonsterModifierReader();
        var identity = new CompanionMonsterEntityIdentity(7, "Metadata/Monsters/Goblin");
        modifiers.BeginFrame((nint)Heap, [(nint)entity]);

        var read = modifiers.Read(reader, (nint)entity, identity, EntityRarity.Rare, (nint)component);
        Assert.True(read.Success);
        Assert.Equal(["MonsterAura", "MonsterFast"], read.ModifierIds);
        Assert.True(modifiers.Read(reader, (nint)entity, identity, EntityRarity.Rare, (nint)component).Cached);
        Assert.False(modifiers.Read(reader, (nint)entity, identity, EntityRarity.Normal, (nint)component).Success);

        // A component holding another rarity fails, and the address waits three frames.
        var other = identity with { EntityId = 8 };
        Assert.Equal("component rarity at +0x148 did not match", modifiers.Read(reader, (nint)entity, other, EntityRarity.Magic, (nint)component).Status);
        Assert.StartsWith("failed read waits", modifiers.Read(reader, (nint)entity, other, EntityRarity.Magic, (nint)component).Status);
        var diagnostic = modifiers.Diagnostic();
        Assert.Equal((1, 1, 1, 1), (diagnostic.Cached, diagnostic.StructuralSuccesses, diagnostic.NonEmptySuccesses, diagnostic.InvalidReads));

        // At most sixteen uncached reads go to memory in one frame.
        modifiers.BeginFrame((nint)Heap, [(nint)entity]);
        for (var i = 1; i <= CompanionMonsterModifierReader.UncachedReadsPerFrame; i++)
            modifiers.Read(reader, (nint)(entity + i * 8), identity, EntityRarity.Rare, 0);
        Assert.Equal("uncached read budget spent for this frame", modifiers.Read(reader, (nint)entity, identity with { EntityId = 9 }, EntityRarity.Rare, (nint)component).Status);
    }
}
