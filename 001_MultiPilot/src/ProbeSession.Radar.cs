using TorraLix.Offsets.Reading;

internal sealed partial class ProbeSession
{
    private static readonly string[] RarityNames = ["normal", "magic", "rare", "unique"];

    private static readonly string[] LeaguePathParts =
        ["Abyss", "Breach", "Brequel", "Delirium", "Affliction", "Ritual", "Expedition", "SummoningCircle", "SummonCircle", "RuneRock_Controller", "StoneCircle"];

    /// <summary>
    /// Radar entries of the given entities (seen collects the pointers read; the dormant scan puts
    /// its candidate there before the call): monsters, navigation markers, essences, quest objects
    /// and league objects; players and other objects are left out. Live entries count as awake, the
    /// others as sleeping. A live entry beyond the radius stays only when the map-wide rules show
    /// it. Magic and rare monsters carry their modifier ids, transitions their destination name.
    /// </summary>
    private IEnumerable<RadarEntityDto> ReadRadarEntities(IReadOnlyList<nint> pointers, HashSet<nint> seen, IReadOnlyList<PlayerDto> players, PlayerDto primary, bool live)
    {
        var playerEntities = players.Select(player => player.Entity).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var pointer in pointers)
        {
            seen.Add(pointer);
            if (playerEntities.Contains(Hex(pointer)))
                continue;
            _cache!.BeginScan();
            var read = MonsterEntityReader.Read(_reader!, pointer, _cache, _pathCache!);
            var category = RadarCategory(read.Path);
            if (category is null || !read.HasPosition)
                continue;
            var monster = category == "monster";
            var rarity = read.RarityId is { } id ? RarityNames[id] : "normal";
            var isBoss = monster && read.Path.Contains("Boss", StringComparison.OrdinalIgnoreCase);
            var distance = Math.Round(Distance(primary.GridX, primary.GridY, read.GridX, read.GridY), 1);
            if (live && distance > _options.Radius && !MapwideRadarTestPolicy.Allows(read.Path, rarity, monster, read.IsFriendly)
                && !RadarMarkerRules.IsMapwideNavigationCategory(category) && !RadarMarkerRules.IsMapwideBossEntity(read.Path, rarity, isBoss, monster))
                continue;
            var modifiers = monster && read.RarityId is 1 or 2
                ? _companionModifiers.Read(_reader!, pointer, new CompanionMonsterEntityIdentity(read.Id, read.Path), (EntityRarity)read.RarityId,
                    AreaEntityListReader.ResolveComponentByName(_reader!, pointer, AreaEntityOffsets.ObjectMagicPropertiesComponentName, read.Path, _cache))
                : null;
            var label = category == "transition" ? TransitionDestinationResolver.TryReadDestinationName(_reader!, pointer, read.Path, _cache) : null;
            yield return new RadarEntityDto(Hex(pointer), read.Path, category, rarity, isBoss, read.IsFriendly,
                read.HpCurrent is null or > 0, !live, true, Round(read.GridX), Round(read.GridY), distance, read.HpCurrent,
                label, modifiers is { Success: true } ? modifiers.ModifierIds : null);
        }
    }

    /// <summary>The radar category a path falls in; null for paths the radar does not show.</summary>
    private static string? RadarCategory(string path)
    {
        if (string.IsNullOrEmpty(path) || IsCharacterPath(path))
            return null;
        if (RadarMarkerRules.IsMapwideNavigationPath(path))
            return RadarMarkerRules.Has(path, "Waypoint") ? "waypoint" : RadarMarkerRules.Has(path, "Checkpoint") ? "checkpoint" : "transition";
        if (RadarMarkerRules.IsMapwideEssencePath(path))
            return "essence";
        if (path.StartsWith("Metadata/Monsters/", StringComparison.OrdinalIgnoreCase))
            return "monster";
        if (RadarMarkerRules.IsDormantQuestObjectivePath(path) || RadarEntityAdmissionRules.IsPotentialQuestWorldItemPath(path))
            return "quest";
        return LeaguePathParts.Any(part => RadarMarkerRules.Has(path, part)) ? "league" : null;
    }

    /// <summary>
    /// The key an entity keeps for the whole zone; null when it has none. An awake monster matched
    /// to a dormant origin keeps that origin; a sleeping transient monster is keyed by its origin;
    /// an awake one without an origin has no key. Other monsters are keyed by path, everything else
    /// by category, path and grid cell.
    /// </summary>
    private string? PersistentZoneKey(RadarEntityDto entity)
    {
        if (_transientMonsterOriginsByEntity.TryGetValue(entity.Entity, out var origin))
            return origin;
        if (!entity.HasPosition)
            return null;
        if (ZoneRadarPersistenceRules.EvictsConfirmedDeath(entity.Category, entity.Path, entity.Rarity, entity.IsBoss))
            return entity.IsSleeping ? ZoneRadarPersistenceRules.TransientMonsterOriginKey(entity) : null;
        return entity.Category == "monster"
            ? $"monster:{entity.Path}"
            : FormattableString.Invariant($"{entity.Category}:{entity.Path}@{Math.Round(entity.GridX)},{Math.Round(entity.GridY)}");
    }

    /// <summary>
    /// The area's terrain markers as radar entries (negative entity handles), read again at most
    /// every five seconds; the last good read stays while a new one fails.
    /// </summary>
    private IEnumerable<RadarEntityDto> ReadTerrainMarkers(PlayerDto primary)
    {
        var now = Environment.TickCount64;
        if (_lastTerrainReadAt == 0 || now - _lastTerrainReadAt >= 5_000)
        {
            _lastTerrainReadAt = now;
            _lastTerrain = TerrainPlacementReader.Read(_reader!, _areaInstance) ?? _lastTerrain;
        }

        return (_lastTerrain?.Markers ?? []).Select(marker => new RadarEntityDto(
            Hex(marker.Entity), marker.Path, marker.Kind == TerrainPlacementKind.Campaign ? "campaign" : "quest", "normal",
            marker.Kind == TerrainPlacementKind.QuestBossArena, false, true, false, true, marker.GridX, marker.GridY,
            Math.Round(Distance(primary.GridX, primary.GridY, marker.GridX, marker.GridY), 1), null, marker.Label));
    }

    private void ResetTerrainPlacementDiscovery()
    {
        _lastTerrain = null;
        _lastTerrainReadAt = 0;
    }

    /// <summary>Reads the terrain again on the next pass, keeping the markers already placed.</summary>
    private void ReprimeTerrainPlacementDiscoveryForSettledArea() => _lastTerrainReadAt = 0;
}
