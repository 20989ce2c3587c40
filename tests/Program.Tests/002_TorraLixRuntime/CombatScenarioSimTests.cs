using TorraLix.Runtime;
using TorraLix.Runtime.Simulation;

namespace Program.Tests.Runtime;

public class CombatScenarioSimTests
{
    private static CombatScenarioSimScenario Scenario(string name) => CombatScenarioSimSuite.Scenarios.Single(scenario => scenario.Name == name);

    /// <summary>A roll that neither moves the bot nor shields it.</summary>
    private static CombatScenarioSimScenario WithDeadRoll(CombatScenarioSimScenario scenario) =>
        scenario with { Player = scenario.Player with { RollDistanceGrid = 0, RollInvulnerableMs = 0 } };

    private static CombatScenarioEvent[] Events(CombatScenarioSimResult result, CombatScenarioEventKind kind) =>
        result.Ticks.SelectMany(tick => tick.Events).Where(evt => evt.Kind == kind).ToArray();

    [Fact]
    public void EverySuiteScenarioPassesTheSameWayTwice()
    {
        Assert.Equal(8, CombatScenarioSimSuite.Scenarios.Count);
        foreach (var scenario in CombatScenarioSimSuite.Scenarios)
        {
            var first = CombatScenarioSimRunner.Run(scenario, trace: true);
            var second = CombatScenarioSimRunner.Run(scenario, trace: true);

            Assert.True(first.Failures.Count == 0, scenario.Name + ": " + string.Join("; ", first.Failures));
            Assert.Equal(scenario.DurationMs / scenario.TickMs + 1, first.Ticks.Count);
            Assert.Equal(first.Ticks.Count, first.Trace.Count);
            Assert.Equal(first.Trace, second.Trace);
            Assert.Equal(Counters(first), Counters(second));
        }

        var kill = CombatScenarioSimRunner.Run(Scenario("approach and kill"));
        Assert.Equal(3, kill.Kills);
        Assert.Empty(kill.Trace);
        Assert.True(kill.AttackRatePercent > 0);
        Assert.Equal(18.0, kill.MinimumDanger, 3);
        Assert.True(CombatScenarioSimRunner.Run(Scenario("crowd broken")).Retreats > 0);
    }

    [Fact]
    public void TelegraphedSlamIsRolledOutOfAndADeadRollIsCaught()
    {
        var result = CombatScenarioSimRunner.Run(Scenario("radial slam rolled"));

        Assert.Equal((1, 0, 900L), (result.Rolls, result.DamageToPlayer, result.FirstDangerMs));
        var impact = Assert.Single(Events(result, CombatScenarioEventKind.AttackImpact));
        Assert.Equal((1100L, "Slam missed"), (impact.TimestampMs, impact.Label));
        var dodge = Assert.Single(result.Ticks.SelectMany(tick => tick.Decisions), decision => decision.Kind == CombatScenarioDecisionKind.Dodge);
        // The slam centre is at (56,50) with radius 7; the full roll of 8 lands outside it.
        Assert.True(Math.Sqrt(Math.Pow(dodge.ToGridX - 56, 2) + Math.Pow(dodge.ToGridY - 50, 2)) > 7);
        Assert.Single(result.Ticks.Single(tick => tick.TimestampMs == 400).Hazards);
        Assert.Empty(result.Failures);

        var broken = CombatScenarioSimRunner.Run(WithDeadRoll(Scenario("radial slam rolled")));
        Assert.Equal((1, 40), (broken.Rolls, broken.DamageToPlayer));
        Assert.Equal(["damage 40 > 0"], broken.Failures);

        // A lethal slam ends the run at the impact tick, which carries the death.
        var lethal = WithDeadRoll(Scenario("radial slam rolled"));
        lethal = lethal with { Monsters = [lethal.Monsters[0] with { Attack = lethal.Monsters[0].Attack with { Damage = 150 } }] };
        var dead = CombatScenarioSimRunner.Run(lethal);
        Assert.Equal((1100L, 0), (dead.Ticks[^1].TimestampMs, dead.Ticks[^1].PlayerHealth));
        Assert.Single(Events(dead, CombatScenarioEventKind.BotDeath));
        Assert.Equal(["bot died at 1100ms", "damage 150 > 0"], dead.Failures);
    }

    [Fact]
    public void FalseCueIsRejectedOnceAndNeverDodged()
    {
        var result = CombatScenarioSimRunner.Run(Scenario("false cue ignored"));

        Assert.Equal((1, 0, -1L), (result.FalseCues, result.Rolls, result.FirstDangerMs));
        var cue = Assert.Single(Events(result, CombatScenarioEventKind.FalseCueRejected));
        Assert.Equal((400L, "Twitcher cue disappeared"), (cue.TimestampMs, cue.Label));
        Assert.Empty(Events(result, CombatScenarioEventKind.AttackStart));
        // A stale action keeps its id showing while the monster idles.
        Assert.All(result.Ticks, tick => Assert.Equal(201, tick.Monsters[0].ActionId));
        Assert.Empty(result.Failures);

        // The same monster casting for real is dodged, and the suite flags both counters.
        var real = Scenario("false cue ignored");
        real = real with { Monsters = [real.Monsters[0] with { Attack = real.Monsters[0].Attack with { IsFalsePositiveCue = false } }] };
        var dodged = CombatScenarioSimRunner.Run(real);
        Assert.Equal(["rolls 1 > 0", "false cues 0 != 1"], dodged.Failures);
    }

