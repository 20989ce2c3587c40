/*
 * Reads the rolled modifier ids of Magic and Rare monsters from process memory under a per-frame
 * budget, caching each result by entity address and identity. BeginFrame must run once per frame
 * before any Read. It advances the frame counter and refills the budget, clears all state when the
 * area changes, and drops entries for addresses that are no longer live. Read follows the
 * component's rarity field to a begin/last/end vector of fixed-stride elements, each pointing to a
 * record whose first field points at a null-terminated UTF-16 id. Repeated failures across many
 * entities trigger a once-per-frame scan of nearby offsets, whose findings only feed Diagnostic.
 */
using System.Text;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

/// <summary>
/// Pairs an entity id with its path so that a reused address can be told apart from the entity read
/// there before.
/// </summary>
internal readonly record struct CompanionMonsterEntityIdentity(uint EntityId, string Path);

/// <summary>
/// Reads the standard entity property object's current modifier vector only for Magic or Rare
/// monsters. The exact object and vector offsets are candidates, not established by this laptop.
/// </summary>
internal sealed class CompanionMonsterModifierReader
{
    internal const int ObjectMagicPropertiesRarityOffset = 0x148;
    internal const int RolledModsVectorOffset = 0x168;
    internal const int ModElementStride = 0x40;
    internal const int ModRecordPointerOffset = 0x28;
    internal const int ModIdPointerOffset = 0x00;
    internal const int MaximumModifierCount = 64;
    internal const int MaximumModifierIdCharacters = 64;
    internal const int UncachedReadsPerFrame = 16;
    private const int ConsistentFailureThreshold = 8;
    private const int FailedReadRetryFrames = 3;

    /// <summary>
    /// Holds successful reads keyed by address and identity. It starts over with each area and is
    /// pruned to live addresses every frame.
    /// </summary>
    private readonly CompanionMonsterModifierCache _cache = new();
    // Failed slots may be recycled for different entities. Retry their exact identity periodically
    // instead of permanently hiding the structural layout for the remainder of a name-list session.
    private readonly Dictionary<long, FailedReadRetry> _retryAfterFrame = new();
    /// <summary>
    /// Distinct addresses whose read failed in this area. Its size gates candidate probing and the
    /// diagnostic status.
    /// </summary>
    private readonly HashSet<long> _structurallyFailedRareSpawns = new();
    /// <summary>
    /// Offsets other than the main vector offset that yielded readable ids, each reported once per
    /// area.
    /// </summary>
    private readonly List<CompanionMonsterModifierCandidateOffset> _candidateOffsets = new();
    private long _areaIdentity;
    private int _frame;
    /// <summary>
    /// Uncached reads still allowed this frame. After Reset it is zero, so every uncached Read is
    /// skipped until the next BeginFrame.
    /// </summary>
    private int _remainingBudget;
    private int _structuralSuccesses;
    private int _nonEmptySuccesses;
    private int _invalidReads;
    private bool _candidateProbeUsedThisFrame;

    /// <summary>
    /// Frame is the first frame on which this identity may be read again.
    /// </summary>
    private readonly record struct FailedReadRetry(CompanionMonsterEntityIdentity Identity, int Frame);

    public void BeginFrame(nint areaIdentity, IEnumerable<nint> liveEntityAddresses)
    {
        long identity = areaIdentity.ToInt64();
        // A new area invalidates every address, so the cache, retry waits, failure counts and
        // candidate findings all start over.
        if (_areaIdentity != identity)
        {
            _areaIdentity = identity;
            _cache.BeginArea(identity);
            _retryAfterFrame.Clear();
            _structurallyFailedRareSpawns.Clear();
            _candidateOffsets.Clear();
            _structuralSuccesses = _nonEmptySuccesses = _invalidReads = 0;
        }

        _frame++;
        _remainingBudget = UncachedReadsPerFrame;
        _candidateProbeUsedThisFrame = false;
        // Zero addresses are ignored. The remaining set decides which cached and retry entries
        // survive.
        var live = liveEntityAddresses
            .Where(address => address != 0)
            .Select(address => address.ToInt64())
            .ToHashSet();
        _cache.RetainPresent(live);
        // Keys are copied to an array because removing entries while enumerating the dictionary's
        // key collection would throw.
        foreach (long address in _retryAfterFrame.Keys.Where(address => !live.Contains(address)).ToArray())
            _retryAfterFrame.Remove(address);
    }

