using System.Text.Json;
using TorraLix.Runtime;

namespace Program.Tests.Runtime;

public class MapLootTests
{
    [Theory]
    [InlineData("Metadata/Monsters/Skeletons/Skeleton", MapEntityKind.Monster)]
    [InlineData("Metadata/Monsters/Checkpoint/Guard", MapEntityKind.Monster)]
    [InlineData("Metadata/Chests/Strongboxes/Arcanist", MapEntityKind.Chest)]
    [InlineData("Metadata/NPC/Vendor", MapEntityKind.Npc)]
    [InlineData("Metadata/Terrain/NPCs/Guide", MapEntityKind.Npc)]
    [InlineData("Metadata/MiscellaneousObjects/Waypoint", MapEntityKind.Waypoint)]
    [InlineData("Metadata/MiscellaneousObjects/Checkpoint", MapEntityKind.Checkpoint)]
    [InlineData("Metadata/Heist/Objects/Vault", MapEntityKind.LeagueObject)]
    [InlineData("Metadata/Effects/Something", MapEntityKind.Other)]
    public void ClassifyNamesTheEntityKind(string path, MapEntityKind kind)
        => Assert.Equal(ClassifyResult.Of(kind), MapEntityClassifier.Classify(path));

    [Fact]
    public void ClassifyExclusionsAndTheLocalPlayer()
    {
        Assert.Equal(MapEntityKind.Player, MapEntityClassifier.Classify(null, isLocalPlayer: true).Kind);
        Assert.True(MapEntityClassifier.Classify(" ").Excluded);
        // An ignored segment wins over every later rule.
        Assert.True(MapEntityClassifier.Classify("Metadata/Chests/Chest_Small").Excluded);
        Assert.True(MapEntityClassifier.Classify("Metadata/Projectiles/Waypoint").Excluded);

        Assert.True(MapEntityClassifier.IsStrongboxPath("Metadata/Chests/Strongboxes/Arcanist"));
        Assert.False(MapEntityClassifier.IsStrongboxPath(null));
        Assert.True(MapEntityClassifier.IsQuestIcon("QuestInteractableObject"));
        Assert.False(MapEntityClassifier.IsQuestIcon(""));
    }

    [Fact]
    public void RareMonstersAndTravelPointsBypassTheDistanceCull()
    {
        MapEntity Entity(MapEntityKind kind, MonsterRarity rarity) => new(0, 0, kind, rarity, "", "", true, false);
        var path = "Metadata/Monsters/Bandits/Leader";

        Assert.True(Entity(MapEntityClassifier.Classify(path).Kind, MonsterRarity.Rare).BypassDistanceCull);
        Assert.False(Entity(MapEntityKind.Monster, MonsterRarity.Magic).BypassDistanceCull);
        Assert.True(Entity(MapEntityKind.QuestMarker, MonsterRarity.Normal).BypassDistanceCull);
        Assert.False(Entity(MapEntityKind.Chest, MonsterRarity.Unique).BypassDistanceCull);
    }

    [Fact]
    public void MapRunTimesEachNewArea()
    {
        var tracker = new MapRunTracker();

        Assert.Equal(new MapRun(0, 1, true), tracker.Observe(0, 1000));
        Assert.Equal(new MapRun(0, 2, true), tracker.Observe(11, 2000));
        Assert.Equal(new MapRun(5000, 2, false), tracker.Observe(0, 7000));
        Assert.Equal(new MapRun(0, 3, true), tracker.Observe(22, 8000));
        Assert.Equal(new MapRun(0, 4, true), tracker.Observe(11, 9000));
        Assert.Equal(0, tracker.Observe(11, 100).ElapsedMs);

        tracker.Reset();
        Assert.Equal(new MapRun(0, 1, true), tracker.Observe(33, 1));
    }

    [Theory]
    [InlineData(3725999, "1:02:05")]
    [InlineData(65000, "1:05")]
    [InlineData(999, "0:00")]
    public void MapRunElapsedText(long ms, string text) => Assert.Equal(text, new MapRun(ms, 1, false).Elapsed);

    [Theory]
    [InlineData("Metadata/Items/Armours/Helmets/HelmetStr1", null, MonsterRarity.Normal, LootTier.HighBase)]
    [InlineData("Metadata/Items/Gems/SkillGemFireball", null, MonsterRarity.Normal, LootTier.Gem)]
    [InlineData("Metadata/Items/Rings/Ring1", null, MonsterRarity.Rare, LootTier.Rare)]
    [InlineData("Metadata/Items/Rings/Ring1", null, MonsterRarity.Unique, LootTier.Unique)]
    [InlineData("Metadata\\Items\\Currency\\CurrencyRerollRare", null, MonsterRarity.Rare, LootTier.Currency)]
    [InlineData("Metadata/Items/MapFragments/MoltenCrucibleFragments/Generic1", null, MonsterRarity.Normal, LootTier.Normal)]
    [InlineData("Metadata/Items/Waystones/Waystone5", "Magic Map", MonsterRarity.Normal, LootTier.Normal)]
    [InlineData(null, null, MonsterRarity.Normal, LootTier.Normal)]
    public void LootTierFollowsRarityThenPath(string? path, string? name, MonsterRarity rarity, LootTier tier)
        => Assert.Equal(tier, LootValueClassifier.Classify(path, name, rarity, 1));

    [Theory]
    [InlineData(0.5, 1.0, false)]
    [InlineData(1.0, 1.0, true)]
    [InlineData(null, 1.0, true)]
    [InlineData(0.1, 0.0, true)]
    public void LootFloorKeepsPricedAndUnpricedLabels(double? value, double floor, bool passes)
        => Assert.Equal(passes, LootValueFilter.Passes(value, floor));

    [Fact]
    public void LootLogRecordsEachDropOnceAndWritesCsvAndJson()
    {
        var recorder = new LootSessionRecorder();
        var helmet = new LootDrop("Iron Hat", "Metadata/Items/Armours/Helmets/HelmetStr1", 9.6f, 3f,
            LootValueClassifier.Classify("Metadata/Items/Armours/Helmets/HelmetStr1", "Iron Hat", MonsterRarity.Normal, 1), 1);

        Assert.True(recorder.Observe(helmet, 2.5, 11, 0));
        Assert.False(recorder.Observe(helmet with { GridX = 10.4f }, 2.5, 11, 5));
        Assert.True(recorder.Observe(helmet with { Name = "a\"b", Tier = LootTier.Currency }, -3, 22, 1000));
        Assert.False(recorder.Observe(helmet with { Path = "x", Tier = LootTier.Normal }, 9, 11, 0));
        Assert.False(recorder.Observe(null, 9, 11, 0));

        Assert.Equal(
            "timestamp,area,name,tier,stack,value_ex\n" +
            "1970-01-01T00:00:00.0000000Z,11,Iron Hat,HighBase,1,2.50\n" +
            "1970-01-01T00:00:01.0000000Z,22,\"a\"\"b\",Currency,1,0.00\n",
            recorder.ToCsv());
        Assert.Equal("2 items · 2.5 ex", recorder.Summary);
        using var json = JsonDocument.Parse(recorder.ToJson());
        Assert.Equal(2, json.RootElement.GetProperty("count").GetInt32());
        var entry = json.RootElement.GetProperty("entries")[0];
        Assert.Equal("Iron Hat", entry.GetProperty("Name").GetString());
        Assert.Equal(2.5, entry.GetProperty("ValueExalted").GetDouble());

        recorder.Reset();
        Assert.True(recorder.Observe(helmet, 2.5, 11, 0));
        Assert.Equal(2.5, recorder.TotalExalted);
    }
}
