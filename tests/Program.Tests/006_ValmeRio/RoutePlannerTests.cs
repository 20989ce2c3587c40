using MultiPilotRadar;
using Program.Tests.Runtime;
using TorraLix.Runtime;
using ValmeRio.Radar;

namespace Program.Tests.ValmeRio;

public class RoutePlannerTests
{
    private static readonly MapEntity Player1 = new(1, 1, MapEntityKind.Player, MonsterRarity.Normal, "player/p1", "P1", true, true);

    private static MapEntity Marker(float x, float y, string icon, long id, string name = "", bool alive = true, string path = "Metadata/Monsters/Sample")
        => new(x, y, MapEntityKind.Monster, MonsterRarity.Unique, path, name, alive, false, MinimapIcon: icon, EntityId: id);

    // The self-test's grid: 7x5, a wall in column 3 over rows 0-3, so only row 4 passes.
    private static TerrainSnapshot WalledGrid() => new(7, 5, CombatPathingTests.WalledGrid(), 17);

    private static AreaMonsterSnapshot Snapshot(TerrainSnapshot? terrain, params MapEntity[] entities)
        => new(true, "test", "area", 17, 1, 1, [], terrain) { Entities = entities };

    [Fact]
    public void RunSelfTestPasses() => Assert.True(EfficiencyRoutePlanner.RunSelfTest());

    [Fact]
    public void RouteGoesAroundTheWallToTheMapBoss()
    {
        var plan = new EfficiencyRoutePlanner().Plan(
            Snapshot(WalledGrid(), Player1, Marker(5, 1, "custom-boss", 7)), SpeedMappingRouteSettings.Default, 1.0, 17);

        Assert.NotNull(plan);
        Assert.True(plan.TerrainAware);
        Assert.Equal(new EfficiencyObjective(EfficiencyObjectiveKind.MapBoss, 5, 1, 7, "Map boss"), plan.Target);
        Assert.Equal([new(1, 1), new(2, 4), new(4, 4), new(5, 1)], plan.Waypoints);
    }

    [Fact]
    public void WithoutAUsableGridTheRouteIsAStraightLineToTheNearestObjective()
    {
        var entities = new[] { Player1, Marker(20, 20, "custom-boss", 1), Marker(4, 2, "custom-breach", 2) };
        var shortGrid = new TerrainSnapshot(7, 5, new byte[10], 17);

        foreach (var terrain in new[] { null, shortGrid })
        {
            var plan = new EfficiencyRoutePlanner().Plan(Snapshot(terrain, entities), SpeedMappingRouteSettings.Default, 1.0, 17);
            Assert.NotNull(plan);
            Assert.False(plan.TerrainAware);
            Assert.Equal(new EfficiencyObjective(EfficiencyObjectiveKind.Breach, 4, 2, 2, "Breach"), plan.Target);
            Assert.Equal([new(4, 2)], plan.Waypoints);
        }
    }

    [Fact]
    public void NoRouteWhenDisabledOrNothingQualifies()
    {
        var planner = new EfficiencyRoutePlanner();
        var settings = SpeedMappingRouteSettings.Default;
        var boss = Snapshot(null, Player1, Marker(5, 1, "custom-boss", 7));

        Assert.Null(planner.Plan(boss, settings with { Enabled = false }, 1, 17));
        Assert.Null(planner.Plan(boss, settings with { MapBoss = false, Ritual = false, Breach = false, Expedition = false }, 1, 17));
        Assert.Null(planner.Plan(boss, settings with { MapBoss = false }, 1, 17));
        Assert.Null(planner.Plan(Snapshot(null,
            Player1,
            Marker(5, 1, "custom-boss", 1, alive: false),
            Marker(6, 1, EfficiencyRoutePlanner.ActivatedRitualIcon, 2),
            Marker(0, -1, "custom-boss", 3),
            // A monster path that names a mechanic is no objective; only its marker icon is.
            Marker(4, 4, "", 4, path: "Metadata/Monsters/LeagueRitual/DemonFaction/DemonRat")), settings, 1, 17));
    }