    public CompanionMonsterModifierScannerDiagnostic Diagnostic()
    {
        // Statuses are ranked: any id seen beats a valid but empty vector, which beats eight or
        // more failing entities.
        string status = _nonEmptySuccesses > 0
            ? "live modifier IDs observed at +0x168"
            : _structuralSuccesses > 0
                ? "structurally valid +0x168 vector observed; no modifier IDs yet"
                : _structurallyFailedRareSpawns.Count >= 8
                    ? "+0x168 failed consistently on multiple Magic/Rare entities; diagnostic candidates only"
                : "+0x168 not yet live-validated";
        return new CompanionMonsterModifierScannerDiagnostic(
            $"0x{_areaIdentity:X}",
            $"0x{RolledModsVectorOffset:X}",
            UncachedReadsPerFrame,
            _remainingBudget,
            _cache.Count,
            _structuralSuccesses,
            _nonEmptySuccesses,
            _invalidReads,
            status,
            _candidateOffsets.ToArray());
    }

    public void Reset()
    {
        _areaIdentity = 0;
        _frame = 0;
        _remainingBudget = 0;
        _cache.Reset();
        _retryAfterFrame.Clear();
        _structurallyFailedRareSpawns.Clear();
        _candidateOffsets.Clear();
        _structuralSuccesses = _nonEmptySuccesses = _invalidReads = 0;
    }

    /// <summary>
    /// The modifier ids of a Magic or Rare entity, read from its object-magic-properties component.
    /// A cached read of the same identity is reused; at most UncachedReadsPerFrame reads a frame go
    /// to memory, and a failed address waits for its retry frame unless its slot now holds another
    /// identity. The component must hold the same rarity at +0x148 before its +0x168 vector is read.
    /// </summary>
    public CompanionMonsterModifierReadResult Read(ProcessMemoryReader reader, nint entity,
        CompanionMonsterEntityIdentity identity, EntityRarity rarity, nint component)
    {
        long address = entity.ToInt64();
        if (rarity is not (EntityRarity.Magic or EntityRarity.Rare))
            return Skipped("only Magic or Rare entities are read");
        // A hit comes back as a copy marked Cached and spends no budget.
        if (_cache.TryGet(address, identity, out var cached))
            return cached with { Cached = true };
        // A different identity at the same address skips the wait. For example, a failure on frame
        // 10 blocks frames 11 and 12 and allows frame 13.
        if (_retryAfterFrame.TryGetValue(address, out var retry) && retry.Identity == identity && _frame < retry.Frame)
            return Skipped($"failed read waits for frame {retry.Frame}");
        if (_remainingBudget <= 0)
            return Skipped("uncached read budget spent for this frame");
        // Budget is spent before any memory access, so failed reads count against it too.
        _remainingBudget--;
        // The old wait is dropped, and any failure below records a fresh one.
        _retryAfterFrame.Remove(address);

        // A missing component fails without probing other offsets.
        if (component == 0)
            return Failed(address, identity, rarity, "object magic properties component was not resolved");
        if (!reader.TryRead(component + ObjectMagicPropertiesRarityOffset, out int componentRarity) || componentRarity != (int)rarity)
            return FailedAndProbe("component rarity at +0x148 did not match");
        nint vectorAddress = component + RolledModsVectorOffset;
        if (!TryReadVectorHeader(reader, vectorAddress, out CompanionMonsterModifierVectorHeader header, out string failure))
            return FailedAndProbe(failure, vectorAddress);

        var ids = new List<string>();
        // An element whose record pointer, id pointer or text is unreadable is skipped on its own,
        // without failing the whole read.
        for (int index = 0; index < header.Count; index++)
        {
            nint element = (nint)(header.First + (index * ModElementStride));
            if (TryReadPackedAddress(reader, element + ModRecordPointerOffset, out nint record)
                && TryReadPackedAddress(reader, record + ModIdPointerOffset, out nint textBuffer)
                && TryReadModifierId(reader, textBuffer, out string id))
                ids.Add(id);
        }
        IReadOnlyList<string> modifierIds = DeduplicateValidIds(ids);
        // A readable header counts as a success even when no id survives, and that empty result is
        // cached like any other.
        _structuralSuccesses++;
        if (modifierIds.Count > 0) _nonEmptySuccesses++;
        var result = new CompanionMonsterModifierReadResult(true, rarity, modifierIds, component, vectorAddress, header, false,
            modifierIds.Count > 0 ? $"{modifierIds.Count} modifier ids at +0x{RolledModsVectorOffset:X}" : "modifier vector holds no ids");
        _cache.Store(address, identity, result);
        return result;

        // Skips change no counters and leave no retry wait, so the entity is tried again on a
        // later call.
        CompanionMonsterModifierReadResult Skipped(string status) =>
            new(false, null, Array.Empty<string>(), component, 0, null, false, status);

        CompanionMonsterModifierReadResult FailedAndProbe(string status, nint vector = 0)
        {
            var failed = Failed(address, identity, rarity, status, component, vector);
            if (ShouldProbeCandidates(rarity)) ProbeCandidateOffsets(reader, component);
            return failed;
        }
    }