    [Fact]
    public void ProjectileIsSidesteppedAndADeadRollIsHit()
    {
        var result = CombatScenarioSimRunner.Run(Scenario("projectile sidestepped"));

        Assert.Equal((1, 1, 0, 600L), (result.ProjectilesFired, result.Rolls, result.DamageToPlayer, result.FirstDangerMs));
        Assert.Equal(800, Assert.Single(Events(result, CombatScenarioEventKind.ProjectileSpawn)).TimestampMs);
        Assert.Empty(Events(result, CombatScenarioEventKind.ProjectileImpact));
        // A missed projectile keeps flying at 30 grid/s.
        var flight = result.Ticks.Single(tick => tick.TimestampMs == 1000).Projectiles.Single();
        Assert.Equal((61.0, -30.0), (flight.GridX, flight.VelocityX));
        Assert.Empty(result.Failures);

        var broken = CombatScenarioSimRunner.Run(WithDeadRoll(Scenario("projectile sidestepped")));
        var hit = Assert.Single(Events(broken, CombatScenarioEventKind.ProjectileImpact));
        Assert.Equal(("Bolt hit", 30), (hit.Label, hit.Amount));
        Assert.Equal(["damage 30 > 0"], broken.Failures);
    }

    [Fact]
    public void TraceHasOneLinePerTick()
    {
        var scenario = Scenario("false cue ignored") with { DurationMs = 1000 };

        var result = CombatScenarioSimRunner.Run(scenario, trace: true);

        Assert.Equal(11, result.Trace.Count);
        Assert.Equal("ms=  100 hp=100 pos=50.0,50.0 live= 1 nearest=7.0 decisions=- events=-", result.Trace[1]);
        Assert.Equal("ms=  400 hp=100 pos=50.0,50.0 live= 1 nearest=7.0 decisions=Attack:attack Twitcher events=FalseCueRejected:Twitcher cue disappeared",
            result.Trace[4]);
        var slam = CombatScenarioSimRunner.Run(Scenario("radial slam rolled"), trace: true);
        Assert.Equal("ms=  300 hp=100 pos=50.0,50.0 live= 1 nearest=6.0 decisions=- events=AttackStart:Totem Slam anim=1201:", slam.Trace[3]);
    }

    [Fact]
    public void SafeAwayPointLeavesTheDangerOnWalkableGround()
    {
        var brute = new MonsterDto(55, 50, MonsterRarity.Elite, "", "Brute", true, false, 0, 0, 0, 0, 0, true, 1, 1, false, MathF.PI, true, true,
            false, 0, 0, 0, 0, 0.25f, 0, 0, -1, 0, 0, false);
        var open = new AreaMonsterSnapshot(true, "sim", "area", 1, 50, 50, [brute], null);

        // Facing the bot from the east: straight back along the cone is refused, a diagonal wins.
        var (x, y) = DodgeDecider.SafeAwayPoint(open, 55, 50, 8, Math.PI, helperThreat: false);
        Assert.Equal(50 - 8 * Math.Cos(Math.PI / 4), x, 6);
        Assert.True(Math.Abs(y - 50) > 4);

        // A radial threat: the landing must clear every hazard circle.
        var hazards = open with { Hazards = [new HazardPoint(55, 50, 5, 7), new HazardPoint(44, 50, 6, 4)] };
        (x, y) = DodgeDecider.SafeAwayPoint(hazards, 55, 50, 8, 0, helperThreat: true);
        Assert.True(Math.Sqrt((x - 55) * (x - 55) + (y - 50) * (y - 50)) > 7 && Math.Sqrt((x - 44) * (x - 44) + (y - 50) * (y - 50)) > 4);

        // Walled in on a 3x3 pocket: no roll passes at any distance, so the bot stays put.
        var cells = new byte[100 * 100];
        for (int cy = 49; cy <= 51; cy++) for (int cx = 49; cx <= 51; cx++) cells[cy * 100 + cx] = 1;
        var pocket = open with { Terrain = new TerrainSnapshot(100, 100, cells, 1) };
        Assert.Equal((50.0, 50.0), DodgeDecider.SafeAwayPoint(pocket, 55, 50, 8, Math.PI, helperThreat: false));
    }

    private static (int, int, int, int, int, int, double, double, long) Counters(CombatScenarioSimResult r) =>
        (r.DamageToPlayer, r.Kills, r.Rolls, r.ProjectilesFired, r.FalseCues, r.Retreats, r.MinimumDanger, r.AttackRatePercent, r.FirstDangerMs);
}
