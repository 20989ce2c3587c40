/*
 * Runs a tick-based combat simulation of the bot against scripted monsters and returns per-tick
 * snapshots plus summary counters. Each tick of Run builds radial hazards from monsters in windup,
 * logs false cues, asks DecideBot for one intent, applies it through ApplyIntent, tries
 * MaybeAttack, then advances every monster's phase machine and every projectile before recording a
 * snapshot. The mutable Player, Monster and Projectile objects are shared state that these steps
 * read and change in that fixed order, so a dodge made this tick already counts when this tick's
 * monster impacts resolve. Counters passed by ref add up into the result, which
 * CombatScenarioSimSuite.Evaluate then checks for failures.
 */
using TorraLix.Offsets.Reading;

namespace TorraLix.Runtime.Simulation;

public static class CombatScenarioSimRunner
{
    /// <summary>
    /// Look-ahead window for dodging: a windup whose impact is at most this many ms away counts as
    /// incoming. For example, at time 1300 an impact due at 1500 (200 ms) qualifies, but one due at
    /// 1700 (400 ms) does not.
    /// </summary>
    private const int ReactionMs = 260;

    /// <summary>
    /// Steps time from 0 to DurationMs inclusive in steps of TickMs, so DurationMs 1000 with TickMs
    /// 100 gives 11 ticks. TickMs must be positive for time to advance. When trace is set, each
    /// tick also adds one formatted text line.
    /// </summary>
    public static CombatScenarioSimResult Run(CombatScenarioSimScenario scenario, bool trace = false)
    {
        Player player = Player.From(scenario.Player);
        List<Monster> monsters = scenario.Monsters.Select(Monster.From).ToList();
        List<Projectile> projectiles = new();
        List<CombatScenarioTick> ticks = new();
        List<string> lines = new();
        // EmitImpact increments this by ref, so projectile ids are unique within one run and start
        // at 1.
        long projectileId = 1;
        int damageToPlayer = 0;
        int kills = 0;
        int rolls = 0;
        int projectilesFired = 0;
        int falseCues = 0;
        int retreats = 0;
        int attacks = 0;
        // Stays -1 unless the bot dodges, and is then set once to the time of the first dodge.
        long firstDangerMs = -1;
        // Smallest nearest-monster distance over all ticks. It stays infinite when no monster is
        // ever alive, and is then reported as 0.
        double minimumDanger = double.PositiveInfinity;

        for (long time = 0; time <= scenario.DurationMs; time += scenario.TickMs)
        {
            var recorded = new List<CombatScenarioEvent>();
            var localDecisions = new List<CombatScenarioDecision>();
            // Computed from the player's position at the start of the tick, before this tick's
            // movement, and passed to both DecideBot and ApplyIntent.
            var hazards = Hazards(monsters, player, time);

            foreach (var monster in monsters)
            {
                // A false-positive cue is logged once, on the first tick where time reaches its
                // CooldownAtMs (its InitialDelayMs). After that, FalseCueRecorded keeps it from
                // being counted again.
                if (monster.Alive && monster.Profile.IsFalsePositiveCue && !monster.FalseCueRecorded && time >= monster.CooldownAtMs)
                {
                    monster.FalseCueRecorded = true;
                    falseCues++;
                    recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.FalseCueRejected, monster.Name + " cue disappeared", monster.GridX, monster.GridY, 0, monster.EntityId, 0));
                }
            }

            // Decide, move, then attack, so MaybeAttack measures range from the player's position
            // after this tick's move.
            var intent = DecideBot(scenario, player, monsters, hazards, time);
            ApplyIntent(scenario, player, monsters, hazards, intent, time, localDecisions, recorded, ref rolls, ref firstDangerMs, ref retreats);
            if (MaybeAttack(scenario, player, monsters, time, localDecisions, recorded, ref kills)) attacks++;

            foreach (var monster in monsters)
            {
                // Only EmitImpact changes the list inside this loop, and it only adds to it, so
                // the growth in count equals the projectiles this monster spawned.
                int before = projectiles.Count;
                AdvanceMonster(monster, player, projectiles, ref projectileId, time, scenario.TickMs, recorded, ref damageToPlayer);
                projectilesFired += projectiles.Count - before;
            }
            // Runs after the monsters, so a projectile spawned this tick already moves one step
            // and can hit on the same tick.
            AdvanceProjectiles(projectiles, player, time, scenario.TickMs, recorded, ref damageToPlayer);
            // Measured after all movement and kills this tick; it is infinite when no monster is
            // alive.
            double distance = Nearest(monsters, player.GridX, player.GridY);
            if (!double.IsPositiveInfinity(distance)) minimumDanger = Math.Min(minimumDanger, distance);

