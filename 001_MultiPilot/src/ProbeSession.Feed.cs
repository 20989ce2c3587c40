using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using O = TorraLix.Offsets.Reading.GameHelperInventoryOffsets;

internal sealed partial class ProbeSession
{
    /// <summary>First and last area offset (exclusive) tried for the inventory root, in 8-byte steps.</summary>
    private const int StrictChainFirstAreaOffset = 0x200, StrictChainAreaOffsetEnd = 0x1000;

    /// <summary>
    /// One pass of the streaming feed: the ordered players with their motion and skills, the radar,
    /// the stash authorities, camera samples and the strict backpack feed, as one "feed" payload;
    /// and the backpack selection payload, which the caller writes when the emission gate allows.
    /// A failure becomes an error payload and the session goes on.
    /// </summary>
    public (object Feed, object? Selection) CaptureFeedTick(bool uiWatch = false, int? actorWatchSlot = null)
    {
        try
        {
            var (ready, error) = EnsureAttached();
            if (!ready)
                return (error!, null);
            if (!EnsureAreaInstance())
                return (Error("IngameState resolved, but AreaInstance was not readable.", running: true), null);
            var list = _usableAreaEntities!;

            var tickMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var slots = ResolveNormalPlayerSlots(list.Entities);
            var players = ReadPlayers(list.Entities, slots);
            var primary = players.FirstOrDefault();
            var ordered = slots.IsReliable ? slots.OrderedPlayers.Take(2).ToArray() : [];
            var motion = ordered.Select((entity, index) => ReadMotionPlayer(entity, index + 1)).Where(m => m is not null).ToArray();
            var skills = ordered.Select((entity, index) => new { slot = index + 1, skills = ReadActorSkillBar(entity) }).ToArray();

            PrimeRadarDiscoveryForReadyArea(slots.IsReliable && slots.OrderedPlayers.Count > 0);
            _companionModifiers.BeginFrame(_areaInstance, list.Entities);
            var radar = new List<RadarEntityDto>();
            if (primary is not null)
            {
                radar.AddRange(ReadRadarEntities(list.Entities, [], players, primary, true));
                radar.AddRange(ReadTerrainMarkers(primary));
            }
            AdvanceDormantDiscovery(list.EntityListOffset, players, primary);
            TrackTransientMonsterOrigins(radar);
            MergeDormantEntities(radar, list.Entities, primary);
            if (primary is not null)
                UpdateAndMergeZoneRadarEntities(radar, primary);

            var stashAuthorities = ReadStashInteractionAuthorities(slots, list.Entities, tickMs);
            var samples = primary is null ? [] : ReadCameraCalibrationSamples(list.Entities, (primary.WorldX, primary.WorldY, primary.WorldZ), 64);
            var hasClient = TryGetGameClientSize(_process!.ProcessId, out var width, out var height);
            var inventory = ReadInventoryFeed(tickMs, slots);
            var selection = CaptureCurrentInventorySelection(inventory, tickMs);
            object feed = new
            {
                kind = "feed",
                ok = true,
                tickMs,
                sequence = ++_interactionSequence,
                process = ProcessDto.From(_process!),
                area = Hex(_areaInstance),
                playerOrderReliable = slots.IsReliable,
                playerOrderSource = slots.Source,
                players,
                motion,
                skills,
                radar = radar.OrderBy(entity => entity.Distance).ToArray(),
                dormant = new { status = _dormantScanStatus, mapReadMs = _dormantMapReadMs, pass = _dormantScanPass, cached = _dormantRadarEntities.Count },
                stashAuthorities,
                camera = new { samples = samples.Select(s => new { x = s.X, y = s.Y, z = s.Z }).ToArray(), width = hasClient ? width : (double?)null, height = hasClient ? height : (double?)null },
                inventory,
                modifiers = _options.IncludeDiagnostics ? _companionModifiers.Diagnostic() : null,
                uiWatch = uiWatch ? ReadUiWatch() : null,
                actorWatch = actorWatchSlot is { } slot ? ReadActorWatch(slots, slot) : null,
                readOnly = true
            };
            return (feed, selection);
        }
        catch (Exception ex)
        {
            return (new { kind = "feed", ok = false, running = _reader is not null, error = ex.Message, errorType = ex.GetType().Name, processId = _process?.ProcessId ?? _options.Pid, readOnly = true }, null);
        }
    }

