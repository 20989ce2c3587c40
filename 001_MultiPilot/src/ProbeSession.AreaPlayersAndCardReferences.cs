using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MultiPilotMemoryProbe;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Validation;

internal sealed partial class ProbeSession
{
    /// <summary>
    /// A build-specific override, if present, wins over the default offset.
    /// </summary>
    private static int IngameStateSlotOffset =>
        GameBuildOffsetOverrides.InGameStateOffsetFromGameState ?? SiftInventoryOffsets.InGameStateOffsetFromGameState;

    /// <summary>
    /// Both outputs stay zero unless the fixed slot yields a plausible pointer and an area that
    /// resolves and is usable.
    /// </summary>
    private bool TrySelectValidatedFixedState(out nint ingameState, out nint areaInstance)
    {
        ingameState = 0;
        areaInstance = 0;
        if (_reader == null || _scan == null)
        {
            return false;
        }

        var gameState = FindAnchor(_scan, "GameState")?.ResolvedPointer ?? 0;
        if (gameState == 0 ||
            !_reader.TryReadInt64(gameState + IngameStateSlotOffset, out var fixedAddress) ||
            !ProcessMemoryReaderExtensions.IsPlausibleUserPointer(fixedAddress))
        {
            return false;
        }

        var candidateIngameState = (nint)fixedAddress;
        if (!AreaEntityListReader.TryResolveAreaInstance(_reader, candidateIngameState, out var selectedArea) ||
            selectedArea == 0 ||
            !IsUsableArea(selectedArea))
        {
            return false;
        }

        ingameState = candidateIngameState;
        areaInstance = selectedArea;
        return true;
    }

    private PlayerSlotResolution ResolveNormalPlayerSlots(IReadOnlyList<nint> entities)
    {
        // A full resolve is decided from the cached slots, the area they were resolved in, the
        // current area and a 5000 ms window since the last full resolve.
        var now = Environment.TickCount64;
        var needsFullResolution = PlayerSlotVectorResolver.NeedsFullRefresh(
            _normalSlots,
            _normalAreaInstance,
            _areaInstance,
            _lastNormalSlotFullResolutionAt,
            now,
            5000);

        if (!needsFullResolution)
        {
            if (PlayerSlotVectorResolver.TryRevalidate(_reader, _normalSlots, _pathCache, out var revalidated))
            {
                _normalSlots = revalidated;
                return _normalSlots;
            }

            // A failed revalidation falls through to a full resolve in the same call instead of
            // returning stale slots.
            _normalSlots = PlayerSlotResolution.Unresolved("cached normal local-player vector failed pointer/path/read validation");
            needsFullResolution = true;
        }

        if (needsFullResolution)
        {
            _normalSlots = PlayerSlotVectorResolver.Resolve(_reader, _areaInstance, entities, _pathCache);
            // The area and time are recorded only on a full resolve, so revalidations do not
            // extend the 5000 ms window.
            _normalAreaInstance = _areaInstance;
            _lastNormalSlotFullResolutionAt = now;
        }

        return _normalSlots;
    }

