using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;
using E = TorraLix.Offsets.Reading.AreaEntityOffsets;
using TorraLix.Offsets.Example;
using Map = TorraLix.Offsets.Example.AreaImage.EntityMap;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

namespace Program.Tests.Offsets;

public class AreaEntityRulesTests
{
    [Fact]
    public void BrokenEntityMapsAndPlayerVectorsFailClosed()
    {
        var area = new AreaImage();
        var p1 = area.AddPlayer(10, "Alda", 1, 1);
        var p2 = area.AddPlayer(11, "Brin", 2, 2);
        var monster = area.Add(20, "Metadata/Monsters/Bandit", Map.Live, "Positioned");
        var sleeper = area.Add(40, "Metadata/Monsters/Sleeper", Map.Sleeping);
        area.SetLocalPlayers(p1, p2);
        using var game = new StandInGame(area.Records.AsImageRecords());
        using var reader = ProcessMemoryReader.Attach(game.Process);
        var areaAddress = (nint)area.Area;
        var paths = new EntityPathCache();
        var entities = AreaEntityListReader.ReadEntities(reader, areaAddress).Entities;
        var slots = PlayerSlotVectorResolver.Resolve(reader, areaAddress, entities, paths);
        string Refusal(params AreaEntity[] players)
        {
            area.SetLocalPlayers(players);
            game.Apply(area.Records.AsImageRecords());
            return PlayerSlotVectorResolver.Resolve(reader, areaAddress, entities, paths) is { IsReliable: false } refused ? refused.Source : "reliable";
        }

        Assert.Equal("normal local-player vector area+0x400: slot 2 is not in the area entity list", Refusal(p1, sleeper));
        Assert.Equal("normal local-player vector area+0x400: slot 2 is not a readable character", Refusal(p1, monster));
        Assert.Equal("normal local-player vector area+0x400 repeats a player", Refusal(p1, p1));
        Assert.Equal("normal local-player vector area+0x400 was not readable", Refusal(p1, p2, p1, p2, p1));
        Assert.Equal("reliable", Refusal(p2, p1));
        Assert.False(PlayerSlotVectorResolver.TryRevalidate(reader, slots, paths, out _));

        // A map whose size disagrees with its nodes, or whose nodes loop, is not read at all.
        var records = area.Records.AsImageRecords().ToList();
        var header = area.Area + E.EntityListOffset;
        area.Image.WriteInt64(header + 8, 4);
        game.Apply(records);
        Assert.Equal((false, 0), (AreaEntityListReader.ReadEntities(reader, areaAddress).Success, AreaEntityListReader.ReadEntities(reader, areaAddress).Entities.Count));
        var root = area.Image.ReadInt64(area.Image.ReadInt64(header) + E.MapNodeParentOffset);
        area.Image.WriteInt64(header + 8, 3);
        area.Image.WriteInt64(root + E.MapNodeRightOffset, root);
        game.Apply(records);
        Assert.False(AreaEntityListReader.ReadEntities(reader, areaAddress).Success);
        Assert.Empty(AreaEntityListReader.ReadHighIdEntities(reader, areaAddress + 8, E.EntityListOffset));
    }

    [Fact]
    public void CachesKeepIndicesPerTypeAndReadTheEntityAgainAfterBeginScanOrANewId()
    {
        var area = new AreaImage();
        const string path = "Metadata/Monsters/Bandit";
        var monster = area.Add(20, path, Map.Live, "Positioned", "Life");
        var records = area.Records.AsImageRecords().ToList();
        using var game = new StandInGame(records);
        using var reader = ProcessMemoryReader.Attach(game.Process);
        var cache = new ComponentIndexCache();
        var memo = new ComponentIndexCache { AddressMemoActive = true };
        var paths = new EntityPathCache();
        Assert.Equal(monster["Life"], AreaEntityListReader.ResolveComponentByName(reader, monster, "Life", path, cache));
        Assert.Equal(monster["Life"], AreaEntityListReader.ResolveComponentByName(reader, monster, "Life", path, memo));
        Assert.Equal(path, paths.GetOrRead(reader, monster, 20));

        // Life's slot now names the Positioned block, the lookup table is gone and the path changed.
        var details = area.Image.ReadInt64(monster.Address + O.EntityDetailsPtrOffset);
        area.Image.WriteInt64(area.Image.ReadInt64(monster.Address + O.EntityComponentListOffset) + 8, monster["Positioned"]);
        area.Image.WriteInt64(details + E.EntityDetailsComponentLookupOffset + 8, area.Image.ReadInt64(details + E.EntityDetailsComponentLookupOffset));
        area.Image.WriteBytes(area.Image.ReadInt64(details + O.EntityDetailsPathOffset) + 2 * (path.Length - 1), "X\0"u8.ToArray());
        game.Apply(records);

        Assert.Equal(monster["Life"], AreaEntityListReader.ResolveComponentByName(reader, monster, "Life", path, cache));
        cache.BeginScan();
        memo.BeginScan();
        Assert.Equal(monster["Positioned"], AreaEntityListReader.ResolveComponentByName(reader, monster, "Life", path, cache));
        Assert.Equal(monster["Life"], AreaEntityListReader.ResolveComponentByName(reader, monster, "Life", path, memo));
        Assert.Equal(0, AreaEntityListReader.ResolveComponentByName(reader, monster, "Life", path, new ComponentIndexCache()));
        Assert.Equal(path, paths.GetOrRead(reader, monster, 20));
        Assert.Equal("Metadata/Monsters/BandiX", paths.GetOrRead(reader, monster, 21));
    }