    [Fact]
    public void MechanicMarkersAreClassifiedByTheirIconAndDuplicatesNearbyAreDropped()
    {
        Assert.Equal(MechanicMarkerKind.Ritual, MechanicMarkerRules.Classify(["Metadata/Sample", null, "Custom-Ritual"]));
        Assert.Equal(MechanicMarkerKind.Expedition, MechanicMarkerRules.Classify([" ", "custom-expedition"]));
        Assert.Equal(MechanicMarkerKind.None, MechanicMarkerRules.Classify(["Metadata/Monsters/LeagueRitual/Ritual", "Breach", null]));

        // The second ritual lies within 3 units of the first and is dropped, so the first is the
        // target although the second is nearer.
        var snapshot = Snapshot(null, Player1, Marker(9, 1, "custom-ritual", 1, "Altar"), Marker(8, 1, "custom-ritual", 2));
        var plan = new EfficiencyRoutePlanner().Plan(snapshot, SpeedMappingRouteSettings.Default, 1, 17);
        Assert.Equal(new EfficiencyObjective(EfficiencyObjectiveKind.Ritual, 9, 1, 1, "Altar"), plan!.Target);
    }

    [Fact]
    public void TheRequestedPlayerIsTheRouteSource()
    {
        var player2 = Player1 with { GridX = 30, GridY = 1, Path = "PLAYER/P2" };
        var snapshot = Snapshot(null, Player1, player2, Marker(5, 1, "custom-boss", 1), Marker(26, 1, "custom-expedition", 2));

        var plan = new EfficiencyRoutePlanner().Plan(snapshot, SpeedMappingRouteSettings.Default with { Player = "P2" }, 1, 17);

        Assert.Equal(EfficiencyObjectiveKind.Expedition, plan!.Target.Kind);
    }

    [Fact]
    public void ARepeatCallReusesThePlanUntilResetOrAMove()
    {
        var planner = new EfficiencyRoutePlanner();
        var snapshot = Snapshot(WalledGrid(), Player1, Marker(5, 1, "custom-boss", 7));
        var first = planner.Plan(snapshot, SpeedMappingRouteSettings.Default, 1, 17);

        Assert.Same(first, planner.Plan(snapshot, SpeedMappingRouteSettings.Default, 1, 17));
        Assert.NotSame(first, planner.Plan(snapshot, SpeedMappingRouteSettings.Default, 1, 18));
        var moved = snapshot with { Entities = [Player1 with { GridX = 5.5f }, Marker(5, 1, "custom-boss", 7)] };
        var afterMove = planner.Plan(moved, SpeedMappingRouteSettings.Default, 1, 18);
        Assert.NotSame(first, afterMove);
        planner.Reset();
        Assert.NotSame(afterMove, planner.Plan(moved, SpeedMappingRouteSettings.Default, 1, 18));
    }

    [Fact]
    public void RouteSettingsAreNormalised()
    {
        var settings = SpeedMappingRouteSettings.Parse(true, " p6 ", "midpoint", true, false, true, false, "", " ", "#000001", "", 2, 20, "DashDot");

        Assert.Equal(("P6", "Midpoint", 0.05, 12.0, "Dash dot"), (settings.Player, settings.RadarCenter, settings.Opacity, settings.Thickness, settings.LineStyle));
        Assert.Equal(["#F45353", "#ECB54A", "#000001", "#F17737"], new[] { settings.MapBossColor, settings.RitualColor, settings.BreachColor, settings.ExpeditionColor });
        Assert.True(settings.Includes(EfficiencyObjectiveKind.Breach));
        Assert.False(settings.Includes(EfficiencyObjectiveKind.Ritual));
        Assert.Equal("#000001", settings.Color(EfficiencyObjectiveKind.Breach));
        Assert.Equal("#FFFFFF", settings.Color((EfficiencyObjectiveKind)9));
        var fallback = SpeedMappingRouteSettings.Parse(true, "P7", "x", true, true, true, true, "", "", "", "", 85, 3, "wavy");
        Assert.Equal(("P1", "P1", "Solid"), (fallback.Player, fallback.RadarCenter, fallback.LineStyle));
    }
}
