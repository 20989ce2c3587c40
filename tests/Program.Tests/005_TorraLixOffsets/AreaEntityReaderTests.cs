using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Generated;
using TorraLix.Offsets.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;
using TorraLix.Offsets.Example;
using Map = TorraLix.Offsets.Example.AreaImage.EntityMap;

namespace Program.Tests.Offsets;

/// <summary>
/// One area in the stand-in game: two local players, a rare monster, a ground item allocated to
/// P2, an entity in the high-id map and one in the sleeping-entity map.
/// </summary>
public sealed class AreaFixture : IDisposable
{
    public AreaFixture()
    {
        P1 = Area.AddPlayer(10, "Alda", 100, 200);
        P2 = Area.AddPlayer(11, "Brin", 104, 203);
        Area.SetLocalPlayers(P1, P2);
        Area.Image.WriteInt32(P1["Life"] + E.LifeHealthOffset, 40);
        Area.Image.WriteInt32(P1["Life"] + E.LifeHealthOffset + 4, 50);
        Area.Image.WriteBytes(P1["Player"] + E.PlayerLevelOffset, [12]);
        Area.AddSkills(P1, (0, "BasicAttackPlayer"), (-1, "HiddenPlayer"), (3, "ColdSnapPlayer"));

        Monster = Area.Add(20, "Metadata/Monsters/Bandit", Map.Live, "Positioned", "Render", "Targetable", "Life", "ObjectMagicProperties");
        Area.Position(Monster, 110, 205);
        Area.Image.WriteBytes(Monster["Targetable"] + E.TargetableFlagOffset, [1]);
        Area.Image.WriteInt32(Monster["Life"] + E.LifeHealthOffset, 30);
        Area.Image.WriteInt32(Monster["Life"] + E.LifeHealthOffset + 4, 50);
        Area.Image.WriteInt32(Monster["ObjectMagicProperties"] + E.ObjectMagicPropertiesRarityOffset, 2);

        var mods = Area.Image.Alloc(0x100);
        var itemBase = Area.Image.Alloc(0x100);
        Area.Image.WriteInt32(mods + GameHelperInventoryOffsets.ModsComponentRarityOffset, 1);
        Area.Image.WriteWString(itemBase + E.PropertyDescriptionOffset, "Rarity: Magic\nShiny Ring of Luck\n--------\nRequires: Level 2");
        Item = Area.Image.Entity("Metadata/Items/Rings/Ring1", 31, ("Mods", mods), ("Base", itemBase));
        Ground = Area.Add(30, "Metadata/MiscellaneousObjects/WorldItem", Map.Live, "Positioned", "Render", E.WorldItemComponentName);
        Area.Image.WriteInt64(Ground[E.WorldItemComponentName] + E.WorldItemInnerItemOffset, Item);
        Area.Image.WriteInt64(Ground[E.WorldItemComponentName] + E.WorldItemAllocatedToOffset, P2.Address);

        HighId = Area.Add(0x4000_0001, "Metadata/Effects/Spark", Map.HighId);
        Sleeper = Area.Add(40, "Metadata/Monsters/Sleeper", Map.Sleeping, "Positioned");
        Game = new StandInGame(Area.Records.AsImageRecords());
        Reader = ProcessMemoryReader.Attach(Game.Process);
    }

    public AreaImage Area { get; } = new();

    public AreaEntity P1 { get; }

    public AreaEntity P2 { get; }

    public AreaEntity Monster { get; }

    public AreaEntity Ground { get; }

    public AreaEntity HighId { get; }

    public AreaEntity Sleeper { get; }

    public long Item { get; }

    public StandInGame Game { get; }

    public ProcessMemoryReader Reader { get; }

    public void Dispose()
    {
        Reader.Dispose();
        Game.Dispose();
    }
}

public class AreaEntityReaderTests(AreaFixture area) : IClassFixture<AreaFixture>
{
    private readonly ProcessMemoryReader _reader = area.Reader;
    private readonly nint _area = (nint)area.Area.Area;

    [Fact]
    public void AreaEntitiesAreReadInIdOrderAndTheHighIdMapBesideThem()
    {
        Assert.True(AreaEntityListReader.TryResolveAreaInstance(_reader, (nint)area.Area.Image.IngameState, out var resolved));
        var list = AreaEntityListReader.ReadEntities(_reader, resolved);

        Assert.Equal(_area, resolved);
        Assert.True(list.Success);
        Assert.Equal(E.EntityListOffset, list.EntityListOffset);
        Assert.Equal([area.P1.Address, area.P2.Address, area.Monster.Address, area.Ground.Address], list.Entities.Select(e => (long)e));
        Assert.Equal([area.HighId.Address], AreaEntityListReader.ReadHighIdEntities(_reader, _area, list.EntityListOffset).Select(e => (long)e));
    }

    [Fact]
    public void SleepingEntitiesComeFromTheMapBesideTheLiveList()
        => Assert.Equal([area.Sleeper.Address], SleepingEntityMapReader.Read(_reader, _area, E.EntityListOffset).Select(e => (long)e));

    [Fact]
    public void ComponentsResolveByNameThroughTheEntitysLookup()
    {
        var cache = new ComponentIndexCache();
        Assert.Equal(area.Monster["Life"], AreaEntityListReader.ResolveComponentByName(_reader, area.Monster, "Life", "Metadata/Monsters/Bandit", cache));
        Assert.Equal(area.Monster["Render"], AreaEntityListReader.ResolveComponentByName(_reader, area.Monster, "Render"));
        Assert.Equal(0, AreaEntityListReader.ResolveComponentByName(_reader, area.Monster, "Player", cache: cache));
        Assert.Equal(0, AreaEntityListReader.ResolveComponentByName(_reader, (nint)area.Item, "Life"));
    }

