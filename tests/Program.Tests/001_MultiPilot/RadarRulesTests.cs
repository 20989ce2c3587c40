using Z = ZoneRadarPersistenceRules;

namespace Program.Tests.MultiPilot;

/// <summary>The radar's rule classes: zone memory, map-wide markers, dormant scan cadence, prime passes.</summary>
public class RadarRulesTests
{
    private const string Goblin = "Metadata/Monsters/Goblin";

    [Fact]
    public void ZoneMemoryEvictsDeadMonstersButLatchesBossesAndObjects()
    {
        Assert.True(Z.EvictsConfirmedDeath("monster", Goblin, "rare", false));
        Assert.False(Z.EvictsConfirmedDeath("monster", Goblin, "normal", true));
        Assert.False(Z.EvictsConfirmedDeath("monster", "Metadata/Monsters/MapBoss", "unique", false));
        Assert.False(Z.EvictsConfirmedDeath("league", "Metadata/Chests/Ritual", "normal", false));
        Assert.False(Z.LatchAlive(false, true));
        Assert.True(Z.LatchAlive(true, true));

        Assert.True(Z.IsPersistentMonster("monster", Goblin, "unique", false));
        Assert.True(Z.IsPersistentMonster("monster", Goblin, "normal", true));
        Assert.False(Z.IsPersistentMonster("monster", Goblin, "magic", false));
        Assert.False(Z.IsPersistentMonster("essence", Goblin, "rare", false));

        var sleeper = new RadarEntityDto("0x1", "Metadata/Monsters/A", "monster", "rare", false, false, true, true, true, 10.4, 20.6, 5, null);
        Assert.Equal("origin:Metadata/Monsters/A@10,21", Z.TransientMonsterOriginKey(sleeper));
    }

    [Fact]
    public void MissingAwakeMonstersRetireOnlyWhenLastSeenCloseAfterTheGrace()
    {
        Assert.False(Z.ShouldRetireMissingAwake(1_000, 2_499, 10));
        Assert.True(Z.ShouldRetireMissingAwake(1_000, 2_500, 60));
        Assert.False(Z.ShouldRetireMissingAwake(1_000, 9_000, 60.5));
    }

    [Fact]
    public void MapwideRulesShowNavigationBossesAndHostileRares()
    {
        Assert.True(RadarMarkerRules.IsMapwideNavigationCategory("Transition"));
        Assert.False(RadarMarkerRules.IsMapwideNavigationCategory("monster"));
        Assert.True(RadarMarkerRules.IsMapwideNavigationPath("Metadata/MiscellaneousObjects/Waypoint"));
        Assert.False(RadarMarkerRules.IsMapwideNavigationPath(Goblin));
        Assert.True(RadarMarkerRules.IsMapwideBossEntity("Metadata/Monsters/Lord/LordBoss", "unique", false, true));
        Assert.False(RadarMarkerRules.IsMapwideBossEntity("Metadata/Monsters/Lord/LordBoss", "rare", false, true));
        Assert.False(RadarMarkerRules.IsMapwideBossEntity(Goblin, "unique", true, false));
        Assert.True(RadarMarkerRules.IsMapwideEssencePath("Metadata/MiscellaneousObjects/EssenceMonolith"));
        Assert.True(RadarMarkerRules.IsDormantQuestObjectivePath("Metadata/QuestObjects/Lever"));
        Assert.True(RadarEntityAdmissionRules.IsPotentialQuestWorldItemPath("Metadata/Items/QuestItems/Key"));
        Assert.False(RadarEntityAdmissionRules.IsPotentialQuestWorldItemPath("Metadata/Items/Currency/Orb"));

        Assert.True(MapwideRadarTestPolicy.Allows(Goblin, "Rare", true, false));
        Assert.False(MapwideRadarTestPolicy.Allows(Goblin, "rare", true, true));
        Assert.False(MapwideRadarTestPolicy.Allows(Goblin, "magic", true, false));
        Assert.False(MapwideRadarTestPolicy.Allows("Metadata/Chests/Big", "unique", false, false));
    }

    [Fact]
    public void DormantRefreshBacksOffToThirtySeconds()
    {
        Assert.Equal([2_000L, 2_000, 4_000, 8_000, 16_000, 30_000, 30_000],
            new[] { 0, 1, 2, 3, 4, 5, 40 }.Select(DormantScanSchedule.RefreshDelayMilliseconds));
        Assert.Equal("next pass in 16 s", DormantScanSchedule.DescribeDelay(4));
    }

    [Fact]
    public void PrimePassesFollowTheReadyOrderedPlayer()
    {
        Assert.Equal(0, AreaRadarDiscoveryPolicy.RequiredPrimePass(false, 60_000));
        Assert.Equal([1, 1, 2, 3], new[] { 0L, 1_999, 2_000, 8_000 }.Select(ms => AreaRadarDiscoveryPolicy.RequiredPrimePass(true, ms)));
    }

    [Fact]
    public void ExpeditionNodesWithinThreeUnitsAreOneNode()
    {
        Assert.True(ExpeditionLifecycleRules.IsSameNode(0, 0, 2, 2));
        Assert.True(ExpeditionLifecycleRules.IsSameNode(0, 0, 3, 0));
        Assert.False(ExpeditionLifecycleRules.IsSameNode(0, 0, 3, 0.1));
        Assert.False(ExpeditionLifecycleRules.IsSameNode(double.NaN, 0, 0, 0));
    }
}