    /// <summary>
    /// The strict per-player backpack feed: the owner-joined chain to the ordered players'
    /// PlayerData, each player's 12x5 main inventory, then the whole chain read again. Data that
    /// moved during the read makes every player stale; nothing is guessed.
    /// </summary>
    private InventoryFeedDto ReadInventoryFeed(long observedAtMs, PlayerSlotResolution slots)
    {
        const string authority = "strict-owner-joined-chain";
        var chain = ResolveStrictInventoryChain(slots);
        if (!chain.Reliable || chain.Candidate is not { } candidate)
            return new InventoryFeedDto(false, observedAtMs, false, authority, chain.Status, slots.IsReliable, slots.Source,
                _options.ExpectedPlayerCount, slots.OrderedPlayers.Count, [], null);

        var owners = ResolveInventoryOwners(candidate.PlayerDataPointers, slots);
        var cache = new ComponentIndexCache { AddressMemoActive = true };
        var mains = candidate.PlayerDataPointers
            .Select((playerData, i) => (Main: TryReadMainInventory(playerData, candidate.InventoriesVectorOffset, candidate.MainInventoryPointers[i], cache, out var status), Status: status))
            .ToArray();
        var stable = RevalidateStrictInventoryChain(candidate, out var revalidation);
        var players = candidate.PlayerDataPointers.Select((playerData, i) =>
        {
            var status = stable ? mains[i].Status : revalidation;
            var fresh = stable && mains[i].Main is not null && !status.StartsWith("stale:", StringComparison.Ordinal);
            return new InventoryFeedPlayerDto(i, owners[i].Player, Hex(playerData), Hex(owners[i].PlayerEntity), owners[i].Reliable,
                owners[i].Source, fresh, status, mains[i].Main!);
        }).ToArray();
        var allFresh = players.All(player => player.Fresh);
        var feedStatus = !stable ? revalidation
            : players.FirstOrDefault(player => !player.Fresh)?.Status ?? chain.Status;
        return new InventoryFeedDto(allFresh, observedAtMs, allFresh, authority, feedStatus, slots.IsReliable, slots.Source,
            _options.ExpectedPlayerCount, slots.OrderedPlayers.Count, players, null);
    }

    /// <summary>
    /// Finds the unique owner-joined chain from the area to the ordered players' PlayerData: every
    /// area field from 0x200 to 0xFF8, directly and through its nested server-data pointer, whose
    /// player vector holds exactly the ordered players' PlayerData (owner fields mapped one to one)
    /// with one 12x5 main inventory each. None, or two distinct chains, fail closed. A found chain
    /// is reused while its area and player count hold and it revalidates.
    /// </summary>
    private (bool Reliable, StrictInventoryChainCandidate? Candidate, string Status) ResolveStrictInventoryChain(PlayerSlotResolution slots)
    {
        var ordered = slots.OrderedPlayers.Take(2).Select(player => (long)player).ToArray();
        if (!slots.IsReliable || ordered.Length is not (1 or 2))
            return (false, null, "ordered player identity was not reliable");
        if (_strictChain is { } cached
            && StrictInventoryChainResolver.CacheIdentityMatches(_strictChainArea, _areaInstance, _strictChainPlayerCount, ordered.Length)
            && RevalidateStrictInventoryChain(cached, out _))
            return (true, cached, "reused the validated strict inventory chain");

        _strictChain = null;
        var candidates = new List<StrictInventoryChainCandidate>();
        if (_reader!.TryReadBytesExact(_areaInstance + StrictChainFirstAreaOffset, StrictChainAreaOffsetEnd - StrictChainFirstAreaOffset, out var area))
        {
            for (var offset = StrictChainFirstAreaOffset; offset < StrictChainAreaOffsetEnd; offset += 8)
            {
                var areaPointer = BitConverter.ToInt64(area, offset - StrictChainFirstAreaOffset);
                if (!areaPointer.IsPlausibleUserPointer())
                    continue;
                if (TryStrictChainCandidate(offset, false, (nint)areaPointer, (nint)areaPointer, ordered) is { } direct)
                    candidates.Add(direct);
                if (TryReadPlausiblePointer((nint)areaPointer + O.LocalPlayerServerDataPtrOffset, out var nested)
                    && TryStrictChainCandidate(offset, true, (nint)areaPointer, nested, ordered) is { } viaNested)
                    candidates.Add(viaNested);
            }
        }

        var unique = StrictInventoryChainResolver.SelectUnique(candidates, O.AreaInstancePlayerInfoOffset, out var status);
        if (unique is null)
            return (false, null, status);
        (_strictChain, _strictChainArea, _strictChainPlayerCount) = (unique, _areaInstance, ordered.Length);
        return (true, unique, status);
    }

    private StrictInventoryChainCandidate? TryStrictChainCandidate(int areaOffset, bool nested, nint areaPointer, nint serverData, long[] ordered)
    {
        const int playerVectorOffset = O.ServerDataPlayerServerDataVectorOffset, inventoriesOffset = O.PlayerDataInventoriesVectorOffset;
        if (!TryReadStdVectorHeader(serverData + playerVectorOffset, 8, 16, out var playerVector)
            || !TryReadPlayerDataPointers(playerVector, ordered.Length, out var playerData, out _))
            return null;
        var ownerFields = new long[playerData.Count];
        for (var i = 0; i < playerData.Count; i++)
            if (!_reader!.TryReadInt64(playerData[i] + InventoryFeedDecoder.OwnerEntityOffset, out ownerFields[i]))
                return null;
        if (!StrictInventoryChainResolver.TryValidatePlayerVectorEntries(playerData.Select(pd => (long)pd).ToArray(), ownerFields, ordered, out var mapped, out _))
            return null;
        var evidence = new List<StrictMainInventoryVectorEvidence>();
        foreach (var pd in playerData)
        {
            if (!TryReadMainInventoryVectorEvidence(pd, inventoriesOffset, out var main, out _))
                return null;
            evidence.Add(main);
        }

        var source = nested
            ? $"area+0x{areaOffset:X}+0x{O.LocalPlayerServerDataPtrOffset:X}"
            : $"area+0x{areaOffset:X}";
        return new StrictInventoryChainCandidate(areaOffset, nested, areaPointer, serverData, playerVectorOffset, playerVector, playerData,
            ownerFields, mapped, inventoriesOffset, evidence.Select(e => e.Vector).ToArray(), evidence.Select(e => e.MainEntry.InventoryPointer).ToArray(), source);
    }
}