    private List<PlayerDto> ReadPlayers(IReadOnlyList<nint> entities, PlayerSlotResolution playerSlots)
    {
        var players = new List<PlayerDto>();
        // Slot numbers are 1-based; slot 1 is reported as the local player. ToDictionary throws if
        // OrderedPlayers repeats an entity.
        var slotByEntity = playerSlots.OrderedPlayers
            .Select((entity, index) => (entity, index: index + 1))
            .ToDictionary(pair => pair.entity, pair => pair.index);
        foreach (var entity in PlayerSlotVectorResolver.SelectPlayerReadEntities(playerSlots, entities).Distinct())
        {
            var entityId = MonsterEntityReader.ReadId(_reader, entity);
            var path = _pathCache.GetOrRead(_reader, entity, entityId);
            if (!IsCharacterPath(path))
            {
                continue;
            }

            int? localSlot = slotByEntity.TryGetValue(entity, out var slotNumber) ? slotNumber : null;
            // Scan state is reset per entity before any component read.
            _cache.BeginScan();
            var vitals = PlayerVitalsReader.ReadForEntity(_reader, entity, _cache);
            var identity = PlayerIdentityReader.Read(_reader, entity, _cache);
            // Name sources in order: the identity reader, then the Player/Actor memory rules, then
            // the party-actor name map. The result is null if all three fail.
            var playerName = !string.IsNullOrWhiteSpace(identity.Name)
                ? identity.Name
                : ReadPlayerNameWithPoeRules(entity, identity.Class) ?? _partyActorCharacterNames.GetValueOrDefault(entity);
            if (!MonsterEntityReader.TryReadGridPosition(_reader, entity, out var x, out var y, path, _cache))
            {
                // An entity with an ordered slot whose position cannot be read discards the cached
                // slot vector, so the next ResolveNormalPlayerSlots call starts from an unresolved
                // state.
                if (localSlot.HasValue)
                {
                    _normalSlots = PlayerSlotResolution.Unresolved("ordered player position became unreadable");
                }
                continue;
            }

            _ = MonsterEntityReader.TryReadWorldPosition(_reader, entity, out var worldX, out var worldY, out var worldZ, path, _cache);
            players.Add(new PlayerDto(
                players.Count + 1, Hex(entity), entityId, localSlot == 1, localSlot, path, playerName, identity.Class, identity.Level,
                Round(x), Round(y), Round(worldX), Round(worldY), Round(worldZ),
                VitalDto.From(vitals)));
        }

        // Players with a slot come first, in slot order. Then named players come before unnamed
        // ones, then discovery order. Index is renumbered 1..n afterwards.
        return players
            .OrderBy(p => p.LocalPlayerSlot ?? int.MaxValue)
            .ThenBy(p => string.IsNullOrWhiteSpace(p.Name))
            .ThenBy(p => p.Index)
            .Select((p, i) => p with { Index = i + 1 })
            .ToList();
    }

    private string ReadPlayerNameWithPoeRules(nint playerEntity, string characterClass)
    {
        var rules = OffsetCatalog.Active.PlayerIdentity;

        // Inherited PoE names are commonly C++ std::string small objects rather
        // than narrow char*. Preferring Player.CharacterName avoids two Actor
        // pointer hops and cannot confuse a character with an NPC/monster name.
        var player = AreaEntityListReader.ResolveComponentByName(_reader, playerEntity, "Player", null, _cache);
        // The std::string at Player+432 is tried before the three-hop Actor chain.
        if (player != 0 && TryReadStdPoeCharacterName(player + 432, characterClass, out var characterName))
        {
            return characterName;
        }

        var actor = AreaEntityListReader.ResolveComponentByName(_reader, playerEntity, "Actor", null, _cache);
        if (actor == 0 ||
            !TryReadPlausiblePointer(actor + rules.AvatarStructOffset, out var avatar) ||
            !TryReadPlausiblePointer(avatar + rules.AvatarInfoOffset, out var nameInfo) ||
            !TryReadPlausiblePointer(nameInfo + rules.NameStrOffset, out var namePointer) ||
            !TryReadPoeCharacterName(namePointer, characterClass, out characterName))
        {
            return null;
        }

        return characterName;
    }

    private bool TryReadPoeCharacterName(nint namePointer, string characterClass, out string value)
    {
        value = string.Empty;
        if (!_reader.TryReadBytesPartial(namePointer, 96, out var bytes, out _) || bytes.Length < 4)
        {
            return false;
        }

        // Little-endian UTF-16, stopped at the first NUL. 96 bytes give at most 48 units, but only
        // 2-40 are accepted.
        var utf16 = new char[bytes.Length / 2];
        var utf16Length = 0;
        for (var offset = 0; offset + 1 < bytes.Length; offset += 2)
        {
            var character = (char)(bytes[offset] | (bytes[offset + 1] << 8));
            if (character == '\0')
            {
                break;
            }
            utf16[utf16Length++] = character;
        }

        if (utf16Length is >= 2 and <= 40)
        {
            value = new string(utf16, 0, utf16Length);
            if (IsPoeCharacterName(value, characterClass))
            {
                return true;
            }
        }

        // If the UTF-16 decode fails, the bytes are retried as narrow text. An ASCII name stored
        // as UTF-16 has a zero at byte 1, so end is 1 and the retry is rejected.
        var end = Array.IndexOf(bytes, (byte)0);
        if (end < 0) end = Math.Min(bytes.Length, 40);
        if (end is < 2 or > 40)
        {
            return false;
        }

        value = Encoding.UTF8.GetString(bytes, 0, end);
        return IsPoeCharacterName(value, characterClass);
    }

