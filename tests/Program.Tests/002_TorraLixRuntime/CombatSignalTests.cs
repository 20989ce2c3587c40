using TorraLix.Runtime;

namespace Program.Tests.Runtime;

public class CombatSignalTests
{
    private static CombatPlan Plan(long stamp)
        => new(0, 0, [], false, 0, 0, 5, 5, false, 0, 0, false, 0, 0, "approach", stamp);

    [Fact]
    public void TelemetryReturnsOnlyAFreshPlan()
    {
        var fresh = Plan(Environment.TickCount64 - 100);
        CombatPlanTelemetry.Publish(fresh);
        Assert.Same(fresh, CombatPlanTelemetry.Recent());

        // Stamped 1000: a read at 1400 sees it, a read at 1600 does not.
        CombatPlanTelemetry.Publish(Plan(Environment.TickCount64 - 600));
        Assert.Null(CombatPlanTelemetry.Recent());
        Assert.NotNull(CombatPlanTelemetry.Recent(maxAgeMs: 60_000));
        CombatPlanTelemetry.Publish(Plan(Environment.TickCount64 + 10_000));
        Assert.NotNull(CombatPlanTelemetry.Recent());

        CombatPlanTelemetry.Clear();
        Assert.Null(CombatPlanTelemetry.Recent(maxAgeMs: 60_000));
    }

    [Fact]
    public void DodgeCueFiresOnceAfterTheSustainTime()
    {
        var tracker = new MonsterCastTracker();

        Assert.False(tracker.ShouldDodge(7, 42, 1000, 200, 0));
        Assert.False(tracker.ShouldDodge(7, 42, 1199, 200, 0));
        Assert.True(tracker.ShouldDodge(7, 42, 1200, 200, 0));
        Assert.False(tracker.ShouldDodge(7, 42, 1400, 200, 0));
    }

    [Fact]
    public void DodgeCueRearmRules()
    {
        var tracker = new MonsterCastTracker();
        tracker.ShouldDodge(1, 42, 1000, 200, 0);
        Assert.True(tracker.ShouldDodge(1, 42, 1200, 200, 0));
        // Action 0 ends the spell, so the same id starts a new one.
        Assert.False(tracker.ShouldDodge(1, 0, 1300, 200, 0));
        Assert.False(tracker.ShouldDodge(1, 42, 1400, 200, 0));
        Assert.True(tracker.ShouldDodge(1, 42, 1600, 200, 0));

        // A pulse re-arms the spell at most every 300 ms.
        Assert.False(tracker.ShouldDodge(1, 42, 1650, 0, 0, actingPulse: true));
        Assert.True(tracker.ShouldDodge(1, 42, 1700, 0, 0, actingPulse: true));
        Assert.False(tracker.ShouldDodge(1, 42, 1800, 0, 0, actingPulse: true));
        Assert.True(tracker.ShouldDodge(1, 42, 2000, 0, 0, actingPulse: true));
        Assert.False(tracker.ShouldDodge(1, 42, 2400, 0, 0));

        // The per-entity cooldown holds back a new spell; a repeat time re-announces the same one.
        var cooled = new MonsterCastTracker();
        Assert.True(cooled.ShouldDodge(2, 5, 0, 0, 1000));
        Assert.False(cooled.ShouldDodge(2, 6, 500, 0, 1000));
        Assert.True(cooled.ShouldDodge(2, 6, 1000, 0, 1000));
        Assert.False(cooled.ShouldDodge(2, 6, 1400, 0, 0, repeatSameActionAfterMs: 500));
        Assert.True(cooled.ShouldDodge(2, 6, 1500, 0, 0, repeatSameActionAfterMs: 500));

        // Forget and Reset drop the state: the next sighting starts a fresh spell.
        cooled.Forget(2);
        Assert.False(cooled.ShouldDodge(2, 6, 1600, 200, 0));
        tracker.Reset();
        Assert.False(tracker.ShouldDodge(1, 42, 5000, 200, 0));
    }

    [Fact]
    public void RosterHoldRepeatsABigRosterForABoundedStreak()
    {
        var hold = new RosterHold<int>(3, 2);
        int[] five = [1, 2, 3, 4, 5];
        hold.Update(five);

        var first = hold.Update([]);
        var second = hold.Update([]);
        var third = hold.Update([]);

        Assert.Equal((true, 1), (first.Held, first.Streak));
        Assert.Same(five, first.Monsters);
        Assert.Equal((true, 2), (second.Held, second.Streak));
        Assert.Equal((false, 0), (third.Held, third.Streak));
        Assert.Empty(third.Monsters);
        // The accepted empty read dropped the held roster.
        Assert.False(hold.Update([]).Held);
    }

    [Fact]
    public void RosterHoldSkipsSmallRostersAndResets()
    {
        var hold = new RosterHold<int>(3, 2);
        hold.Update([1, 2]);
        Assert.False(hold.Update([]).Held);

        hold.Update([1, 2, 3]);
        hold.Reset();
        Assert.False(hold.Update([]).Held);

        var never = new RosterHold<int>(1, 0);
        never.Update([1]);
        Assert.False(never.Update([]).Held);
    }

    [Theory]
    [InlineData(MonsterRarity.Rare, true, 50, 100, true)]
    [InlineData(MonsterRarity.Rare, false, 50, 100, false)]
    [InlineData(MonsterRarity.Rare, true, 50, 0, false)]
    [InlineData(MonsterRarity.Normal, true, 50, 100, false)]
    [InlineData(MonsterRarity.Rare, true, 100, 100, true)]
    public void HealthBarShowsOnLiveRarerMonstersWithAMaximum(MonsterRarity rarity, bool alive, int cur, int max, bool shown)
        => Assert.Equal(shown, new HealthBarConfig().ShouldShow(rarity, alive, cur, max));

    [Fact]
    public void HealthBarSettingsAndFraction()
    {
        Assert.True(new HealthBarConfig(ShowNormal: true).ShouldShow(MonsterRarity.Normal, true, 1, 2));
        Assert.False(new HealthBarConfig(ShowNormal: true, MinRarity: MonsterRarity.Rare).ShouldShow(MonsterRarity.Magic, true, 1, 2));
        Assert.False(new HealthBarConfig(HideFullHealth: true).ShouldShow(MonsterRarity.Unique, true, 100, 100));
        Assert.False(new HealthBarConfig(Enabled: false).ShouldShow(MonsterRarity.Boss, true, 1, 2));

        Assert.Equal(0.25, HealthBarConfig.Fraction(30, 120));
        Assert.Equal(1, HealthBarConfig.Fraction(150, 100));
        Assert.Equal(0, HealthBarConfig.Fraction(-5, 100));
        Assert.Equal(0, HealthBarConfig.Fraction(30, 0));
    }
}