            var tick = new CombatScenarioTick(time, player.GridX, player.GridY, player.Health,
                monsters.Select(monster => monster.Snapshot()).ToArray(), hazards, projectiles.Select(projectile => projectile.Snapshot()).ToArray(),
                localDecisions.ToArray(), recorded.ToArray(), distance);
            ticks.Add(tick);
            if (trace) lines.Add(Format(tick));
            // The run ends on the first tick the player reaches zero health, so later ticks are
            // not simulated and not counted in the attack rate.
            if (player.Health <= 0)
            {
                recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.BotDeath, "Bot died", player.GridX, player.GridY));
                break;
            }
        }

        // Percentage of simulated ticks on which a swing happened. For example, 5 attacks over 20
        // ticks gives 25.
        double attackRate = ticks.Count == 0 ? 0 : attacks * 100.0 / ticks.Count;
        var result = new CombatScenarioSimResult(scenario.Name, ticks, lines, Array.Empty<string>(), damageToPlayer, kills,
            rolls, projectilesFired, falseCues, retreats, double.IsPositiveInfinity(minimumDanger) ? 0 : minimumDanger, attackRate, firstDangerMs);
        // Failures starts empty because Evaluate needs the finished result as input. The copy made
        // by with then carries the failures it returns.
        return result with { Failures = CombatScenarioSimSuite.Evaluate(scenario, result) };
    }

    /// <summary>
    /// Picks one intent in strict priority: hold while roll-invulnerable, dodge an imminent
    /// avoidable hit, break contact, kite, approach the nearest monster, else hold ready.
    /// </summary>
    private static BotIntent DecideBot(CombatScenarioSimScenario scenario, Player player, IReadOnlyList<Monster> monsters, IReadOnlyList<HazardPoint> hazards, long time)
    {
        // Holding here also blocks a second dodge and movement until the invulnerability window
        // ends.
        if (time < player.RollInvulnerableUntilMs) return new BotIntent(CombatScenarioDecisionKind.Hold, "roll invulnerable");
        // Considers only live non-cue monsters in windup. Math.Max clamps an overdue impact to 0,
        // so it still counts. Ties between equal impact times go to the nearer monster.
        var incoming = monsters
            .Where(monster => monster.Alive && monster.Phase == CombatScenarioMonsterPhase.Windup && !monster.Profile.IsFalsePositiveCue)
            .Select(monster => new { Monster = monster, TimeToImpact = Math.Max(0, monster.ImpactAtMs - time) })
            .Where(x => x.TimeToImpact <= ReactionMs && IsAvoidable(x.Monster, player, hazards))
            .OrderBy(x => x.TimeToImpact)
            .ThenBy(x => Distance(player.GridX, player.GridY, x.Monster.GridX, x.Monster.GridY))
            .FirstOrDefault();
        // If a threat qualifies but the roll is still on cooldown, the code falls through to the
        // movement rules below instead of holding.
        if (incoming != null && time >= player.RollCooldownUntilMs)
            return new BotIntent(CombatScenarioDecisionKind.Dodge, $"evade {incoming.Monster.Profile.Name} in {incoming.TimeToImpact}ms", incoming.Monster.EntityId);

        var live = monsters.Where(monster => monster.Alive).ToArray();
        if (live.Length == 0) return new BotIntent(CombatScenarioDecisionKind.Hold, "no live monsters");
        // Counts live monsters within 10 grid (melee) and within 16 grid (close); the nearest
        // distance is also checked against 5.5.
        int inMelee = live.Count(monster => Distance(player.GridX, player.GridY, monster.GridX, monster.GridY) <= 10);
        int closeRange = live.Count(monster => Distance(player.GridX, player.GridY, monster.GridX, monster.GridY) <= 16);
        double nearest = live.Min(monster => Distance(player.GridX, player.GridY, monster.GridX, monster.GridY));
        // Any one trigger is enough. For example, melee 3, close 5 and nearest 6 fails all three,
        // then reaches Kite because close is at least 4.
        if (inMelee >= 4 || closeRange >= 7 || nearest <= 5.5)
            return new BotIntent(CombatScenarioDecisionKind.BreakContact, $"contact pressure melee={inMelee} close={closeRange}");
        if (closeRange >= 4)
            return new BotIntent(CombatScenarioDecisionKind.Kite, $"kite pressure close={closeRange}");

        var target = live.OrderBy(monster => Distance(player.GridX, player.GridY, monster.GridX, monster.GridY)).First();
        // Approaches only beyond 92% of attack range, while ApplyIntent stops at 82%. With range
        // 20 this leaves a band from 16.4 to 18.4 where the bot holds instead of moving.
        if (Distance(player.GridX, player.GridY, target.GridX, target.GridY) > scenario.Player.AttackRangeGrid * 0.92)
            return new BotIntent(CombatScenarioDecisionKind.Approach, "approach " + target.Name, target.EntityId);
        return new BotIntent(CombatScenarioDecisionKind.Hold, "ready", target.EntityId);
    }

    /// <summary>
    /// Decides whether a windup is worth a roll. Projectiles always are. Radial attacks count when
    /// the player is within radius+4 of the monster or within radius+4 of any hazard. Other shapes
    /// count only for Elite or Boss monsters within range+4, so normal-rarity melee never triggers
    /// a dodge.
    /// </summary>
    private static bool IsAvoidable(Monster monster, Player player, IReadOnlyList<HazardPoint> hazards)
    {
        if (monster.Profile.Shape == CombatScenarioAttackShape.RadialAoE)
            return Distance(player.GridX, player.GridY, monster.GridX, monster.GridY) <= monster.Profile.RadiusGrid + 4 ||
                   hazards.Any(hazard => Distance(player.GridX, player.GridY, hazard.GridX, hazard.GridY) <= hazard.Radius + 4);
        if (monster.Profile.Shape == CombatScenarioAttackShape.Projectile) return true;
        return monster.Spec.Rarity is MonsterRarity.Elite or MonsterRarity.Boss && Distance(player.GridX, player.GridY, monster.GridX, monster.GridY) <= monster.Profile.RangeGrid + 4;
    }

    /// <summary>
    /// Moves the player for Dodge, BreakContact, Kite and Approach and logs a decision. Hold
    /// intents, and any kind not listed, fall through with no move and no record.
    /// </summary>
    private static void ApplyIntent(CombatScenarioSimScenario scenario, Player player, IReadOnlyList<Monster> monsters, IReadOnlyList<HazardPoint> hazards,
        BotIntent intent, long time, List<CombatScenarioDecision> decisions, List<CombatScenarioEvent> recorded, ref int rolls,
        ref long firstDangerMs, ref int retreats)
    {
        switch (intent.Kind)
        {
            case CombatScenarioDecisionKind.Dodge:
                // The threat may have died from an earlier attack; in that case the dodge is
                // dropped silently.
                var threat = monsters.FirstOrDefault(monster => monster.EntityId == intent.TargetEntityId);
                if (threat == null) return;
                // The area passed to DodgeDecider holds only live monsters, plus this tick's
                // hazards and terrain.
                var area = Area(player, monsters, hazards, scenario.Terrain);
                bool helper = threat.Profile.Shape == CombatScenarioAttackShape.RadialAoE;
                var safe = DodgeDecider.SafeAwayPoint(area, threat.GridX, threat.GridY, scenario.Player.RollDistanceGrid, threat.FacingRadians, helperThreat: helper);
                double oldX = player.GridX, oldY = player.GridY;
                // The roll moves the player the whole way in a single tick, with no travel over
                // several ticks.
                player.GridX = safe.X;
                player.GridY = safe.Y;
                // Both windows are measured from the moment of the roll. DecideBot checks the
                // invulnerability window to hold, and MaybeAttack checks it to skip attacks.
                player.RollCooldownUntilMs = time + scenario.Player.RollCooldownMs;
                player.RollInvulnerableUntilMs = time + scenario.Player.RollInvulnerableMs;
                rolls++;
                if (firstDangerMs < 0) firstDangerMs = time;
                decisions.Add(new CombatScenarioDecision(time, CombatScenarioDecisionKind.Dodge, intent.Label, oldX, oldY, player.GridX, player.GridY, threat.EntityId));
                recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.Dodge, "Bot dodged " + threat.Profile.Name, player.GridX, player.GridY, 0, threat.EntityId));
                break;
            case CombatScenarioDecisionKind.BreakContact:
            // Both kinds move the same way: one tick at full speed directly away from the centroid
            // of live monsters. For example, speed 10 grid/s with 50 ms ticks gives a 0.5 grid
            // step.
            case CombatScenarioDecisionKind.Kite:
                double originX = player.GridX, originY = player.GridY;
                var away = AwayFromThreats(monsters.Where(monster => monster.Alive), player.GridX, player.GridY);
                double maxStep = scenario.Player.MoveSpeedGridPerSec * scenario.TickMs / 1000.0;
                player.GridX += away.DirectionX * maxStep;
                player.GridY += away.DirectionY * maxStep;
                retreats++;
                decisions.Add(new CombatScenarioDecision(time, intent.Kind, intent.Label, originX, originY, player.GridX, player.GridY));
                break;
            case CombatScenarioDecisionKind.Approach:
                var target = monsters.FirstOrDefault(monster => monster.EntityId == intent.TargetEntityId && monster.Alive);
                // Only a live target is approached; a target killed since the decision cancels the
                // move.
                if (target == null) return;
                double distance = Distance(player.GridX, player.GridY, target.GridX, target.GridY);
                double stopRange = scenario.Player.AttackRangeGrid * 0.82;
                if (distance <= stopRange) return;
                double oldPlayerX = player.GridX, oldPlayerY = player.GridY;
                // The step is capped at the gap to the stop range, so the player never overshoots
                // it. For example, distance 20 with range 20 gives a stop range of 16.4, and the
                // step is min(3.6, 0.5) = 0.5.
                double step = Math.Min(distance - stopRange, scenario.Player.MoveSpeedGridPerSec * scenario.TickMs / 1000.0);
                MoveToward(ref player.GridX, ref player.GridY, target.GridX, target.GridY, step);
                decisions.Add(new CombatScenarioDecision(time, CombatScenarioDecisionKind.Approach, intent.Label, oldPlayerX, oldPlayerY, player.GridX, player.GridY, target.EntityId));
                break;
        }
    }

    /// <summary>
    /// Returns true only when a swing happened. Attacks are blocked by the attack cooldown and also
    /// during roll invulnerability.
    /// </summary>
    private static bool MaybeAttack(CombatScenarioSimScenario scenario, Player player, IReadOnlyList<Monster> monsters, long time,
        List<CombatScenarioDecision> decisions, List<CombatScenarioEvent> recorded, ref int kills)
    {
        if (time < player.AttackCooldownUntilMs || time < player.RollInvulnerableUntilMs) return false;
        // Takes up to AttackSplashTargets of the nearest live monsters in range, and always at
        // least one, even when the setting is zero or negative.
        var targets = monsters.Where(monster => monster.Alive && Distance(player.GridX, player.GridY, monster.GridX, monster.GridY) <= scenario.Player.AttackRangeGrid)
            .OrderBy(monster => Distance(player.GridX, player.GridY, monster.GridX, monster.GridY))
            .Take(Math.Max(1, scenario.Player.AttackSplashTargets))
            .ToArray();
        if (targets.Length == 0) return false;
        player.AttackCooldownUntilMs = time + scenario.Player.AttackCooldownMs;
        // The decision names every target but records only the nearest one's entity id.
        decisions.Add(new CombatScenarioDecision(time, CombatScenarioDecisionKind.Attack, "attack " + string.Join(",", targets.Select(target => target.Name)), player.GridX, player.GridY, player.GridX, player.GridY, targets[0].EntityId));
        foreach (var target in targets)
        {
            // Each target takes the full damage, with no split. For example, health 30 and damage
            // 12 takes three swings: 18, 6, then 0 and dead.
            target.Health -= scenario.Player.AttackDamage;
            if (target.Health <= 0)
            {
                target.Health = 0;
                target.Phase = CombatScenarioMonsterPhase.Dead;
                kills++;
                recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.Kill, "Killed " + target.Name, target.GridX, target.GridY, 0, target.EntityId));
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the monster phase machine: Approach (or Idle) to Windup to Recover and back to
    /// Approach. Dead monsters and false-positive cues never act.
    /// </summary>
    private static void AdvanceMonster(Monster monster, Player player, List<Projectile> projectiles, ref long projectileId, long time, int tickMs,
        List<CombatScenarioEvent> recorded, ref int damageToPlayer)
    {
        if (!monster.Alive || monster.Profile.IsFalsePositiveCue) return;
        switch (monster.Phase)
        {
            case CombatScenarioMonsterPhase.Idle:
            case CombatScenarioMonsterPhase.Approach:
                var distanceToPlayer = Distance(player.GridX, player.GridY, monster.GridX, monster.GridY);
                // An attack starts only when the monster is off cooldown and the player is within
                // RangeGrid. Otherwise the monster keeps approaching, even while in range with its
                // cooldown pending.
                if (time >= monster.CooldownAtMs && distanceToPlayer <= monster.Profile.RangeGrid)
                {
                    StartAction(monster, player, time, recorded);
                }
                else
                {
                    monster.Phase = CombatScenarioMonsterPhase.Approach;
                    // The monster closes only while farther than 82% of its range. The step is
                    // capped at the current distance so it cannot pass the player.
                    if (!monster.Profile.HoldPosition && distanceToPlayer > monster.Profile.RangeGrid * 0.82)
                    {
                        double step = monster.Spec.MoveSpeedGridPerSec * tickMs / 1000.0;
                        MoveToward(ref monster.GridX, ref monster.GridY, player.GridX, player.GridY, Math.Min(step, distanceToPlayer));
                        monster.FacingRadians = Math.Atan2(player.GridY - monster.GridY, player.GridX - monster.GridX);
                    }
                }
                break;
            case CombatScenarioMonsterPhase.Windup:
                // ImpactEmitted keeps the impact to exactly once per windup, even if a later tick
                // also satisfies the time check.
                if (time >= monster.ImpactAtMs && !monster.ImpactEmitted)
                {
                    monster.ImpactEmitted = true;
                    EmitImpact(monster, player, projectiles, ref projectileId, time, recorded, ref damageToPlayer);
                    monster.Phase = CombatScenarioMonsterPhase.Recover;
                    // Recovery and cooldown both start at the impact time, so a cooldown shorter
                    // than the recovery has no further effect.
                    monster.RecoverUntilMs = time + monster.Profile.RecoveryMs;
                    monster.CooldownAtMs = time + monster.Profile.CooldownMs;
                }
                break;
            case CombatScenarioMonsterPhase.Recover:
                // This only changes the phase; movement or a new attack waits for the next tick.
                if (time >= monster.RecoverUntilMs) monster.Phase = CombatScenarioMonsterPhase.Approach;
                break;
        }
    }

    /// <summary>
    /// Aims the attack at the player's position when the windup starts. A dodge during the windup
    /// moves the player away from the stored TargetX and TargetY that melee arcs and projectiles
    /// use.
    /// </summary>
    private static void StartAction(Monster monster, Player player, long time, List<CombatScenarioEvent> recorded)
    {
        monster.Phase = CombatScenarioMonsterPhase.Windup;
        monster.ImpactEmitted = false;
        monster.ImpactAtMs = time + monster.Profile.ImpactDelayMs;
        monster.TargetX = player.GridX;
        monster.TargetY = player.GridY;
        monster.FacingRadians = Math.Atan2(player.GridY - monster.GridY, player.GridX - monster.GridX);
        recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.AttackStart,
            $"{monster.Name} {monster.Profile.Name} anim={monster.Profile.AnimId}:{AnimationCatalog.Default.Name(monster.Profile.AnimId)}", monster.GridX, monster.GridY, monster.Profile.RadiusGrid, monster.EntityId));
    }

    private static void EmitImpact(Monster monster, Player player, List<Projectile> projectiles, ref long projectileId, long time,
        List<CombatScenarioEvent> recorded, ref int damageToPlayer)
    {
        switch (monster.Profile.Shape)
        {
            case CombatScenarioAttackShape.MeleeArc:
            case CombatScenarioAttackShape.RadialAoE:
                // Radial attacks are centered on the monster's current position and melee arcs on
                // the stored target point. Both are checked as a circle of RadiusGrid;
                // FacingRadians plays no part.
                double originX = monster.Profile.Shape == CombatScenarioAttackShape.RadialAoE ? monster.GridX : monster.TargetX;
                double originY = monster.Profile.Shape == CombatScenarioAttackShape.RadialAoE ? monster.GridY : monster.TargetY;
                // A player inside the area still takes no damage while roll-invulnerable; the
                // event then reports a miss with zero damage.
                bool hit = Distance(player.GridX, player.GridY, originX, originY) <= monster.Profile.RadiusGrid && time >= player.RollInvulnerableUntilMs;
                recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.AttackImpact, hit ? monster.Profile.Name + " hit" : monster.Profile.Name + " missed", originX, originY, monster.Profile.RadiusGrid, monster.EntityId, hit ? monster.Profile.Damage : 0));
                if (hit) DamagePlayer(player, monster.Profile.Damage, time, monster.Name + " " + monster.Profile.Name, originX, originY, recorded, ref damageToPlayer);
                break;
            case CombatScenarioAttackShape.Projectile:
                double dx = monster.TargetX - monster.GridX;
                double dy = monster.TargetY - monster.GridY;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // When the monster stands on its target, the direction is zero, so dividing by 1
                // gives a projectile with zero velocity that stays at the monster's position.
                if (length < 0.001) length = 1;
                double speed = monster.Profile.ProjectileSpeedGridPerSec;
                // Velocity is the unit direction toward the stored target times the profile speed,
                // and the projectile starts at the monster.
                var projectile = new Projectile(projectileId++, monster.EntityId, monster.Profile.Name, monster.GridX, monster.GridY, dx / length * speed,
                    dy / length * speed, monster.Profile.RadiusGrid, monster.Profile.Damage);
                projectiles.Add(projectile);
                recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.ProjectileSpawn, monster.Name + " fired " + monster.Profile.Name, monster.GridX, monster.GridY, monster.Profile.RadiusGrid, monster.EntityId));
                break;
        }
    }

    private static void AdvanceProjectiles(List<Projectile> projectiles, Player player, long time, int tickMs,
        List<CombatScenarioEvent> recorded, ref int damageToPlayer)
    {
        // Iterates backwards so RemoveAt does not shift elements that have not been visited yet.
        for (int i = projectiles.Count - 1; i >= 0; i--)
        {
            var projectile = projectiles[i];
            projectile.X += projectile.Vx * tickMs / 1000.0;
            projectile.Y += projectile.Vy * tickMs / 1000.0;
            // Contact is tested only at the end-of-tick position, with RadiusGrid as the hit
            // distance. A projectile that never comes within that distance stays in the list.
            if (Distance(player.GridX, player.GridY, projectile.X, projectile.Y) > projectile.RadiusGrid) continue;
            bool hit = time >= player.RollInvulnerableUntilMs;
            recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.ProjectileImpact, hit ? projectile.Label + " hit" : projectile.Label + " missed", projectile.X, projectile.Y, projectile.RadiusGrid, projectile.OwnerEntityId, hit ? projectile.Damage : 0));
            if (hit) DamagePlayer(player, projectile.Damage, time, projectile.Label + " projectile", projectile.X, projectile.Y, recorded, ref damageToPlayer);
            // Any contact uses up the projectile, including a miss during invulnerability.
            projectiles.RemoveAt(i);
        }
    }

    private static void DamagePlayer(Player player, int amount, long time, string source, double x, double y,
        List<CombatScenarioEvent> recorded, ref int damageToPlayer)
    {
        // Zero or negative amounts are ignored entirely, so they add no event and no total.
        if (amount <= 0) return;
        // Health is clamped at zero but the total adds the full amount. For example, 5 health hit
        // for 20 leaves 0 health and adds 20 to damageToPlayer.
        player.Health = Math.Max(0, player.Health - amount);
        damageToPlayer += amount;
        recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.PlayerDamaged, source + " " + amount, x, y, 0, null, amount));
        if (player.Health <= 0) recorded.Add(new CombatScenarioEvent(time, CombatScenarioEventKind.BotDeath, "Bot died", player.GridX, player.GridY));
    }

    /// <summary>
    /// Turns each live RadialAoE monster in windup into a hazard centered on the monster. The
    /// hazard also records the player's distance to it at tick start.
    /// </summary>
    private static IReadOnlyList<HazardPoint> Hazards(IReadOnlyList<Monster> monsters, Player player, long time)
    {
        var hazards = new List<HazardPoint>();
        foreach (var monster in monsters)
        {
            if (!monster.Alive || monster.Phase != CombatScenarioMonsterPhase.Windup || monster.Profile.Shape != CombatScenarioAttackShape.RadialAoE) continue;
            double distance = Distance(player.GridX, player.GridY, monster.GridX, monster.GridY);
            hazards.Add(new HazardPoint((float)monster.GridX, (float)monster.GridY, distance, monster.Profile.RadiusGrid));
        }
        return hazards;
    }

    private static AreaMonsterSnapshot Area(Player player, IReadOnlyList<Monster> monsters, IReadOnlyList<HazardPoint> hazards, TerrainSnapshot? terrain)
    {
        // Only live monsters are included, converted through ToDto; the player position is
        // narrowed to float.
        var dtos = monsters.Where(monster => monster.Alive).Select(monster => monster.ToDto()).ToArray();
        return new AreaMonsterSnapshot(true, "sim", "area", 1, (float)player.GridX, (float)player.GridY, dtos, terrain)
        {
            Hazards = hazards
        };
    }

    private static string Format(CombatScenarioTick tick)
    {
        // An empty list prints as "-" so every trace line keeps the same fields.
        string decisions = tick.Decisions.Count == 0 ? "-" : string.Join(";", tick.Decisions.Select(decision => $"{decision.Kind}:{decision.Label}"));
        string events = tick.Events.Count == 0 ? "-" : string.Join(";", tick.Events.Select(evt => $"{evt.Kind}:{evt.Label}"));
        // The live count uses snapshot health above zero rather than the snapshot phase.
        return $"ms={tick.TimestampMs,5} hp={tick.PlayerHealth,3} pos={tick.PlayerGridX:F1},{tick.PlayerGridY:F1} live={tick.Monsters.Count(monster => monster.Health > 0),2} nearest={tick.NearestMonsterDistance:F1} decisions={decisions} events={events}";
    }

    /// <summary>
    /// Returns a unit vector from the monsters' centroid toward the point. For example, monsters at
    /// (0,0) and (4,0) with the player at (2,3) give centroid (2,0) and direction (0,1). With no
    /// monsters, or with the point on the centroid, it falls back to (1,0).
    /// </summary>
    private static (double DirectionX, double DirectionY) AwayFromThreats(IEnumerable<Monster> monsters, double x, double y)
    {
        int count = 0; double sumX = 0, sumY = 0;
        foreach (var monster in monsters) { sumX += monster.GridX; sumY += monster.GridY; count++; }
        if (count == 0) return (1, 0);
        sumX /= count; sumY /= count;
        double dx = x - sumX, dy = y - sumY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        return length < 0.001 ? (1, 0) : (dx / length, dy / length);
    }

    /// <summary>
    /// Moves step units along the direction to the target and does nothing within 0.001 of it. This
    /// method does not cap the step; callers limit it to avoid overshooting.
    /// </summary>
    private static void MoveToward(ref double x, ref double y, double targetX, double targetY, double step)
    {
        double dx = targetX - x, dy = targetY - y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 0.001) return;
        x += dx / length * step;
        y += dy / length * step;
    }

    private static double Nearest(IEnumerable<Monster> monsters, double x, double y)
    {
        double best = double.PositiveInfinity;
        // Dead monsters are skipped, so the result is infinite when none are alive.
        foreach (var monster in monsters) if (monster.Alive) best = Math.Min(best, Distance(x, y, monster.GridX, monster.GridY));
        return best;
    }

    private static double Distance(double ax, double ay, double bx, double by)
    {
        double dx = ax - bx, dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// TargetEntityId is null for intents with no specific monster, such as holding when none are
    /// alive.
    /// </summary>
    private sealed record BotIntent(CombatScenarioDecisionKind Kind, string Label, long? TargetEntityId = null);

    /// <summary>
    /// Mutable player state shared by every step of a tick. The position fields are fields rather
    /// than properties because MoveToward takes them by ref.
    /// </summary>
    private sealed class Player
    {
        public required double GridX;
        public required double GridY;
        public required int Health;
        /// <summary>
        /// Zero means the first dodge is allowed from time 0.
        /// </summary>
        public long RollCooldownUntilMs;
        public long RollInvulnerableUntilMs = -1;
        public long AttackCooldownUntilMs;
        /// <summary>
        /// Health starts at MaxHealth; the cooldown and invulnerability times keep their initial
        /// values.
        /// </summary>
        public static Player From(CombatScenarioPlayerSpec spec) => new() { GridX = spec.GridX, GridY = spec.GridY, Health = spec.MaxHealth };
    }

    /// <summary>
    /// Mutable per-run monster state wrapped around an unchanging spec; the position fields are
    /// fields so they can be passed by ref.
    /// </summary>
    private sealed class Monster
    {
        public required CombatScenarioMonsterSpec Spec;
        public double GridX, GridY;
        public int Health;
        public double FacingRadians;
        public CombatScenarioMonsterPhase Phase;
        public long CooldownAtMs, ImpactAtMs, RecoverUntilMs;
        public bool ImpactEmitted, FalseCueRecorded;
        public double TargetX, TargetY;
        public long EntityId => Spec.EntityId;
        public string Name => Spec.Name;
        public CombatScenarioAttackProfile Profile => Spec.Attack;
        /// <summary>
        /// A monster counts as alive only with positive health and a phase other than Dead;
        /// MaybeAttack sets both on a kill.
        /// </summary>
        public bool Alive => Health > 0 && Phase != CombatScenarioMonsterPhase.Dead;
        /// <summary>
        /// Reports the profile action id during windup, or at all times when the profile starts as
        /// a stale action; otherwise 0.
        /// </summary>
        public int ActionId => Phase == CombatScenarioMonsterPhase.Windup || Profile.StartsAsStaleAction ? Profile.ActionId : 0;
        public int AnimId => Phase == CombatScenarioMonsterPhase.Windup ? Profile.AnimId : 0;
        public static Monster From(CombatScenarioMonsterSpec spec) => new()
        {
            Spec = spec, GridX = spec.GridX, GridY = spec.GridY, Health = spec.Health, FacingRadians = spec.FacingRadians,
            Phase = spec.Attack.IsFalsePositiveCue ? CombatScenarioMonsterPhase.Idle : CombatScenarioMonsterPhase.Approach,
            CooldownAtMs = spec.Attack.InitialDelayMs
        };
        /// <summary>
        /// A monster that is not alive always reports the Dead phase in snapshots.
        /// </summary>
        public CombatScenarioMonsterSnapshot Snapshot() => new(EntityId, Name, Spec.Rarity, GridX, GridY, Health, Alive ? Phase : CombatScenarioMonsterPhase.Dead,
            ActionId, AnimId, FacingRadians, Profile.Name);
        /// <summary>
        /// Times are converted from ms to seconds: a negative ImpactAtMs is clamped to 0 first, and
        /// a 600 ms windup becomes 0.6.
        /// </summary>
        public MonsterDto ToDto() => new((float)GridX, (float)GridY, Spec.Rarity, Spec.Path, Name, true, false, 0, 0, 0f, 0f, 0f,
            Phase == CombatScenarioMonsterPhase.Windup || Profile.StartsAsStaleAction, EntityId, ActionId, false, (float)FacingRadians, true, true,
            Phase == CombatScenarioMonsterPhase.Windup, 0, 0, 0, AnimId, 0.25f, Math.Max(0L, ImpactAtMs) / 1000f, Profile.WindupMs / 1000f, -1, 0, 0, false);
    }

    /// <summary>
    /// Straight-line projectile with fixed velocity, radius and damage; only its position changes
    /// after creation.
    /// </summary>
    private sealed class Projectile
    {
        public Projectile(long projectileId, long ownerEntityId, string label, double x, double y, double vx, double vy, double radiusGrid, int damage)
        {
            ProjectileId = projectileId; OwnerEntityId = ownerEntityId; Label = label; X = x; Y = y; Vx = vx; Vy = vy; RadiusGrid = radiusGrid; Damage = damage;
        }
        public long ProjectileId { get; }
        public long OwnerEntityId { get; }
        public string Label { get; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; }
        public double Vy { get; }
        public double RadiusGrid { get; }
        public int Damage { get; }
        public CombatScenarioProjectileSnapshot Snapshot() => new(ProjectileId, Label, X, Y, Vx, Vy, RadiusGrid);
    }
}
