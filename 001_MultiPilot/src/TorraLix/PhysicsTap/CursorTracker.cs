using System.Diagnostics;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;

namespace TorraLix.PhysicsTap;

/// <summary>
/// Finds and follows the backpack cursor named by exact seeds. Seeds and tracked addresses share
/// the user-pointer bounds of the memory reader.
/// </summary>
/// <remarks>
/// The cursor lives in the backpack grid node, laid out as CurrentInventoryUiReader reads it: the
/// node's own address at +8, its size at +136, PlayerData at +792 (whose +768 is the player
/// entity), the selected card at +848, the cell at +856/+860 mirrored at +864/+868, the focus byte
/// at +992 and the inventory at +1784. A seed whose player or inventory has no candidate starts a
/// scan in the background: first at the page offset of the last locked node, if any, then, when
/// that finds nothing, over every private writable region. Candidates are nodes holding the seed's
/// inventory at the seed's cell. Each later seed drops the candidates whose cell differs, and the
/// last candidate locks by the rule of CurrentInventoryCursorBinding: two seeds at two cells.
/// </remarks>
public sealed class CursorTracker
{
    private const int SelfOffset = 8, SizeOffset = 136, PlayerDataOffset = 792, SelectedOffset = 848,
        MirrorOffset = 864, FocusOffset = 992, InventoryOffset = 1784, GridBytes = 1792, PlayerEntityOffset = 768;
    private const long ScanStart = 0x10000, ScanEnd = 0x7FF0_0000_0000, LargeRegionBytes = 1L << 30, PageBytes = 0x1000;
    private const int ChunkBytes = 1 << 20;
    private const uint MemPrivate = 0x20000, WritableProtection = 0xCC;

    private readonly nint _handle;
    private readonly object _gate = new();
    private List<(long Node, CurrentInventoryCursorBinding Binding)> _candidates = [];
    private CursorExactSeed? _identity, _pending, _lastSeed;
    private long? _pageOffset;
    private bool _scanning;
    private CursorTrackerSnapshot _statistics = new("", false, false, null, null, false, null, null, null, null, null, null, null, null,
        0, 0, false, 0, 0, 0, 0, 0, 0, "n/a", "no scan yet", 0, 0, 0, 0, false, null, null);

    public CursorTracker(nint readHandle) => _handle = readHandle;

    public static bool IsPlausiblePointer(long value) => value.IsPlausibleUserPointer();

    public void ObserveExact(CursorExactSeed seed)
    {
        if (!seed.IsValid)
            return;
        lock (_gate)
        {
            _pending = _lastSeed = seed;
            StartScanIfNeeded();
        }
    }

    public CursorTrackerSnapshot Snapshot()
    {
        lock (_gate)
        {
            StartScanIfNeeded();
            if (_scanning)
                return Idle("scanning for the backpack cursor", 0);
            var seed = _pending;
            _pending = null;
            var kept = new List<(long Node, CurrentInventoryCursorBinding Binding)>();
            CursorTrackerSnapshot? last = null;
            foreach (var candidate in _candidates)
            {
                // A node that no longer reads as the grid, or whose cell differs from a new seed, is dropped.
                var grid = _identity is null ? null : ReadGrid(candidate.Node, _identity);
                if (grid is null || seed is not null && (grid.X, grid.Y) != (seed.X, seed.Y))
                    continue;
                kept.Add(candidate);
                last = candidate.Binding.Snapshot([grid], seed);
            }
            _candidates = kept;
            if (kept.Count != 1 || last is null)
                return Idle(kept.Count == 0 ? "no cursor candidate; waiting for an exact seed" : $"{kept.Count} cursor candidates; waiting for a seed at another cell", kept.Count);
            if (last.Locked)
                _pageOffset = kept[0].Node % PageBytes;
            return Followed(last);
        }
    }

    private void StartScanIfNeeded()
    {
        if (_scanning || _pending is not { } seed ||
            _candidates.Count > 0 && _identity is { } current && current.Player == seed.Player && current.Inventory == seed.Inventory)
            return;
        _pending = null;
        _candidates = [];
        _identity = seed;
        _scanning = true;
        long? pageOffset = _pageOffset;
        Task.Run(() => Scan(seed, pageOffset));
    }

