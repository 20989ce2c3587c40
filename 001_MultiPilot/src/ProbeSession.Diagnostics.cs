using System.Diagnostics;
using System.Text;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

internal sealed partial class ProbeSession
{
    /// <summary>Bytes read around a character row: 4096 before its owner and 4096 from it.</summary>
    private const int CharacterRowWindowBefore = 4096, CharacterRowWindowBytes = 8192;

    public object CaptureLootMetadataDiagnostics()
        => Diagnostic("loot-metadata-diag", false, _ => ReadLootMetadataDiagnostics());

    public object CaptureSkillBarDiscovery()
        => Diagnostic("skill-bar-discovery", true, ReadSkillBarIdDiscovery);

    public object CaptureUiSkillIcons()
        => Diagnostic("ui-skill-icons", false, _ => ReadUiSkillIcons());

    public object CaptureUiBindPrompt()
        => Diagnostic("ui-bind-prompt", false, _ => ReadUiBindPrompt());

    /// <summary>
    /// Runs one private diagnostic on an attached session (and, when it reads the players, on the
    /// current area's ordered slots) as one payload; a failure becomes an error payload.
    /// </summary>
    private object Diagnostic(string kind, bool needsPlayers, Func<PlayerSlotResolution, object> read)
    {
        try
        {
            var (ready, error) = EnsureAttached();
            if (!ready)
                return error!;
            var slots = PlayerSlotResolution.Unresolved("not read");
            if (needsPlayers)
            {
                if (!EnsureAreaInstance())
                    return Error("IngameState resolved, but AreaInstance was not readable.", running: true);
                slots = ResolveNormalPlayerSlots(AreaEntityListReader.ReadEntities(_reader!, _areaInstance).Entities);
            }

            return new { kind, ok = true, observedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), process = ProcessDto.From(_process!), result = read(slots), readOnly = true };
        }
        catch (Exception ex)
        {
            return new { kind, ok = false, error = ex.Message, errorType = ex.GetType().Name, processId = _process?.ProcessId ?? _options.Pid, readOnly = true };
        }
    }

    /// <summary>
    /// Finds the UTF-16 text in private writable memory, the fields that point at it, the UI objects
    /// holding those fields (the nearest module-vtable object before each), and the strings every
    /// object of those classes holds at the same field, so rows of one list can be told apart.
    /// </summary>
    private InteractionPromptUiReport ScanPromptUiCandidates(string text)
    {
        var stopwatch = Stopwatch.StartNew();
        var stats = new MemoryScanStats();
        var pattern = Encoding.Unicode.GetBytes(text + "\0");
        var buffers = new HashSet<long>();
        foreach (var (address, bytes) in WritableChunks(0, long.MaxValue, stats))
            for (var at = bytes.AsSpan().IndexOf(pattern); at >= 0 && buffers.Count < 64; at = NextMatch(bytes, pattern, at))
                buffers.Add(address + at);

        var holders = new List<(long Slot, long Buffer)>();
        if (buffers.Count > 0)
            foreach (var (address, bytes) in WritableChunks(0, long.MaxValue, stats))
                for (var offset = (int)((8 - (address & 7)) & 7); offset + 8 <= bytes.Length && holders.Count < 256; offset += 8)
                    if (buffers.Contains(BitConverter.ToInt64(bytes, offset)))
                        holders.Add((address + offset, BitConverter.ToInt64(bytes, offset)));

        var candidates = new List<InteractionPromptUiCandidate>();
        foreach (var (slot, _) in holders)
        {
            FindNearestModuleOwner(slot, out var owner, out var ownerOffset, out var rva);
            if (owner != 0)
                candidates.Add(new InteractionPromptUiCandidate(Hex(owner), Hex((nint)slot), ownerOffset, rva, ["module-vtable-owner"], []));
        }

        // Objects of the candidates' classes: every slot in the scanned memory that starts with one
        // of their vtables, read at the same text field.
        var fields = candidates.Select(c => (Vtable: (long)_process!.BaseAddress + c.VtableRva, c.OwnerOffset)).Distinct().ToArray();
        var vtables = fields.Select(f => f.Vtable).ToHashSet();
        var related = new List<InteractionPromptRelatedText>();
        if (fields.Length > 0)
            foreach (var (address, bytes) in WritableChunks(0, long.MaxValue, stats))
                for (var offset = (int)((8 - (address & 7)) & 7); offset + 8 <= bytes.Length && related.Count < 512; offset += 8)
                    if (vtables.Contains(BitConverter.ToInt64(bytes, offset)))
                        foreach (var field in fields.Where(f => f.Vtable == BitConverter.ToInt64(bytes, offset)))
                        if (TryReadPointer((nint)(address + offset + field.OwnerOffset), out var textPointer) && TryReadUtf16(_reader!, textPointer, 64) is { Length: > 0 } rowText)
                            related.Add(new InteractionPromptRelatedText(Hex((nint)(address + offset)), field.OwnerOffset, rowText, Hex(textPointer), Hex((nint)field.Vtable), field.Vtable - _process!.BaseAddress));

        return new InteractionPromptUiReport(text, stats.Regions, stats.Bytes, stopwatch.ElapsedMilliseconds,
            buffers.Order().Select(b => Hex((nint)b)).ToArray(), holders.Select(h => Hex((nint)h.Slot)).ToArray(), candidates, [], [], related);
    }

    private static int NextMatch(byte[] bytes, byte[] pattern, int previous)
    {
        var next = bytes.AsSpan(previous + 2).IndexOf(pattern);
        return next < 0 ? -1 : previous + 2 + next;
    }

    /// <summary>Per row owner, the window from 4096 bytes before it; unreadable owners are left out.</summary>
    private Dictionary<long, byte[]> ReadCharacterSelectRowBytes(Dictionary<long, (int list, CharacterSelectCardDto card)> rows)
    {
        var windows = new Dictionary<long, byte[]>();
        foreach (var owner in rows.Keys)
            if (_reader!.TryReadBytesExact((nint)(owner - CharacterRowWindowBefore), CharacterRowWindowBytes, out var bytes))
                windows[owner] = bytes;
        return windows;
    }

    /// <summary>Adds every plausible pointer among the struct's fields to the watch's roots.</summary>
    private void AddStructPointers(long address, string label, int length, CharacterSelectStateWatch watch)
    {
        watch.reader = _reader;
        if (!_reader!.TryReadBytesPartial((nint)address, length, out var bytes, out _))
            return;
        for (var offset = 0; offset + 8 <= bytes.Length; offset += 8)
        {
            var pointer = BitConverter.ToInt64(bytes, offset);
            if (pointer.IsPlausibleUserPointer())
                watch.roots.TryAdd(pointer, $"{label} struct+0x{offset:X}");
        }
    }

    /// <summary>
    /// Readable strings reachable from a UI node's 320-byte window, directly or one pointer deeper,
    /// at most max of them.
    /// </summary>
    private IEnumerable<string> Strings(nint node, int max = 8)
    {
        var found = new List<string>();
        if (!_reader!.TryReadBytesPartial(node, 320, out var window, out _))
            return found;
        for (var offset = 0; offset + 8 <= window.Length && found.Count < max; offset += 8)
        {
            var pointer = BitConverter.ToInt64(window, offset);
            if (!pointer.IsPlausibleUserPointer())
                continue;
            if (TryReadUtf16At(_reader, (nint)pointer) is { } text)
                found.Add($"+0x{offset:X}:{text}");
            else if (_reader.TryReadBytesPartial((nint)pointer, 288, out var inner, out _))
                for (var innerOffset = 0; innerOffset + 8 <= inner.Length && found.Count < max; innerOffset += 8)
                    if (BitConverter.ToInt64(inner, innerOffset) is var deeper && deeper.IsPlausibleUserPointer() && TryReadUtf16At(_reader, (nint)deeper) is { } innerText)
                        found.Add($"+0x{offset:X}+0x{innerOffset:X}:{innerText}");
        }

        return found;
    }

    /// <summary>NUL-terminated UTF-16 of at most maxChars characters; null when nothing readable.</summary>
    private static string? TryReadUtf16(ProcessMemoryReader reader, nint address, int maxChars)
        => TerrainPlacementReader.TryReadUtf16(reader, address, maxChars);
}