    private bool TryReadStdPoeCharacterName(nint address, string characterClass, out string value)
    {
        value = string.Empty;
        if (!_reader.TryReadBytesPartial(address, 32, out var header, out _) || header.Length < 32)
        {
            return false;
        }

        // The header is read as the well-known MSVC std::string layout: bytes 0-15 hold either the
        // inline characters or a data pointer, byte 16 the length and byte 24 the capacity. A
        // capacity above 4096 or below the length marks the bytes as not a string.
        var length = BitConverter.ToInt64(header, 16);
        var capacity = BitConverter.ToInt64(header, 24);
        if (length is < 2 or > 40 || capacity < length || capacity > 4096)
        {
            return false;
        }

        // A narrow string with capacity up to 15 keeps its text inline. For length 6 that is
        // header bytes 0-5.
        if (capacity <= 15)
        {
            var sso = Encoding.UTF8.GetString(header, 0, (int)Math.Min(length, 15));
            if (IsPoeCharacterName(sso, characterClass))
            {
                value = sso;
                return true;
            }
        }

        // A wide string with capacity up to 7 keeps its text inline: 7 UTF-16 units plus the
        // terminator fill the 16 inline bytes.
        if (capacity <= 7)
        {
            var sso = Encoding.Unicode.GetString(header, 0, (int)Math.Min(length * 2, 16));
            if (IsPoeCharacterName(sso, characterClass))
            {
                value = sso;
                return true;
            }
        }

        // Otherwise bytes 0-7 are the heap pointer. The read size, length*2+2 capped at 96, covers
        // both a UTF-16 and a UTF-8 decode. For length 12 that is 26 bytes.
        var data = BitConverter.ToInt64(header, 0);
        if (!ProcessMemoryReaderExtensions.IsPlausibleUserPointer(data) ||
            !_reader.TryReadBytesPartial((nint)data, (int)Math.Min(length * 2 + 2, 96), out var payload, out _))
        {
            return false;
        }

        if (payload.Length >= length * 2)
        {
            var utf16 = Encoding.Unicode.GetString(payload, 0, (int)length * 2);
            if (IsPoeCharacterName(utf16, characterClass))
            {
                value = utf16;
                return true;
            }
        }

        if (payload.Length >= length)
        {
            var utf8 = Encoding.UTF8.GetString(payload, 0, (int)length);
            if (IsPoeCharacterName(utf8, characterClass))
            {
                value = utf8;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts 2-40 ASCII characters made of letters, digits, apostrophe, hyphen or underscore,
    /// with at least two letters. It rejects the entity's own class and the listed class names, so
    /// a class label is never returned as a name.
    /// </summary>
    private static bool IsPoeCharacterName(string value, string characterClass)
    {
        if (value.Length is < 2 or > 40)
        {
            return false;
        }

        var letters = 0;
        foreach (var character in value)
        {
            if (char.IsLetter(character)) letters++;
            if (character > 127 || (!char.IsLetterOrDigit(character) && character is not ('\'' or '-' or '_')))
            {
                return false;
            }
        }

        if (letters < 2 || value.Equals(characterClass, StringComparison.OrdinalIgnoreCase) ||
            value is "Huntress" or "Warrior" or "Witch" or "Ranger" or "Mercenary" or "Monk" or "Sorceress")
        {
            return false;
        }

        return true;
    }

    private bool TryReadPlausiblePointer(nint address, out nint value)
    {
        value = 0;
        if (!_reader.TryReadInt64(address, out var raw) || !ProcessMemoryReaderExtensions.IsPlausibleUserPointer(raw))
        {
            return false;
        }

        value = (nint)raw;
        return true;
    }

    /// <summary>
    /// A zero pointer is skipped. A later alias for the same pointer replaces the earlier one.
    /// </summary>
    private static void AddInteractionAlias(IDictionary<long, InteractionPointerAlias> aliases, nint pointer, InteractionLootCandidate loot, string kind)
    {
        if (pointer != 0)
        {
            aliases[pointer.ToInt64()] = new InteractionPointerAlias(loot, kind);
        }
    }

    private MotionPlayerDto ReadMotionPlayer(nint entity, int slot)
    {
        var entityId = MonsterEntityReader.ReadId(_reader, entity);
        var path = _pathCache.GetOrRead(_reader, entity, entityId);
        // Do not rely on the slot number alone: an entity could be in the vector
        // but not a character actor if another process/state mapping is stale.
        if (!IsCharacterPath(path))
        {
            return null;
        }
        _cache.BeginScan();
        if (!MonsterEntityReader.TryReadGridPosition(_reader, entity, out var x, out var y, path, _cache))
        {
            return null;
        }

        _ = MonsterEntityReader.TryReadWorldPosition(_reader, entity, out var worldX, out var worldY, out var worldZ, path, _cache);
        return new MotionPlayerDto(slot, Round(x), Round(y), Round(worldX), Round(worldY), Round(worldZ));
    }

    private IReadOnlyList<(float X, float Y, float Z)> ReadCameraCalibrationSamples(IReadOnlyList<nint> entities, (double X, double Y, double Z) primary, int maximum)
    {
        var candidates = new List<(float X, float Y, float Z, double Distance)>(maximum * 2);
        var seen = new HashSet<(int X, int Y, int Z)>();
        foreach (var entity in entities)
        {
            var entityId = MonsterEntityReader.ReadId(_reader, entity);
            var path = _pathCache.GetOrRead(_reader, entity, entityId);
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            _cache.BeginScan();
            if (!MonsterEntityReader.TryReadWorldPosition(_reader, entity, out var x, out var y, out var z, path, _cache)
                || (x == 0f && y == 0f))
            {
                continue;
            }

            // Positions are deduplicated on 8-unit cells. x=96 and x=99 both round to cell 12 and
            // count once.
            var key = ((int)Math.Round(x / 8f), (int)Math.Round(y / 8f), (int)Math.Round(z / 8f));
            if (!seen.Add(key))
            {
                continue;
            }

            // Distance is planar; z is ignored. Only samples within 360 units are kept.
            var dx = x - primary.X; var dy = y - primary.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance > 360)
            {
                continue;
            }
            candidates.Add((x, y, z, distance));
        }

        // The farthest samples are kept first, so the calibration set is spread out.
        return candidates
            .OrderByDescending(sample => sample.Distance)
            .Take(maximum)
            .Select(sample => (sample.X, sample.Y, sample.Z))
            .ToArray();
    }

    private static bool TryGetGameClientSize(int processId, out double width, out double height)
    {
        width = 0;
        height = 0;
        try
        {
            using var process = Process.GetProcessById(processId);
            var window = process.MainWindowHandle;
            if (window == 0 || !GetClientRect(window, out var bounds))
            {
                return false;
            }

            width = bounds.Right - bounds.Left;
            height = bounds.Bottom - bounds.Top;
            // A client area of 1 pixel or less counts as no usable window.
            return width > 1 && height > 1;
        }
        catch
        {
            return false;
        }
    }

    private void AdoptAreaInstance(nint areaInstance)
    {
        // Zero and the current area are ignored. A new area clears every per-area cache and
        // discovery state.
        if (areaInstance == 0 || _areaInstance == areaInstance) return;
        _areaInstance = areaInstance;
        _radarDiscoveryPrimedArea = 0;
        _radarDiscoveryPlayerReadyAt = 0;
        _radarDiscoveryPrimePass = 0;
        _lastTerrain = null;
        _lastTerrainReadAt = 0;
        _pathCache = new EntityPathCache();
        _monsterTracker.Reset();
        ResetDormantDiscovery();
        ResetTerrainPlacementDiscovery();
        ResetInteractionItemCardDiscovery();
        _ritualDetectedInArea = false;
        _mapObjectiveCompletion.Reset(areaInstance);
    }

    private InteractionItemCardReverseReport ScanReverseItemCardReferences(InteractionItemCardReport itemCards)
    {
        const uint MEM_PRIVATE = 0x20000;
        // 0xCC combines the Windows writable protections (READWRITE, WRITECOPY and their EXECUTE
        // forms). Only private writable regions are scanned.
        const uint PageReadWriteProtections = 0xCC;
        var stopwatch = Stopwatch.StartNew();
        // Each item object and the address 784 bytes before it both become search values.
        var seeds = itemCards.Objects
            .Where(item => !string.IsNullOrWhiteSpace(item.BaseId))
            .Select(item => TryParseHexPointer(item.Object, out var value) ? value : 0L)
            .Where(TorraLix.Memory.Reading.ProcessMemoryReaderExtensions.IsPlausibleUserPointer)
            .SelectMany(pointer => new[] { pointer, pointer - 784 })
            .Where(TorraLix.Memory.Reading.ProcessMemoryReaderExtensions.IsPlausibleUserPointer)
            .ToHashSet();
        if (seeds.Count == 0)
        {
            return new InteractionItemCardReverseReport(0, 0, 0, stopwatch.ElapsedMilliseconds, Array.Empty<InteractionItemCardReverseReference>(), Array.Empty<InteractionItemCardReverseReference>());
        }

        var low = seeds.Min();
        var high = seeds.Max();
        // The scan window is 4 GiB either side of the seeds, never below 0x10000. The upper bound
        // is clamped instead of overflowing.
        var minimum = Math.Max(0x1_0000, low - (4L << 30));
        var maximum = high > long.MaxValue - (4L << 30) ? long.MaxValue : high + (4L << 30);
        long bytes = 0;
        var regions = 0;
        var references = new List<InteractionItemCardReverseReference>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var region in _reader.EnumerateReadableRegions(minimum, maximum)
                     .Where(region => region.Type == MEM_PRIVATE && (region.Protect & PageReadWriteProtections) != 0))
        {
            regions++;
            var baseAddress = region.BaseAddress.ToInt64();
            var regionEnd = checked((long)region.RegionSize);
            long offset = 0;
            const int chunkSize = 8 << 20;
            while (offset < regionEnd)
            {
                var count = checked((int)Math.Min(chunkSize, regionEnd - offset));
                if (!_reader.TryReadBytesPartial((nint)(baseAddress + offset), count, out var buffer, out _) || buffer.Length < 8)
                {
                    // An unreadable chunk is skipped whole, 8 MiB at a time.
                    offset += chunkSize; continue;
                }
                bytes += buffer.Length;
                // Starts at the first 8-byte-aligned address in the chunk. If base+offset ends in
                // 5, (8-5)&7 = 3 bytes are skipped.
                var firstSlot = (int)((8 - ((baseAddress + offset) & 7)) & 7);
                for (var slotOffset = firstSlot; slotOffset + 8 <= buffer.Length; slotOffset += 8)
                {
                    var value = BitConverter.ToInt64(buffer, slotOffset);
                    if (!seeds.Contains(value)) continue;
                    var slot = baseAddress + offset + slotOffset;
                    var key = $"{slot:X}:{value:X}";
                    // Results are capped at 512, but scanning and the byte count continue.
                    if (!seen.Add(key) || references.Count >= 512) continue;
                    FindNearestModuleOwner(slot, out var owner, out var ownerOffset, out var ownerRva);
                    references.Add(new InteractionItemCardReverseReference(
                        Hex((nint)slot),
                        Hex((nint)value),
                        owner == 0 ? null : Hex(owner),
                        owner == 0 ? null : ownerOffset,
                        owner == 0 ? null : ownerRva));
                }
                offset += chunkSize;
            }
        }
        // Second pass: owners found in the first pass become the search values, which finds
        // containers that hold those owners.
        var objectPointers = references
            .Select(reference => TryParseHexPointer(reference.Owner, out var value) ? value : 0L)
            .Where(TorraLix.Memory.Reading.ProcessMemoryReaderExtensions.IsPlausibleUserPointer)
            .ToHashSet();
        var containers = new List<InteractionItemCardReverseReference>();
        var containerSeen = new HashSet<string>(StringComparer.Ordinal);
        if (objectPointers.Count > 0)
        {
            foreach (var region in _reader.EnumerateReadableRegions(minimum, maximum)
                         .Where(region => region.Type == MEM_PRIVATE && (region.Protect & PageReadWriteProtections) != 0))
            {
                var baseAddress = region.BaseAddress.ToInt64();
                var regionEnd = checked((long)region.RegionSize);
                long offset = 0;
                const int chunkSize = 8 << 20;
                while (offset < regionEnd)
                {
                    var count = checked((int)Math.Min(chunkSize, regionEnd - offset));
                    if (!_reader.TryReadBytesPartial((nint)(baseAddress + offset), count, out var buffer, out _) || buffer.Length < 8)
                    {
                        offset += chunkSize; continue;
                    }
                    bytes += buffer.Length;
                    var firstSlot = (int)((8 - ((baseAddress + offset) & 7)) & 7);
                    for (var slotOffset = firstSlot; slotOffset + 8 <= buffer.Length; slotOffset += 8)
                    {
                        var value = BitConverter.ToInt64(buffer, slotOffset);
                        if (!objectPointers.Contains(value)) continue;
                        var slot = baseAddress + offset + slotOffset;
                        var key = $"{slot:X}:{value:X}";
                        if (!containerSeen.Add(key) || containers.Count >= 512) continue;
                        FindNearestModuleOwner(slot, out var owner, out var ownerOffset, out var ownerRva);
                        containers.Add(new InteractionItemCardReverseReference(
                            Hex((nint)slot),
                            Hex((nint)value),
                            owner == 0 ? null : Hex(owner),
                            owner == 0 ? null : ownerOffset,
                            owner == 0 ? null : ownerRva));
                    }
                    offset += chunkSize;
                }
            }
        }
        return new InteractionItemCardReverseReport(regions, bytes, seeds.Count, stopwatch.ElapsedMilliseconds,
            references.OrderBy(reference => reference.Slot, StringComparer.Ordinal).ToArray(),
            containers.OrderBy(reference => reference.Slot, StringComparer.Ordinal).ToArray());
    }

    private bool TryReadModulePointer(nint address, out nint pointer)
    {
        pointer = 0;
        // The read happens before the null check, but a null _process still yields false.
        if (!_reader.TryReadInt64(address, out var value) || _process == null) return false;
        var low = _process.BaseAddress.ToInt64();
        var high = low + _process.ModuleSize;
        if (value < low || value >= high) return false;
        pointer = (nint)value;
        return true;
    }

    /// <summary>
    /// Walks back from the slot up to 0x800 bytes in 8-byte steps. The first qword pointing into
    /// the module image is taken as a vtable and its address as the owner. A zero owner means none
    /// was found.
    /// </summary>
    private void FindNearestModuleOwner(long slot, out nint owner, out int ownerOffset, out long ownerVtableRva)
    {
        owner = 0; ownerOffset = 0; ownerVtableRva = 0;
        for (var offset = 0; offset <= 0x800; offset += 8)
        {
            var candidate = (nint)(slot - offset);
            if (!TryReadModulePointer(candidate, out var vtable)) continue;
            owner = candidate;
            ownerOffset = offset;
            ownerVtableRva = vtable.ToInt64() - _process.BaseAddress.ToInt64();
            break;
        }
    }

    /// <summary>
    /// Follows the +264 link for at most 10 nodes. The visited set stops cycles, and a node must
    /// start with a module pointer.
    /// </summary>
    private IReadOnlyList<InteractionPromptUiNode> ReadPromptUiChain(nint first)
    {
        var nodes = new List<InteractionPromptUiNode>();
        var visited = new HashSet<long>();
        var current = first;
        for (var depth = 0; depth < 10 && current != 0 && visited.Add(current.ToInt64()); depth++)
        {
            if (!TryReadModulePointer(current, out var vtable)) break;
            _reader.TryReadInt64(current + 48, out var owner);
            _reader.TryReadInt64(current + 264, out var next);
            _reader.TryReadBytesPartial(current, 640, out var window, out _);
            // The text id at +440 needs at least 444 bytes, otherwise it is 0.
            var textId = window.Length < 444 ? 0u : BitConverter.ToUInt32(window, 440);
            nodes.Add(new InteractionPromptUiNode(
                Hex(current),
                depth,
                vtable.ToInt64() - _process.BaseAddress.ToInt64(),
                owner == current.ToInt64(),
                $"0x{textId:X8}",
                Hex((nint)next),
                window.Length == 0 ? null : Convert.ToHexString(SHA256.HashData(window))[..16]));
            current = TorraLix.Memory.Reading.ProcessMemoryReaderExtensions.IsPlausibleUserPointer(next) ? (nint)next : 0;
        }
        return nodes;
    }
}