    /// <summary>
    /// An empty vector, with Last and End equal to First, is valid with count 0. Last and End are
    /// checked for plausibility only when they lie beyond First. For example, Last = First + 0x80
    /// gives two 0x40-byte elements, and more than 64 elements are refused.
    /// </summary>
    internal static bool TryValidateVectorHeader(long first, long last, long end,
        out int count, out string failure)
    {
        count = 0;
        failure = string.Empty;
        if (!ProcessMemoryReaderExtensions.IsPlausibleUserPointer(first)) { failure = "First is null or implausible"; return false; }
        if (last < first) { failure = "Last precedes First"; return false; }
        if (end < last) { failure = "End precedes Last"; return false; }
        if ((last > first && !ProcessMemoryReaderExtensions.IsPlausibleUserPointer(last)) ||
            (end > first && !ProcessMemoryReaderExtensions.IsPlausibleUserPointer(end)))
        { failure = "Last or End is implausible"; return false; }
        long byteLength = last - first;
        if (byteLength % ModElementStride != 0)
        { failure = $"(Last - First) is not divisible by 0x{ModElementStride:X}"; return false; }
        long elements = byteLength / ModElementStride;
        if (elements is < 0 or > MaximumModifierCount)
        { failure = $"element count {elements} exceeds defensive maximum {MaximumModifierCount}"; return false; }
        count = (int)elements;
        return true;
    }

