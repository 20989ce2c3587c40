using System.Text;
using System.Text.Json;
using TorraLix.Offsets.Example;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;
using Map = TorraLix.Offsets.Example.AreaImage.EntityMap;
using static Program.Tests.MultiPilot.ProbeFeedTests;

namespace Program.Tests.MultiPilot;

/// <summary>The radar list of the streaming feed against the stand-in game: live, dormant, zone memory, terrain markers.</summary>
public class ProbeRadarTests
{
    private const string Totem = "Metadata/Monsters/Totems/Totem", Boss = "Metadata/Monsters/Lord/LordBoss";

    private static JsonElement[] Radar(JsonElement feed) => feed.GetProperty("radar").EnumerateArray().ToArray();

    private static string Status(JsonElement feed) => feed.GetProperty("dormant").GetProperty("status").GetString()!;

    private static string Entry(JsonElement e) => string.Join(" ",
        new[] { "Path", "Rarity", "IsBoss", "IsAlive", "IsSleeping", "Distance", "HpCurrent", "ModifierIds" }.Select(name => e.GetProperty(name).ToString()));

    private static ProbeSession Probe(StandInGame game) => new(ProbeOptions.Parse(["--pid", game.ProcessId.ToString()]));

    [Fact]
    public void TheFeedListsLiveMonstersTerrainMarkersAndASleepingMonsterOnceItsScanReachesIt()
    {
        var area = AreaImage.TwoPlayers(out _, out _).AddRadarScene();
        // An area transition whose descriptor (+104) points (+352) at its destination's name.
        var transition = area.Add(24, "Metadata/MiscellaneousObjects/AreaTransition", Map.Live, "Positioned", "AreaTransition");
        area.Floats(transition["Positioned"] + E.PositionedGridOffset, 100, 100);
        var descriptor = area.Image.Alloc(0x200);
        area.Image.WriteInt64(transition["AreaTransition"] + 104, descriptor);
        area.Image.WriteInt64(descriptor + 352, area.Image.Store(Encoding.Unicode.GetBytes("The Docks\0")));
        using var game = new StandInGame(area.Records.AsImageRecords());
        var probe = Probe(game);

        // 301 sleeping entities: a pass examines at most 256 per tick, and the totem comes last.
        var first = Feed(probe);
        Assert.StartsWith("pass 1 scanning ", Status(first));
        Assert.DoesNotContain(Radar(first), e => e.GetProperty("Path").GetString() == Totem);
        var feed = first;
        for (var tick = 0; tick < 20 && !Status(feed).StartsWith("pass 1 complete"); tick++)
            feed = Feed(probe);

        Assert.Equal("pass 1 complete; 1 remote markers cached; next pass in 2 s", Status(feed));
        // By distance from Alda (100,200); the rat out of range and the players are left out, the
        // boss far away stays, and the terrain's boss-arena tile is a marker at its centre.
        Assert.Equal(
        [
            "Metadata/Monsters/Rats/Rat normal False True False 6.7 40 ",
            "Metadata/Monsters/Skeletons/SkeletonArcher rare False True False 10 300 [\"MonsterColdResist\",\"MonsterHasteAura\"]",
            Totem + " rare False True True 84.9 500 []",
            "Metadata/MiscellaneousObjects/AreaTransition normal False True False 100  ",
            "Metadata/Terrain/Maps/Trenches/Tiles/mudburrow_devourertrap_01.tdt normal True True False 143.8  ",
            Boss + " unique True True False 424.3 9000 ",
        ], Radar(feed).Select(Entry));
        var (named, marker) = (Radar(feed)[3], Radar(feed)[4]);
        Assert.Equal(("transition", "The Docks"), (named.GetProperty("Category").GetString(), named.GetProperty("Label").GetString()));
        Assert.Equal(("quest", 80.5, 57.5), (marker.GetProperty("Category").GetString(), marker.GetProperty("GridX").GetDouble(), marker.GetProperty("GridY").GetDouble()));
    }

    [Fact]
    public void AKilledMonsterIsEvictedFromZoneMemoryWhileAKilledBossStaysRememberedDead()
    {
        var area = AreaImage.TwoPlayers(out _, out _);
        area.AddMonster(30, Totem, Map.Sleeping, 130, 200, 2, 500);
        area.AddMonster(31, "Metadata/Monsters/Rats/Rat", Map.Sleeping, 125, 205, 0, 40);
        // The totem's awake instance: a new entity that has no position until it wakes.
        var awake = area.AddMonster(32, Totem, Map.Live, 0, 0, 2, 500);
        area.Floats(awake["Positioned"] + E.PositionedGridOffset, float.NaN, float.NaN);
        var boss = area.AddMonster(33, Boss, Map.Live, 120, 210, 3, 9000);
        var records = area.Records.AsImageRecords().ToList();
        using var game = new StandInGame(records);
        var probe = Probe(game);
        string[] Pass(Action change)
        {
            change();
            game.Apply(records);
            return Radar(Feed(probe)).Where(e => e.GetProperty("Category").GetString() == "monster").Select(Entry).ToArray();
        }

        // A sleeping normal monster is not worth a dormant marker; the rare totem is.
        Assert.Equal([$"{Boss} unique True True False 22.4 9000 ", $"{Totem} rare False True True 30 500 []"], Pass(() => { }));
        // Awake near its origin it takes the sleeper's place.
        Assert.Equal([$"{Boss} unique True True False 22.4 9000 ", $"{Totem} rare False True False 31 500 []"],
            Pass(() => area.Position(awake, 131, 201)));
        var killed = Pass(() =>
        {
            area.Image.WriteInt32(awake["Life"] + E.LifeHealthOffset, 0);
            area.Image.WriteInt32(boss["Life"] + E.LifeHealthOffset, 0);
        });
        Assert.Equal([$"{Boss} unique True False False 22.4 0 ", $"{Totem} rare False False False 31 0 []"], killed);
        // The dead monster's corpse and its sleeping origin are gone for the zone; the boss, out of
        // the entity list, is still shown where it died, and still dead.
        Assert.Equal([$"{Boss} unique True False True 22.4 0 "],
            Pass(() => area.Floats(boss["Positioned"] + E.PositionedGridOffset, float.NaN, float.NaN)));
    }
}
