using TorraLix.Runtime;

namespace Program.Tests.Runtime;

public class MobTargetTests
{
    private static MonsterDto Mob(float x, float y, string name = "", bool alive = true, bool friendly = false,
        bool targetable = true, bool casting = false, MonsterRarity rarity = MonsterRarity.Rare)
        => new(x, y, rarity, "Metadata/Monsters/Test", name, alive, friendly, 0, 0, 0f, 0f, 0f, casting, 1, 0, false,
            0f, false, targetable, false, 0, 0, 0, 0, -1f, -1f, -1f, -1, 0, 0, false);

    private static readonly MobTargetConfig Config = new(MaxRangeCells: 10, MinRarity: MonsterRarity.Magic);

    [Fact]
    public void DetailListsTheNearestLiveHostileCasters()
    {
        var caster = Mob(3, 4, "Zombie", casting: true) with
        {
            EntityId = 7, ActionId = 42, ActingPulse = true, SpellStage6D0 = 1, SpellStage708 = 2, SpellStage728 = 3,
            IsSpellCasting = true, HasFacing = true, FacingRadians = 1.5f,
        };
        MonsterDto[] monsters = [Mob(1, 0, casting: true, friendly: true), Mob(1, 1, casting: true, alive: false), Mob(1, 1), caster];

        Assert.Equal(" nearest=[Zombie id=7 rarity=Rare act=42/1 spell=1/2/3/1 d=5.0 @3.0,4.0 targetable=1 facing=1.50]",
            MobTargetDiagnostics.FormatMonsterDetail(monsters, 0, 0));
        Assert.Equal(" nearest=[]", MobTargetDiagnostics.FormatMonsterDetail([Mob(1, 1)], 0, 0));
    }

    [Fact]
    public void DetailShowsFourAndAtMostOneMore()
    {
        var casters = Enumerable.Range(1, 7).Select(i => Mob(i, 0, $"m{i}", casting: true)).Reverse().ToArray();

        var text = MobTargetDiagnostics.FormatMonsterDetail(casters, 0, 0);

        Assert.StartsWith(" nearest=[m1 ", text);
        Assert.EndsWith("facing=none] +1more", text);
        Assert.Equal(4, text.Split("rarity=").Length - 1);
    }

    [Fact]
    public void SkListsRejectedMonstersWithTheirReason()
    {
        MonsterDto[] monsters = [Mob(13, 10, "Ally", friendly: true), Mob(11, 10, "Target"), Mob(10, 50, "Far", targetable: false)];

        Assert.Equal(" sk_candidates=[Ally rarity=Rare grid_d=3.0 friendly=1 targetable=1 act=0/0 reason=friendly path=Metadata/Monsters/Test]",
            MobTargetDiagnostics.FormatMonstersForSk(monsters, 10, 10, Config));
        Assert.Equal(" sk=disabled reason=no_player", MobTargetDiagnostics.FormatMonstersForSk(monsters, 0, 0, Config));
        Assert.Equal(" sk=none reason=no_alive_hostile", MobTargetDiagnostics.FormatMonstersForSk([Mob(11, 10)], 10, 10, Config));
    }

    [Fact]
    public void SkShowsTheNearestSixOfNineRejected()
    {
        var rejected = Enumerable.Range(1, 9).Select(i => Mob(10 + i, 10, $"m{i}", friendly: true)).Reverse().ToArray();

        var text = MobTargetDiagnostics.FormatMonstersForSk(rejected, 10, 10, Config);

        Assert.StartsWith(" sk_candidates=[m1 ", text);
        Assert.EndsWith("] +3more", text);
        Assert.Contains("m6 ", text);
        Assert.DoesNotContain("m7 ", text);
    }

    [Theory]
    [InlineData(false, true, true, MonsterRarity.Rare, 1f, "dead")]
    [InlineData(true, true, false, MonsterRarity.Rare, 1f, "friendly")]
    [InlineData(true, false, false, MonsterRarity.Rare, 1f, "untargetable")]
    [InlineData(true, false, true, MonsterRarity.Normal, 1f, "below_min_rarity")]
    [InlineData(true, false, true, MonsterRarity.Magic, 10.5f, "out_of_range")]
    [InlineData(true, false, true, MonsterRarity.Magic, 10f, null)]
    public void SelectorGivesTheFirstFailingRule(bool alive, bool friendly, bool targetable, MonsterRarity rarity, float dx, string? reason)
    {
        var monster = Mob(10 + dx, 10, alive: alive, friendly: friendly, targetable: targetable, rarity: rarity);

        Assert.Equal(reason, MobTargetSelector.IneligibleReason(monster, Config, 10, 10, true));
        if (reason == "untargetable")
            Assert.Null(MobTargetSelector.IneligibleReason(monster, Config, 10, 10, false));
    }
}