    [Fact]
    public void LocalPlayersResolveInSlotOrderAndRevalidate()
    {
        var paths = new EntityPathCache();
        var entities = AreaEntityListReader.ReadEntities(_reader, _area).Entities;

        var slots = PlayerSlotVectorResolver.Resolve(_reader, _area, entities, paths);

        Assert.True(slots.IsReliable, slots.Source);
        Assert.Equal([area.P1.Address, area.P2.Address], slots.OrderedPlayers.Select(p => (long)p));
        Assert.Equal("normal local-player vector area+0x400", slots.Source);
        Assert.True(PlayerSlotVectorResolver.TryRevalidate(_reader, slots, paths, out var revalidated));
        Assert.Same(slots, revalidated);
        Assert.Equal([area.P1.Address, area.P2.Address, area.P1.Address], PlayerSlotVectorResolver.SelectPlayerReadEntities(slots, entities).Take(3).Select(p => (long)p));
        Assert.False(PlayerSlotVectorResolver.Resolve(_reader, _area, [area.P1], paths).IsReliable);
        Assert.False(PlayerSlotVectorResolver.TryRevalidate(_reader, PlayerSlotResolution.Unresolved("none"), paths, out _));
    }

    [Fact]
    public void MonsterReadGivesGridPositionTargetabilityRarityAndHealth()
    {
        var cache = new ComponentIndexCache();
        var read = MonsterEntityReader.Read(_reader, area.Monster, cache, new EntityPathCache());

        Assert.Equal(new MonsterEntitySnapshot(20, "Metadata/Monsters/Bandit", true, 110, 205, true, false, 2, 30, 50), read);
        Assert.True(MonsterEntityReader.TryReadWorldPosition(_reader, area.Monster, out var x, out var y, out var z, read.Path, cache));
        Assert.Equal((1100f, 2050f, 0f), (x, y, z));
        Assert.False(MonsterEntityReader.TryReadGridPosition(_reader, (nint)area.Item, out _, out _, "", cache));
        Assert.False(MonsterEntityReader.Read(_reader, area.Ground, cache, new EntityPathCache()).IsTargetable);
    }

    [Fact]
    public void WorldItemLinksItsInnerItem()
    {
        var inner = WorldItemReader.ResolveInnerItem(_reader, area.Ground, "", new ComponentIndexCache(), out var link);

        Assert.Equal((area.Item, WorldItemReader.LootLink.WorldItemComponent), ((long)inner, link));
        Assert.Equal(0, WorldItemReader.ResolveInnerItem(_reader, area.Monster, "", new ComponentIndexCache(), out link));
        Assert.Equal(WorldItemReader.LootLink.None, link);
    }

    [Fact]
    public void ItemOnGroundWrapperNamesTheItemAndThePlayerItIsAllocatedTo()
    {
        var resolution = InteractionUiScanner.ReadItemOnGroundWrapper(_reader, area.Ground, 1, _area, new ComponentIndexCache { AddressMemoActive = true }, new EntityPathCache())!;

        Assert.Equal(("Entity.GetComponent(ItemOnGround)", (long?)area.Item, (int?)2, "Ring1", (int?)1, 3), (resolution.Route, resolution.ItemEntity, resolution.Player, resolution.BaseId, resolution.RarityId, resolution.Score));
        Assert.Equal("Shiny Ring of Luck", PropertyDescriptionReader.ReadPathOfBuilding(_reader, resolution.ItemDataSourceObject, resolution.ItemDataProbeBytes)!.BaseName);
        Assert.Equal("Shiny Ring of Luck", PropertyDescriptionReader.ReadPathOfBuilding(_reader, resolution.ItemDataSourceObject, null)!.BaseName);
        Assert.Null(InteractionUiScanner.ReadItemOnGroundWrapper(_reader, area.Monster, 1, _area, new ComponentIndexCache(), new EntityPathCache()));
    }

    [Fact]
    public void VitalsAndIdentityComeFromLifeAndPlayer()
    {
        var cache = new ComponentIndexCache();

        Assert.Equal(new PlayerVitals(new Vital(40, 50), new Vital(0, 0), new Vital(0, 0)), PlayerVitalsReader.ReadForEntity(_reader, area.P1, cache));
        Assert.Equal(new PlayerIdentity("Alda", "Hero", 12), PlayerIdentityReader.Read(_reader, area.P1, cache));
        Assert.Equal(new PlayerIdentity(null, "", null), PlayerIdentityReader.Read(_reader, area.Monster, cache));
        Assert.Equal(new PlayerVitals(null, null, null), PlayerVitalsReader.ReadForEntity(_reader, area.Ground, cache));
    }

    [Fact]
    public void SkillBarListsTheActorsSlottedSkills()
    {
        var skills = SkillBarReader.Read(_reader, area.P1, null).ToArray();

        Assert.Equal([new SkillBarEntry(0, "BasicAttackPlayer"), new SkillBarEntry(3, "ColdSnapPlayer")], skills);
        Assert.Equal(["Basic Attack", "Cold Snap"], skills.Select(s => Poe2FileSkillCatalog.Resolve(s.InternalId) ?? SkillBarReader.PrettyName(s.InternalId)));
        Assert.Empty(SkillBarReader.Read(_reader, area.Monster, null));
    }
}