    [Fact]
    public void SlotRefreshIsDueForAnUnreliableCacheAnotherAreaOrAfterTheWindow()
    {
        var reliable = new PlayerSlotResolution(true, [1], "vector");
        Assert.False(PlayerSlotVectorResolver.NeedsFullRefresh(reliable, 8, 8, 1000, 5999, 5000));
        Assert.True(PlayerSlotVectorResolver.NeedsFullRefresh(reliable, 8, 8, 1000, 6000, 5000));
        Assert.True(PlayerSlotVectorResolver.NeedsFullRefresh(reliable, 8, 16, 1000, 1000, 5000));
        Assert.True(PlayerSlotVectorResolver.NeedsFullRefresh(PlayerSlotResolution.Unresolved("none"), 8, 8, 1000, 1000, 5000));
    }

    [Theory]
    [InlineData("Metadata/Items/Armours/BodyArmours/BodyStr1", "BodyStr1", "BodyArmours", "Armours")]
    [InlineData("Metadata/Items/Ring1", "Ring1", "Unknown", "Unknown")]
    [InlineData("Metadata/Monsters/Bandit", null, "Unknown", "Unknown")]
    public void LootMetadataNamesOnlyItemPaths(string? path, string? baseId, string detailed, string coarse)
        => Assert.Equal((baseId, detailed, coarse), (LootMetadata.BaseId(path), LootMetadata.Classify(path), LootMetadata.Classify(path, false)));

    [Theory]
    [InlineData(40, 40, 40)]
    [InlineData(41, 40, null)]
    [InlineData(null, 40, null)]
    [InlineData(1, 1_000_000, null)]
    public void BackpackMaximumMustHoldTheConfirmedCount(int? count, int maximum, int? expected)
    {
        var asset = new byte[E.StackAssetLength];
        BitConverter.GetBytes(maximum).CopyTo(asset, E.StackAssetBackpackMaximumOffset);
        Assert.Equal(expected, InventoryStackCapacity.ReadBackpackMaximum(count, asset));
        Assert.Null(InventoryStackCapacity.ReadBackpackMaximum(count, asset[..^1]));
    }

    [Fact]
    public void SkillIdsAreAsciiWordsAndPrettyNamesDropThePlayerSuffix()
    {
        Assert.True(SkillBarReader.LooksLikeSkillId("SkillGem_Fire2"));
        Assert.False(SkillBarReader.LooksLikeSkillId("2Fire"));
        Assert.False(SkillBarReader.LooksLikeSkillId("Fire Ball"));
        Assert.False(SkillBarReader.LooksLikeSkillId("Ab"));
        Assert.Equal("Fire Ball Of Doom", SkillBarReader.PrettyName("FireBall_OfDoomPlayer"));
        Assert.Equal("Player", SkillBarReader.PrettyName("Player"));
    }

    [Fact]
    public void CatalogueCarriesThePlayerIdentityChainAndMayOverrideTheIngameStateSlot()
    {
        Assert.Equal(new PlayerIdentityOffsets(416, 24, 16), OffsetCatalog.Active.PlayerIdentity);
        Assert.Null(GameBuildOffsetOverrides.InGameStateOffsetFromGameState);

        var other = OffsetCatalog.Parse("""{ "anchors": [], "inGameStateOffsetFromGameState": 64, "playerIdentity": null }"""u8.ToArray());
        Assert.Equal((64, PlayerIdentityOffsets.Unset), (other.InGameStateOffsetFromGameState, other.PlayerIdentity));
        Assert.Equal(PlayerIdentityOffsets.Unset, OffsetCatalog.Parse([]).PlayerIdentity);
    }
}
