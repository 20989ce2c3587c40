using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Entity rarity as the object-magic-properties component stores it (0 to 3).
/// </summary>
internal enum EntityRarity
{
    Normal,
    Magic,
    Rare,
    Unique,
}

/// <summary>
/// A validated std::vector header of 0x40-byte modifier elements; Count = (Last - First) / 0x40.
/// </summary>
internal readonly record struct CompanionMonsterModifierVectorHeader(long First, long Last, long End, int Count);

/// <summary>
/// A component offset other than +0x168 whose vector held readable modifier ids.
/// </summary>
internal sealed record CompanionMonsterModifierCandidateOffset(string Offset, int Count, string[] Ids);

internal sealed record CompanionMonsterModifierScannerDiagnostic(
    string Area,
    string VectorOffset,
    int ReadsPerFrame,
    int RemainingBudget,
    int Cached,
    int StructuralSuccesses,
    int NonEmptySuccesses,
    int InvalidReads,
    string Status,
    CompanionMonsterModifierCandidateOffset[] CandidateOffsets);

/// <summary>
/// One modifier read. ComponentRarity is the rarity the component itself holds (null when the read
/// failed); Cached is true when the result came from the cache. Component and VectorAddress are
/// addresses and go out as hex before they reach a payload.
/// </summary>
internal sealed record CompanionMonsterModifierReadResult(
    bool Success,
    EntityRarity? ComponentRarity,
    IReadOnlyList<string> ModifierIds,
    nint Component,
    nint VectorAddress,
    CompanionMonsterModifierVectorHeader? Header,
    bool Cached,
    string Status);

/// <summary>
/// Successful modifier reads per entity address within one area. A hit needs the same identity, so
/// a recycled address is read again.
/// </summary>
internal sealed class CompanionMonsterModifierCache
{
    private readonly Dictionary<long, (CompanionMonsterEntityIdentity Identity, CompanionMonsterModifierReadResult Result)> _entries = new();
    private long _area;

    public int Count => _entries.Count;

    public void BeginArea(long area)
    {
        if (_area == area) return;
        _area = area;
        _entries.Clear();
    }

    public void RetainPresent(HashSet<long> liveAddresses)
    {
        foreach (long address in _entries.Keys.Where(address => !liveAddresses.Contains(address)).ToArray())
            _entries.Remove(address);
    }

    public void Reset()
    {
        _area = 0;
        _entries.Clear();
    }

    public bool TryGet(long address, CompanionMonsterEntityIdentity identity, [NotNullWhen(true)] out CompanionMonsterModifierReadResult? result)
    {
        result = _entries.TryGetValue(address, out var entry) && entry.Identity == identity ? entry.Result : null;
        return result is not null;
    }

    public void Store(long address, CompanionMonsterEntityIdentity identity, CompanionMonsterModifierReadResult result)
        => _entries[address] = (identity, result);
}
