using System.Diagnostics;
using System.Text.Json;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;

internal sealed partial class ProbeSession
{
    private void PrimeRadarDiscoveryForReadyArea(bool orderedPlayerReady)
    {
        if (!orderedPlayerReady || _areaInstance == 0) return;

        var now = Environment.TickCount64;
        if (_radarDiscoveryPrimedArea != _areaInstance)
        {
            _radarDiscoveryPrimedArea = _areaInstance;
            _radarDiscoveryPlayerReadyAt = now;
            _radarDiscoveryPrimePass = 0;
        }

        var requiredPass = AreaRadarDiscoveryPolicy.RequiredPrimePass(
            orderedPlayerReady,
            Math.Max(0L, now - _radarDiscoveryPlayerReadyAt));
        if (_radarDiscoveryPrimePass >= requiredPass) return;
        if (_radarDiscoveryPrimePass == 0)
        {
            ResetDormantDiscovery();
            ResetTerrainPlacementDiscovery();
        }
        else
        {
            // Later prime passes re-arm sleeping monsters and terrain placements on the
            // settled live instance without dropping what was already cached.
            ReprimeDormantDiscoveryForSettledArea();
            ReprimeTerrainPlacementDiscoveryForSettledArea();
        }
        _radarDiscoveryPrimePass = requiredPass;
    }

    private void AdvanceDormantDiscovery(
        int entityListOffset,
        IReadOnlyList<PlayerDto> players,
        PlayerDto? primary)
    {
        if (_reader is null || _areaInstance == 0 || primary is null) return;

        if (_dormantScanArea != _areaInstance)
        {
            ResetDormantDiscovery();
            _dormantScanArea = _areaInstance;
        }

        var now = Environment.TickCount64;
        if (_dormantScanPointers.Count == 0)
        {
            if (now < _dormantNextInitAt) return;
            var readStarted = Stopwatch.GetTimestamp();
            _dormantScanPointers = SleepingEntityMapReader.Read(_reader, _areaInstance, entityListOffset);
            _dormantMapReadMs = Stopwatch.GetElapsedTime(readStarted).TotalMilliseconds;
            _dormantScanIndex = 0;
            _dormantNextInitAt = now + 1000L;
            _dormantScanPass = 1;
            _dormantPrunedPass = 0;
            _dormantSeenThisPass.Clear();
            _dormantScanStatus = _dormantScanPointers.Count == 0
                ? "sleeping map empty; retrying"
                : $"pass 1 scanning 0/{_dormantScanPointers.Count}";
            if (_dormantScanPointers.Count == 0) return;
        }

        var passComplete = _dormantScanIndex >= _dormantScanPointers.Count && _dormantCandidatePointers.Count == 0;
        if (passComplete)
        {
            if (_dormantNextRefreshAt == 0L)
                _dormantNextRefreshAt = now + DormantScanSchedule.RefreshDelayMilliseconds(_dormantScanPass);
            if (now < _dormantNextRefreshAt) return;
            var refreshStarted = Stopwatch.GetTimestamp();
            var refreshedPointers = SleepingEntityMapReader.Read(_reader, _areaInstance, entityListOffset);
            _dormantMapReadMs = Stopwatch.GetElapsedTime(refreshStarted).TotalMilliseconds;
            if (refreshedPointers.Count > 0) _dormantScanPointers = refreshedPointers;
            _dormantScanIndex = 0;
            _dormantCandidatePointers.Clear();
            _dormantSeenThisPass.Clear();
            _dormantNextRefreshAt = 0L;
            _dormantScanPass++;
        }

        const double sliceBudgetMs = 12d;
        var started = Stopwatch.GetTimestamp();
        var examined = 0;

        void ReadCandidate(nint pointer)
        {
            var localSeen = new HashSet<nint> { pointer };
            foreach (var entity in ReadRadarEntities([pointer], localSeen, players, primary, false))
            {
                if (!IsUsefulDormantEntity(entity)) continue;
                _dormantRadarEntities[entity.Entity] = entity;
                _dormantSeenThisPass.Add(entity.Entity);
            }
        }

        // Queued candidates from the previous slice get at least one read before scanning resumes.
        while (_dormantCandidatePointers.Count > 0)
        {
            ReadCandidate(_dormantCandidatePointers.Dequeue());
            if (Stopwatch.GetElapsedTime(started).TotalMilliseconds >= sliceBudgetMs) break;
        }

        while (_dormantScanIndex < _dormantScanPointers.Count &&
               examined < 256 &&
               Stopwatch.GetElapsedTime(started).TotalMilliseconds < sliceBudgetMs)
        {
            var pointer = _dormantScanPointers[_dormantScanIndex++];
            examined++;
            var path = ServerInventoryReader.ReadEntityPath(_reader, pointer);
            if (IsDormantCandidatePath(path))
                _dormantCandidatePointers.Enqueue(pointer);
        }

        while (_dormantCandidatePointers.Count > 0 &&
               Stopwatch.GetElapsedTime(started).TotalMilliseconds < sliceBudgetMs)
        {
            ReadCandidate(_dormantCandidatePointers.Dequeue());
        }

        passComplete = _dormantScanIndex >= _dormantScanPointers.Count && _dormantCandidatePointers.Count == 0;
        if (passComplete && _dormantPrunedPass != _dormantScanPass)
        {
            // Pruning is valid only after every candidate of this pass has had a chance to resolve.
            foreach (var key in _dormantRadarEntities.Keys.Where(key => !_dormantSeenThisPass.Contains(key)).ToArray())
                _dormantRadarEntities.Remove(key);
            _dormantPrunedPass = _dormantScanPass;
        }
        if (passComplete && _dormantNextRefreshAt == 0L)
            _dormantNextRefreshAt = now + DormantScanSchedule.RefreshDelayMilliseconds(_dormantScanPass);

        _dormantScanStatus = passComplete
            ? string.Concat(
                $"pass {_dormantScanPass} complete; {_dormantRadarEntities.Count} remote markers cached; ",
                DormantScanSchedule.DescribeDelay(_dormantScanPass))
            : $"pass {_dormantScanPass} scanning {_dormantScanIndex}/{_dormantScanPointers.Count}; {_dormantCandidatePointers.Count} queued; {_dormantRadarEntities.Count} cached";
    }