    /// <summary>
    /// Accepts 3 to 64 ASCII letters, digits or underscores that include at least one letter, so
    /// "a_1" passes and "123" does not.
    /// </summary>
    internal static bool IsPlausibleModifierId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length is < 3 or > MaximumModifierIdCharacters) return false;
        bool sawLetter = false;
        foreach (char character in value)
        {
            bool isLetter = character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
            if (isLetter) { sawLetter = true; continue; }
            if (character is >= '0' and <= '9' or '_') continue;
            return false;
        }
        return sawLetter;
    }

    /// <summary>
    /// Invalid ids are dropped and the rest made unique and sorted ordinally, so the result does
    /// not depend on the element order in memory.
    /// </summary>
    internal static IReadOnlyList<string> DeduplicateValidIds(IEnumerable<string> values) =>
        values.Where(IsPlausibleModifierId).Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal).ToArray();

    private CompanionMonsterModifierReadResult Failed(
        long address,
        CompanionMonsterEntityIdentity identity,
        EntityRarity rarity,
        string status,
        nint component = 0,
        nint vectorAddress = 0,
        CompanionMonsterModifierVectorHeader? header = null)
    {
        _invalidReads++;
        // The address may be read again three frames later, or sooner if it then holds another
        // identity.
        _retryAfterFrame[address] = new FailedReadRetry(identity, _frame + 3);
        if (rarity is EntityRarity.Magic or EntityRarity.Rare) _structurallyFailedRareSpawns.Add(address);
        return new CompanionMonsterModifierReadResult(false, null, Array.Empty<string>(), component,
            vectorAddress, header, false, status);
    }

    /// <summary>
    /// Probing starts only once ConsistentFailureThreshold distinct addresses have failed in this
    /// area, and it runs at most once per frame.
    /// </summary>
    private bool ShouldProbeCandidates(EntityRarity rarity) =>
        !_candidateProbeUsedThisFrame &&
        _structurallyFailedRareSpawns.Count >= ConsistentFailureThreshold &&
        rarity is EntityRarity.Magic or EntityRarity.Rare;

    private void ProbeCandidateOffsets(ProcessMemoryReader reader, nint component)
    {
        _candidateProbeUsedThisFrame = true;
        // Scans every 8-byte step from 0x80 to 0x240 except the main offset. A candidate must hold
        // 1 to 16 elements, and up to its first three elements must all yield ids.
        for (int candidateOffset = 0x80; candidateOffset <= 0x240; candidateOffset += 8)
        {
            if (candidateOffset == RolledModsVectorOffset) continue;
            nint candidateVector = component + candidateOffset;
            if (!TryReadVectorHeader(reader, candidateVector, out CompanionMonsterModifierVectorHeader candidateHeader, out _)
                || candidateHeader.Count is < 1 or > UncachedReadsPerFrame)
                continue;
            var ids = new List<string>();
            bool plausible = true;
            for (int index = 0; index < Math.Min(candidateHeader.Count, 3); index++)
            {
                nint element = (nint)(candidateHeader.First + (index * ModElementStride));
                if (!TryReadPackedAddress(reader, element + ModRecordPointerOffset, out nint record)
                    || !TryReadPackedAddress(reader, record + ModIdPointerOffset, out nint textBuffer)
                    || !TryReadModifierId(reader, textBuffer, out string id))
                {
                    plausible = false;
                    break;
                }
                ids.Add(id);
            }
            if (!plausible || ids.Count == 0) continue;
            var candidate = new CompanionMonsterModifierCandidateOffset(
                $"0x{candidateOffset:X}", candidateHeader.Count, ids.Distinct(StringComparer.Ordinal).ToArray());
            // Offsets are compared by their text, so the first finding for an offset is kept and
            // later ones are ignored.
            if (_candidateOffsets.All(existing => existing.Offset != candidate.Offset))
                _candidateOffsets.Add(candidate);
        }
    }

    private static bool TryReadVectorHeader(ProcessMemoryReader reader, nint vectorAddress,
        out CompanionMonsterModifierVectorHeader header, out string failure)
    {
        header = default;
        // A partial read shorter than the 24-byte header counts as unreadable.
        if (!reader.TryReadBytesPartial(vectorAddress, 24, out byte[] bytes, out _) ||
            bytes.Length < 24)
        { failure = "0x18-byte vector header was unreadable"; return false; }

        long first = BitConverter.ToInt64(bytes, 0);
        long last = BitConverter.ToInt64(bytes, 8);
        long end = BitConverter.ToInt64(bytes, 16);
        if (!TryValidateVectorHeader(first, last, end, out int count, out failure)) return false;
        header = new CompanionMonsterModifierVectorHeader(first, last, end, count);
        return true;
    }

    private static bool TryReadPackedAddress(ProcessMemoryReader reader, nint address, out nint value)
    {
        value = default;
        if (!reader.TryRead(address, out long packed) || !IsPlausiblePackedAddress(packed)) return false;
        value = (nint)packed;
        return true;
    }

    /// <summary>
    /// An inclusive range that rejects null and values below 0x10000, as well as anything above
    /// 0x7FFF_FFFF_FFFF.
    /// </summary>
    internal static bool IsPlausiblePackedAddress(long value) =>
        value >= 0x1_0000 && value <= 0x00007FFF_FFFFFFFF;

    private static bool TryReadModifierId(ProcessMemoryReader reader, nint address, out string value)
    {
        value = string.Empty;
        // 130 bytes hold 64 UTF-16 characters plus the terminator, and at least 8 bytes must come
        // back.
        const int maxReadBytes = 130;
        if (!reader.TryReadBytesPartial(address, maxReadBytes, out byte[] bytes, out _) || bytes.Length < 8) return false;
        int length = 0;
        bool terminated = false;
        // The terminator must appear within the first 65 code units actually read, right after at
        // most 64 characters.
        for (; length <= MaximumModifierIdCharacters && (length * 2) + 1 < bytes.Length; length++)
        {
            // The loop condition keeps both bytes of each code unit inside what was read. For
            // "abc", the zero unit at index 3 gives a length of 3.
            ushort code = BitConverter.ToUInt16(bytes, length * 2);
            if (code == 0) { terminated = true; break; }
        }
        if (!terminated || length is < 3 or > MaximumModifierIdCharacters) return false;
        value = Encoding.Unicode.GetString(bytes, 0, length * 2);
        return IsPlausibleModifierId(value);
    }
}
