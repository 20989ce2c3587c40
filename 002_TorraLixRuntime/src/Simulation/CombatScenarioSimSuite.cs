namespace TorraLix.Runtime.Simulation;

/// <summary>
/// The scripted fights and what each must show. The runner reads no expectation from a scenario;
/// <see cref="Evaluate"/> looks a scenario's criteria up by its name.
/// </summary>
public static class CombatScenarioSimSuite
{
    private static readonly CombatScenarioPlayerSpec Bot = new(GridX: 50, GridY: 50, AttackRangeGrid: 20, RollDistanceGrid: 8,
        MoveSpeedGridPerSec: 10, MaxHealth: 100, AttackDamage: 25, AttackSplashTargets: 1, AttackCooldownMs: 400, RollCooldownMs: 1500,
        RollInvulnerableMs: 300);

    public static IReadOnlyList<CombatScenarioSimScenario> Scenarios { get; } =
    [
        new("melee pack kited", 3000, 100, Bot,
        [
            Monster(1, "Ghoul A", MonsterRarity.Normal, 62, 47, 14, Melee("Claw", 2, 200)),
            Monster(2, "Ghoul B", MonsterRarity.Normal, 63, 50, 14, Melee("Claw", 2, 200)),
            Monster(3, "Ghoul C", MonsterRarity.Normal, 62, 53, 14, Melee("Claw", 2, 200)),
            Monster(4, "Ghoul D", MonsterRarity.Normal, 64, 56, 14, Melee("Claw", 2, 200)),
        ]),
        new("radial slam rolled", 3000, 100, Bot,
        [
            Monster(10, "Totem", MonsterRarity.Rare, 56, 50, 0, Radial("Slam", 7, 300)),
        ]),
        new("projectile sidestepped", 3000, 100, Bot,
        [
            Monster(20, "Archer", MonsterRarity.Normal, 70, 50, 0,
                new("Bolt", CombatScenarioAttackShape.Projectile, 25, 1, 30, 200, 600, 600, 400, 2500, 302, 1302, ProjectileSpeedGridPerSec: 30, HoldPosition: true)),
        ]),
        new("false cue ignored", 2000, 100, Bot,
        [
            Monster(30, "Twitcher", MonsterRarity.Rare, 57, 50, 0,
                Radial("Twitch", 7, 400) with { IsFalsePositiveCue = true, StartsAsStaleAction = true }),
        ]),
        new("crowd broken", 2000, 100, Bot,
        [
            .. Enumerable.Range(0, 7).Select(i => Monster(40 + i, "Swarmer " + i, MonsterRarity.Normal,
                50 + 9 * Math.Cos(i * Math.PI / 3.5), 50 + 9 * Math.Sin(i * Math.PI / 3.5), 5, Melee("Bite", 3, 400))),
        ]),
        new("approach and kill", 6000, 100, Bot,
        [
            Monster(50, "Dummy A", MonsterRarity.Normal, 80, 50, 0, Melee("Poke", 1, 0) with { HoldPosition = true }, health: 50),
            Monster(51, "Dummy B", MonsterRarity.Normal, 85, 60, 0, Melee("Poke", 1, 0) with { HoldPosition = true }, health: 50),
            Monster(52, "Dummy C", MonsterRarity.Normal, 90, 40, 0, Melee("Poke", 1, 0) with { HoldPosition = true }, health: 50),
        ]),
        new("elite melee rolled", 4000, 100, Bot,
        [
            Monster(60, "Brute", MonsterRarity.Elite, 58, 50, 4, Melee("Cleave", 3, 200) with { RangeGrid = 6, ImpactDelayMs = 700, WindupMs = 700, Damage = 35 }),
        ]),
        new("boss slam by a wall", 3000, 100, Bot with { GridX = 10, GridY = 15 },
        [
            Monster(70, "Warden", MonsterRarity.Boss, 16, 15, 0, Radial("Quake", 7, 300) with { Damage = 60 }),
        ], Room(40, 30, wallX: 4)),
    ];

    private sealed record Expectation(int MaxDamage = 0, int MinRolls = 0, int MaxRolls = int.MaxValue, int? Kills = null, int FalseCues = 0,
        int MinRetreats = 0, int MinProjectiles = 0, bool DodgeBeforeImpact = false);

    private static readonly Dictionary<string, Expectation> Criteria = new()
    {
        ["melee pack kited"] = new(MinRetreats: 1),
        ["radial slam rolled"] = new(MinRolls: 1, DodgeBeforeImpact: true),
        ["projectile sidestepped"] = new(MinRolls: 1, MinProjectiles: 1, DodgeBeforeImpact: true),
        ["false cue ignored"] = new(MaxRolls: 0, FalseCues: 1),
        ["crowd broken"] = new(MinRetreats: 1),
        ["approach and kill"] = new(Kills: 3),
        ["elite melee rolled"] = new(MinRolls: 1, DodgeBeforeImpact: true),
        ["boss slam by a wall"] = new(MinRolls: 1, DodgeBeforeImpact: true),
    };