    private void TrackTransientMonsterOrigins(IReadOnlyList<RadarEntityDto> entities)
    {
        if (_dormantRadarEntities.Count == 0) return;

        var awakePointers = entities
            .Where(entity => !entity.IsSleeping)
            .Select(entity => entity.Entity)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var claimedOrigins = _transientMonsterOriginsByEntity
            .Where(pair => awakePointers.Contains(pair.Key))
            .Select(pair => pair.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var origins = _dormantRadarEntities.Values
            .Where(entity => entity.HasPosition &&
                ZoneRadarPersistenceRules.EvictsConfirmedDeath(entity.Category, entity.Path, entity.Rarity, entity.IsBoss))
            .GroupBy(ZoneRadarPersistenceRules.TransientMonsterOriginKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        foreach (var awake in entities.Where(entity => !entity.IsSleeping &&
                     ZoneRadarPersistenceRules.EvictsConfirmedDeath(entity.Category, entity.Path, entity.Rarity, entity.IsBoss)))
        {
            if (_transientMonsterOriginsByEntity.TryGetValue(awake.Entity, out var knownOrigin))
            {
                claimedOrigins.Add(knownOrigin);
                continue;
            }

            var match = origins
                .Where(candidate => !claimedOrigins.Contains(ZoneRadarPersistenceRules.TransientMonsterOriginKey(candidate)))
                .Select(candidate => new
                {
                    Entity = candidate,
                    Distance = Distance(awake.GridX, awake.GridY, candidate.GridX, candidate.GridY),
                    SamePath = string.Equals(awake.Path, candidate.Path, StringComparison.OrdinalIgnoreCase),
                    SameRarity = string.Equals(awake.Rarity, candidate.Rarity, StringComparison.OrdinalIgnoreCase)
                })
                .Where(candidate => candidate.SamePath && candidate.Distance <= 48d ||
                    candidate.SameRarity && candidate.Distance <= 20d)
                .OrderByDescending(candidate => candidate.SamePath)
                .ThenBy(candidate => candidate.Distance)
                .FirstOrDefault();
            if (match is null) continue;

            var origin = ZoneRadarPersistenceRules.TransientMonsterOriginKey(match.Entity);
            _transientMonsterOriginsByEntity[awake.Entity] = origin;
            claimedOrigins.Add(origin);
        }
    }

    private void MergeDormantEntities(
        List<RadarEntityDto> entities,
        IReadOnlyList<nint> activePointers,
        PlayerDto? primary)
    {
        if (_dormantRadarEntities.Count == 0 || primary is null) return;

        foreach (var active in activePointers.Select(Hex).Where(_dormantRadarEntities.ContainsKey).ToArray())
            _dormantRadarEntities.Remove(active);

        foreach (var retired in _dormantRadarEntities
                     .Where(pair => PersistentZoneKey(pair.Value) is { } key && _retiredTransientMonsterKeys.Contains(key))
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _dormantRadarEntities.Remove(retired);
            _dormantSeenThisPass.Remove(retired);
        }

        var seenEntities = entities
            .Select(entity => entity.Entity)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seenKeys = entities
            .Select(PersistentZoneKey)
            .Where(key => key is not null)
            .Select(key => key!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var dormant in _dormantRadarEntities.Values)
        {
            if (!seenEntities.Add(dormant.Entity)) continue;
            var key = PersistentZoneKey(dormant);
            if (key is not null && !seenKeys.Add(key)) continue;

            var distance = Distance(primary.GridX, primary.GridY, dormant.GridX, dormant.GridY);
            if (distance > _options.Radius &&
                !MapwideRadarTestPolicy.Allows(dormant.Path, dormant.Rarity, dormant.Category == "monster", dormant.IsFriendly) &&
                dormant.Category != "campaign" &&
                !RadarMarkerRules.IsMapwideNavigationCategory(dormant.Category) &&
                !RadarMarkerRules.IsMapwideBossEntity(dormant.Path, dormant.Rarity, dormant.IsBoss, dormant.Category == "monster"))
                continue;

            entities.Add(dormant with { Distance = Math.Round(distance, 1) });
        }
    }

    private static bool IsDormantCandidatePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return path.StartsWith("Metadata/Monsters/", StringComparison.OrdinalIgnoreCase)
            || RadarMarkerRules.IsMapwideNavigationPath(path)
            || RadarMarkerRules.IsMapwideEssencePath(path)
            || RadarMarkerRules.IsDormantQuestObjectivePath(path)
            || RadarEntityAdmissionRules.IsPotentialQuestWorldItemPath(path)
            || path.Contains("Abyss", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Breach", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Brequel", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Delirium", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Affliction", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Ritual", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Expedition", StringComparison.OrdinalIgnoreCase)
            || path.Contains("SummoningCircle", StringComparison.OrdinalIgnoreCase)
            || path.Contains("SummonCircle", StringComparison.OrdinalIgnoreCase)
            || path.Contains("RuneRock_Controller", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/Leagues/StoneCircle/Tiles/StoneCircle_", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUsefulDormantEntity(RadarEntityDto entity)
    {
        if (!entity.HasPosition || entity.IsFriendly) return false;
        if (!entity.IsAlive &&
            ZoneRadarPersistenceRules.EvictsConfirmedDeath(entity.Category, entity.Path, entity.Rarity, entity.IsBoss))
            return false;
        if (MapwideRadarTestPolicy.Allows(entity.Path, entity.Rarity, entity.Category == "monster", entity.IsFriendly))
            return true;
        if (entity.IsBoss || entity.Rarity is "rare" or "unique") return true;
        if (entity.Path.Contains("Delirium", StringComparison.OrdinalIgnoreCase) ||
            entity.Path.Contains("Affliction", StringComparison.OrdinalIgnoreCase))
            return true;
        return entity.Category is "league" or "essence" ||
            RadarMarkerRules.IsMapwideNavigationCategory(entity.Category);
    }

    private void ResetDormantDiscovery()
    {
        _dormantScanArea = 0;
        _dormantScanPointers = Array.Empty<nint>();
        _dormantScanIndex = 0;
        _dormantCandidatePointers.Clear();
        _dormantRadarEntities.Clear();
        _dormantSeenThisPass.Clear();
        _dormantScanStatus = "not started";
        _dormantMapReadMs = 0d;
        _dormantNextInitAt = 0L;
        _dormantNextRefreshAt = 0L;
        _dormantScanPass = 0;
        _dormantPrunedPass = 0;
        _zoneRadarEntities.Clear();
        _retiredTransientMonsterKeys.Clear();
        _transientMonsterOriginsByEntity.Clear();
        _transientMonsterAwake.Clear();
        _retiredExpeditionSources.Clear();
        _retiredAbyssPits.Clear();
        _abyssCrackPoints.Clear();
        _matchedAbyssOutcomes.Clear();
    }

    private void ReprimeDormantDiscoveryForSettledArea()
    {
        _dormantScanArea = _areaInstance;
        _dormantScanPointers = Array.Empty<nint>();
        _dormantScanIndex = 0;
        _dormantCandidatePointers.Clear();
        _dormantSeenThisPass.Clear();
        _dormantScanStatus = $"startup settle pass {_radarDiscoveryPrimePass + 1} queued";
        _dormantMapReadMs = 0d;
        _dormantNextInitAt = 0L;
        _dormantNextRefreshAt = 0L;
        _dormantScanPass = 0;
        _dormantPrunedPass = 0;
    }

    private void UpdateAndMergeZoneRadarEntities(List<RadarEntityDto> entities, PlayerDto primary)
    {
        var now = Environment.TickCount64;
        foreach (var entity in entities.ToArray())
        {
            var key = PersistentZoneKey(entity);
            if (key is null) continue;

            if (_retiredTransientMonsterKeys.Contains(key))
            {
                entities.Remove(entity);
                _dormantRadarEntities.Remove(entity.Entity);
                _dormantSeenThisPass.Remove(entity.Entity);
                continue;
            }

            if (entity.IsAlive && !entity.IsSleeping &&
                ZoneRadarPersistenceRules.EvictsConfirmedDeath(entity.Category, entity.Path, entity.Rarity, entity.IsBoss))
            {
                _transientMonsterAwake[key] = new TransientMonsterAwakeObservation(now, entity.Distance);
            }

            if (!entity.IsAlive &&
                ZoneRadarPersistenceRules.EvictsConfirmedDeath(entity.Category, entity.Path, entity.Rarity, entity.IsBoss))
            {
                _zoneRadarEntities.Remove(key);
                _retiredTransientMonsterKeys.Add(key);
                _transientMonsterAwake.Remove(key);
                foreach (var dormantKey in _dormantRadarEntities
                             .Where(pair => string.Equals(PersistentZoneKey(pair.Value), key, StringComparison.OrdinalIgnoreCase))
                             .Select(pair => pair.Key)
                             .ToArray())
                {
                    _dormantRadarEntities.Remove(dormantKey);
                    _dormantSeenThisPass.Remove(dormantKey);
                }
            }
            else if (_zoneRadarEntities.TryGetValue(key, out var remembered))
            {
                _zoneRadarEntities[key] = entity with
                {
                    IsAlive = ZoneRadarPersistenceRules.LatchAlive(remembered.IsAlive, entity.IsAlive),
                    HpCurrent = remembered.IsAlive ? entity.HpCurrent : 0
                };
            }
            else
            {
                _zoneRadarEntities[key] = entity;
            }
        }

        RetireMissingAwakeTransientMonsters(entities, now);

        var presentKeys = entities
            .Select(PersistentZoneKey)
            .Where(key => key is not null)
            .Select(key => key!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var presentEntities = entities
            .Select(entity => entity.Entity)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in _zoneRadarEntities)
        {
            if (presentKeys.Contains(pair.Key) || !presentEntities.Add(pair.Value.Entity)) continue;

            var remembered = pair.Value;
            var distance = Distance(primary.GridX, primary.GridY, remembered.GridX, remembered.GridY);
            if (distance > _options.Radius &&
                !MapwideRadarTestPolicy.Allows(remembered.Path, remembered.Rarity, remembered.Category == "monster", remembered.IsFriendly) &&
                remembered.Category != "campaign" &&
                !RadarMarkerRules.IsMapwideNavigationCategory(remembered.Category) &&
                !RadarMarkerRules.IsMapwideBossEntity(remembered.Path, remembered.Rarity, remembered.IsBoss, remembered.Category == "monster") &&
                !ZoneRadarPersistenceRules.IsPersistentMonster(remembered.Category, remembered.Path, remembered.Rarity, remembered.IsBoss))
                continue;

            entities.Add(remembered with { IsSleeping = true, Distance = Math.Round(distance, 1) });
        }

        DeduplicatePersistentEntities(entities);
    }

    private void RetireMissingAwakeTransientMonsters(List<RadarEntityDto> entities, long now)
    {
        var awakeKeys = entities
            .Where(entity => entity.IsAlive && !entity.IsSleeping)
            .Select(PersistentZoneKey)
            .Where(key => key is not null)
            .Select(key => key!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var aliveKeys = entities
            .Where(entity => entity.IsAlive)
            .Select(PersistentZoneKey)
            .Where(key => key is not null)
            .Select(key => key!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in _transientMonsterAwake.ToArray())
        {
            if (awakeKeys.Contains(pair.Key)) continue;
            if (aliveKeys.Contains(pair.Key)) continue;
            if (!ZoneRadarPersistenceRules.ShouldRetireMissingAwake(pair.Value.LastSeenAt, now, pair.Value.Distance)) continue;

            _retiredTransientMonsterKeys.Add(pair.Key);
            _zoneRadarEntities.Remove(pair.Key);
            foreach (var dormantKey in _dormantRadarEntities
                         .Where(entry => string.Equals(PersistentZoneKey(entry.Value), pair.Key, StringComparison.OrdinalIgnoreCase))
                         .Select(entry => entry.Key)
                         .ToArray())
            {
                _dormantRadarEntities.Remove(dormantKey);
                _dormantSeenThisPass.Remove(dormantKey);
            }
            entities.RemoveAll(entity => string.Equals(PersistentZoneKey(entity), pair.Key, StringComparison.OrdinalIgnoreCase));
            _transientMonsterAwake.Remove(pair.Key);
        }
    }

    private void DeduplicatePersistentEntities(List<RadarEntityDto> entities)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        entities.RemoveAll(entity => PersistentZoneKey(entity) is { } key && !seen.Add(key));
    }
}