    /// <summary>
    /// Runs off the caller's thread; the candidates and statistics are published when it ends.
    /// </summary>
    private void Scan(CursorExactSeed seed, long? pageOffset)
    {
        var found = new List<(long Node, CurrentInventoryCursorBinding Binding)>();
        var statistics = _statistics;
        try
        {
            var readable = NativeProcessMemory.EnumerateReadableRegions(_handle, ScanStart, ScanEnd);
            var regions = readable.Where(r => r.Type == MemPrivate && (r.Protect & WritableProtection) != 0).ToList();
            var word = new byte[8];
            var clock = Stopwatch.StartNew();
            if (pageOffset is { } offset)
            {
                long addresses = 0;
                int failures = 0;
                foreach (var region in regions)
                    for (long node = region.BaseAddress + offset; node + GridBytes <= region.EndAddress; node += PageBytes)
                    {
                        addresses++;
                        if (!NativeProcessMemory.TryRead(_handle, node + InventoryOffset, word, out _)) failures++;
                        else if (BitConverter.ToInt64(word) == seed.Inventory) AddCandidate(found, node, seed);
                    }
                statistics = statistics with { LastPageOffsetScanMs = clock.ElapsedMilliseconds, LastPageOffsetAddresses = addresses,
                    LastPageOffsetCandidates = found.Count, LastPageOffsetReadFailures = failures };
            }
            if (found.Count == 0)
            {
                clock.Restart();
                int visited = 0, failures = 0, skipped = 0;
                long bytes = 0;
                var chunk = new byte[ChunkBytes];
                foreach (var region in regions)
                {
                    if ((long)region.RegionSize > LargeRegionBytes) { skipped++; continue; }
                    visited++;
                    for (long at = region.BaseAddress; at < region.EndAddress; at += ChunkBytes)
                    {
                        var buffer = region.EndAddress - at < ChunkBytes ? new byte[region.EndAddress - at] : chunk;
                        if (!NativeProcessMemory.TryRead(_handle, at, buffer, out int read)) failures++;
                        bytes += read;
                        for (int i = 0; i + 8 <= read; i += 8)
                            if (BitConverter.ToInt64(buffer, i) == seed.Inventory && at + i - InventoryOffset >= ScanStart)
                                AddCandidate(found, at + i - InventoryOffset, seed);
                    }
                }
                statistics = statistics with { LastScanMs = clock.ElapsedMilliseconds, LastScanRegions = readable.Count,
                    LastScanVisitedRegions = visited, LastScanBytes = bytes, LastScanReadFailures = failures,
                    LastScanSkippedLargeRegions = skipped, LastScanRange = $"0x{ScanStart:X}-0x{ScanEnd:X}",
                    LastScanStatus = $"{found.Count} candidates for P{seed.Player} inventory 0x{seed.Inventory:X}" };
            }
        }
        catch (Exception ex)
        {
            statistics = statistics with { LastScanStatus = $"scan failed: {ex.Message}" };
        }
        lock (_gate)
        {
            _candidates = found;
            _statistics = statistics;
            _scanning = false;
        }
    }

    /// <summary>
    /// The seed that started the scan is each candidate's first confirmation.
    /// </summary>
    private void AddCandidate(List<(long Node, CurrentInventoryCursorBinding Binding)> found, long node, CursorExactSeed seed)
    {
        if (ReadGrid(node, seed) is not { } grid || (grid.X, grid.Y) != (seed.X, seed.Y))
            return;
        var binding = new CurrentInventoryCursorBinding();
        binding.Snapshot([grid], seed);
        found.Add((node, binding));
    }

    /// <summary>
    /// The grid node at the address, as the seed's player sees it, or null when any field fails.
    /// </summary>
    private InventoryUiGrid? ReadGrid(long node, CursorExactSeed seed)
    {
        var b = new byte[GridBytes];
        if (!NativeProcessMemory.TryRead(_handle, node, b, out _))
            return null;
        long Q(int offset) => BitConverter.ToInt64(b, offset);
        int x = BitConverter.ToInt32(b, CurrentInventoryCursorBinding.CursorCellOffset), y = BitConverter.ToInt32(b, CurrentInventoryCursorBinding.CursorCellOffset + 4);
        if (Q(SelfOffset) != node || Q(SizeOffset) < GridBytes || Q(InventoryOffset) != seed.Inventory || x is < 0 or > 11 || y is < 0 or > 4 ||
            BitConverter.ToInt32(b, MirrorOffset) != x || BitConverter.ToInt32(b, MirrorOffset + 4) != y || b[FocusOffset] > 1)
            return null;
        long playerData = Q(PlayerDataOffset), playerEntity = 0;
        var word = new byte[8];
        if (playerData.IsPlausibleUserPointer() && NativeProcessMemory.TryRead(_handle, playerData + PlayerEntityOffset, word, out _) &&
            BitConverter.ToInt64(word).IsPlausibleUserPointer())
            playerEntity = BitConverter.ToInt64(word);
        return new InventoryUiGrid(node, Q(SelectedOffset), new InventoryUiOwner(seed.Player, playerData, playerEntity, seed.Inventory, []), x, y, [])
            { BackpackFocused = b[FocusOffset] == 1 };
    }

    /// <summary>
    /// A snapshot without a followed grid: the scan statistics and the last seed.
    /// </summary>
    private CursorTrackerSnapshot Idle(string status, int candidates) => _statistics with
    {
        Status = status, Player = candidates > 0 ? _identity?.Player : null, Inventory = candidates > 0 ? _identity?.Inventory : null,
        Epoch = _lastSeed?.Epoch, SeedX = _lastSeed?.X, SeedY = _lastSeed?.Y, SeedAcceptedTickMs = _lastSeed?.AcceptedTickMs,
        SeedRevision = _lastSeed?.Revision ?? 0, CandidateCount = candidates, Scanning = _scanning,
    };

    private CursorTrackerSnapshot Followed(CursorTrackerSnapshot snapshot) => snapshot with
    {
        CandidateCount = 1, OwnershipJoined = snapshot.PlayerEntity > 0,
        LastScanMs = _statistics.LastScanMs, LastScanRegions = _statistics.LastScanRegions,
        LastScanVisitedRegions = _statistics.LastScanVisitedRegions, LastScanBytes = _statistics.LastScanBytes,
        LastScanReadFailures = _statistics.LastScanReadFailures, LastScanSkippedLargeRegions = _statistics.LastScanSkippedLargeRegions,
        LastScanRange = _statistics.LastScanRange, LastScanStatus = _statistics.LastScanStatus,
        LastPageOffsetScanMs = _statistics.LastPageOffsetScanMs, LastPageOffsetAddresses = _statistics.LastPageOffsetAddresses,
        LastPageOffsetCandidates = _statistics.LastPageOffsetCandidates, LastPageOffsetReadFailures = _statistics.LastPageOffsetReadFailures,
    };
}