    /// <summary>
    /// Every run must produce ticks, keep the bot alive and, with terrain, keep it on walkable
    /// tiles. A scenario of the catalogue must also meet its own criteria. An empty list is a pass.
    /// </summary>
    public static IReadOnlyList<string> Evaluate(CombatScenarioSimScenario scenario, CombatScenarioSimResult result)
    {
        var failures = new List<string>();
        if (result.Ticks.Count == 0) failures.Add("no ticks");
        var events = result.Ticks.SelectMany(tick => tick.Events).ToArray();
        var death = events.FirstOrDefault(evt => evt.Kind == CombatScenarioEventKind.BotDeath);
        if (death != null) failures.Add($"bot died at {death.TimestampMs}ms");
        if (scenario.Terrain is { Walkable: { } walkable } terrain)
        {
            var offGround = result.Ticks.FirstOrDefault(tick => !OnWalkable(walkable, terrain.Cols, terrain.Rows, tick.PlayerGridX, tick.PlayerGridY));
            if (offGround != null) failures.Add($"bot off walkable ground at {offGround.TimestampMs}ms");
        }

        if (!Criteria.TryGetValue(scenario.Name, out var expect)) return failures;
        if (result.DamageToPlayer > expect.MaxDamage) failures.Add($"damage {result.DamageToPlayer} > {expect.MaxDamage}");
        if (result.Rolls < expect.MinRolls) failures.Add($"rolls {result.Rolls} < {expect.MinRolls}");
        if (result.Rolls > expect.MaxRolls) failures.Add($"rolls {result.Rolls} > {expect.MaxRolls}");
        if (expect.Kills is { } kills && result.Kills != kills) failures.Add($"kills {result.Kills} != {kills}");
        if (result.FalseCues != expect.FalseCues) failures.Add($"false cues {result.FalseCues} != {expect.FalseCues}");
        if (result.Retreats < expect.MinRetreats) failures.Add($"retreats {result.Retreats} < {expect.MinRetreats}");
        if (result.ProjectilesFired < expect.MinProjectiles) failures.Add($"projectiles {result.ProjectilesFired} < {expect.MinProjectiles}");
        if (expect.DodgeBeforeImpact)
        {
            // The first impact is the first landed attack or fired projectile.
            var impact = events.FirstOrDefault(evt => evt.Kind is CombatScenarioEventKind.AttackImpact or CombatScenarioEventKind.ProjectileSpawn);
            if (impact == null) failures.Add("no attack landed");
            else if (result.FirstDangerMs < 0 || result.FirstDangerMs >= impact.TimestampMs)
                failures.Add($"no dodge before the impact at {impact.TimestampMs}ms");
        }

        return failures;
    }

    private static bool OnWalkable(byte[] walkable, int cols, int rows, double x, double y)
    {
        int ix = (int)Math.Round(x), iy = (int)Math.Round(y);
        return ix >= 0 && iy >= 0 && ix < cols && iy < rows && walkable[iy * cols + ix] > 0;
    }

    private static CombatScenarioMonsterSpec Monster(long id, string name, MonsterRarity rarity, double x, double y, double speed,
        CombatScenarioAttackProfile attack, int health = 5000) =>
        new(id, name, "Metadata/Monsters/Sim/" + name.Split(' ')[0], rarity, x, y, Math.PI, speed, health, attack);

    private static CombatScenarioAttackProfile Melee(string name, double radius, int initialDelayMs) =>
        new(name, CombatScenarioAttackShape.MeleeArc, 5, radius, 20, initialDelayMs, 500, 500, 400, 1200, 101, 1101);

    private static CombatScenarioAttackProfile Radial(string name, double radius, int initialDelayMs) =>
        new(name, CombatScenarioAttackShape.RadialAoE, 10, radius, 40, initialDelayMs, 800, 800, 500, 3000, 201, 1201, HoldPosition: true);

    /// <summary>
    /// A room walled on its border, with everything at or west of <paramref name="wallX"/> blocked.
    /// </summary>
    private static TerrainSnapshot Room(int cols, int rows, int wallX)
    {
        var cells = new byte[cols * rows];
        for (int y = 1; y < rows - 1; y++)
        for (int x = wallX + 1; x < cols - 1; x++)
            cells[y * cols + x] = 1;
        return new TerrainSnapshot(cols, rows, cells, 1);
    }
}
