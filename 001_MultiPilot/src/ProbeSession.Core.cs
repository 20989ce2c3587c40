using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;
using TorraLix.Runtime;

/// <summary>
/// One read-only attachment to the game: the process, its reader and anchors, the current area,
/// and the per-area and per-capture state of every capture. Attaching is lazy: each public capture
/// starts with EnsureAttached, which checks the integrity pin before anything is opened.
/// </summary>
internal sealed partial class ProbeSession
{
    // Bind-slot discovery inside PlayerData: the number of (id, container) pairs in one bind-slot
    // run, the table of the 37 bind-slot inventory ids and the table of the 37 inventory-name
    // pointers (16 bytes into the window read before it), both before the owner field at +0x300.
    // Placeholders of this build.
    internal const int BindSlotFirstInventoryId = 13;
    internal const int BindSlotIdTableOffset = 0x100;
    internal const int InventoryByIdTableOffset = 0x1B0;

    private readonly ProbeOptions _options;
    private ProcessInfo? _process;
    private ProcessMemoryReader? _reader;
    private AnchorScanResult? _scan;
    private nint _ingameState;
    private string? _ingameStateSelection;
    private nint _areaInstance;
    // The live entity list the last IsUsableArea check read: once EnsureAreaInstance returns true,
    // the current area's list, so its caller need not walk the map again.
    private AreaEntityList? _usableAreaEntities;
    private ComponentIndexCache? _cache;
    private EntityPathCache? _pathCache;
    private long _interactionSequence;
    private OffsetCanaryReport? _interactionCanaries;

    // Ordered local players.
    private PlayerSlotResolution _normalSlots = PlayerSlotResolution.Unresolved("not resolved");
    private nint _normalAreaInstance;
    private long _lastNormalSlotFullResolutionAt;
    private readonly Dictionary<nint, string> _partyActorCharacterNames = new();

    // The strict inventory chain, reused while its area and player count hold and it revalidates.
    private StrictInventoryChainCandidate? _strictChain;
    private long _strictChainArea;
    private int _strictChainPlayerCount;

    // Radar discovery, per area.
    private nint _radarDiscoveryPrimedArea;
    private long _radarDiscoveryPlayerReadyAt;
    private int _radarDiscoveryPrimePass;
    private TerrainPlacementSnapshot? _lastTerrain;
    private long _lastTerrainReadAt;
    private readonly MonsterCastTracker _monsterTracker = new();
    private bool _ritualDetectedInArea;
    private readonly MapObjectiveCompletion _mapObjectiveCompletion = new();
    private readonly CompanionMonsterModifierReader _companionModifiers = new();
    private nint _dormantScanArea;
    private IReadOnlyList<nint> _dormantScanPointers = Array.Empty<nint>();
    private int _dormantScanIndex;
    private int _dormantScanPass;
    private int _dormantPrunedPass;
    private readonly Queue<nint> _dormantCandidatePointers = new();
    private readonly Dictionary<string, RadarEntityDto> _dormantRadarEntities = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RadarEntityDto> _zoneRadarEntities = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _dormantSeenThisPass = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _retiredTransientMonsterKeys = new(StringComparer.OrdinalIgnoreCase);
    private string _dormantScanStatus = "not started";
    private double _dormantMapReadMs;
    private long _dormantNextInitAt;
    private long _dormantNextRefreshAt;
    private readonly Dictionary<string, string> _transientMonsterOriginsByEntity = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TransientMonsterAwakeObservation> _transientMonsterAwake = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _retiredExpeditionSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _retiredAbyssPits = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _abyssCrackPoints = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _matchedAbyssOutcomes = new(StringComparer.OrdinalIgnoreCase);

    // UI-tree and actor watches.
    private List<(nint Node, string Path)>? _uiWatchNodes;
    private readonly Dictionary<nint, byte[]> _uiWatchBaseline = new();
    private readonly Dictionary<string, byte[]> _actorWatchBaseline = new();

    // Item cards: the allocator slabs (64 KiB), superblocks (4 MiB) and card vtables the full pass
    // proved, and the fast ground-card feed that reuses them.
    private nint _interactionItemCardArea;
    private readonly HashSet<long> _interactionItemCardAllocatorSlabs = new();
    private readonly HashSet<long> _interactionItemCardAllocatorSuperblocks = new();
    private readonly HashSet<long> _interactionItemCardValidatedVtableRvas = new();
    private Dictionary<long, InteractionPointerAlias> _fastItemCardAliases = new();
    private readonly HashSet<long> _fastItemCardHotSlabs = new();
    private int _fastItemCardColdSlabCursor;
    private nint _fastItemCardReadHandle;
    private long _fastItemCardHighFrequencyUntilAt;
    private long _fastItemCardLastAreaValidationAt;
    private long _fastItemCardLastAliasAttemptAt;
    private long _fastItemCardLastRawChangeAt;
    private long _fastItemCardLastEmitAt;
    private long _fastItemCardLastAliasSuccessAt;
    private long _fastItemCardLastAliasRefreshMs;
    private long _fastItemCardEntityListFailureStartedAt;
    private long _fastItemCardLastOrderValidationAt;
    private bool _fastItemCardOrderReliable;
    private string _fastItemCardOrderSource = "";
    private nint[] _fastItemCardOrderedPlayers = [];
    private string? _fastItemCardRawSignature;
    private string? _fastItemCardSignature;
    private string _fastItemCardAliasStatus = "";
    private int _fastItemCardRepeatFrames;
    private int _fastItemCardEntityListFailures;
    private readonly FastFailureEmissionGate _fastFailureEmissionGate = new();

    // Backpack UI selection and cursor.
    private readonly CurrentInventoryUiReader _currentInventoryUi = new();
    private IReadOnlyList<InventoryUiGrid> _currentInventoryGrids = [];
    private long _currentInventoryVtableRva;
    private readonly Dictionary<int, (long Card, long Entity, int X, int Y)> _currentInventorySelectedCards = new();
    private readonly Dictionary<int, InventorySelectionArrivalDto> _pairedInventoryArrivals = new();
    private InventorySelectionArrivalDto? _retainedInventorySelection;
    private bool _inventorySelectionEmissionPending;
    private bool _currentInventorySelectionActive;
    private bool _cursorFastHealthActive;
    private long _inventorySelectionLastEmitAt;
    private readonly CurrentInventoryCursorBinding _currentInventoryCursor = new();
    private readonly CurrentInventoryCursorBinding[] _pairedInventoryCursors = [new(), new()];
    private nint _cursorReadHandle;
    private CursorTracker? _cursorTracker;
    private CursorSeedInputState _cursorSeedInputState = new(0, 0, "no cursor seed received", 0, 0);
    private CursorExactSeed? _latestCursorSeed;
    private readonly CursorExactSeed?[] _pairedCursorSeeds = new CursorExactSeed?[2];
    private string? _cursorEmissionSignature;

    // The stdin seed reader: started once, its revision and its ignored-line counts.
    private int _cursorSeedReaderStarted;
    private long _cursorSeedRevision;
    private int _legacyCursorSeedCount;
    private int _invalidCursorSeedCount;

    public ProbeSession(ProbeOptions options) => _options = options;

    /// <summary>
    /// (true, null) once attached. Otherwise the integrity pin is checked first and nothing is
    /// opened unless it allows attaching; then the process, its reader, the anchor scan and the
    /// IngameState slot. Any failure leaves the session detached with an error payload.
    /// </summary>
    private (bool Ready, object? Error) EnsureAttached()
    {
        if (_reader is not null)
            return (true, null);
        if (RefuseAttach(IntegrityCheck.VerifyEmbedded()) is { } refused)
            return (false, refused);
        if (_options.Pid is not { } pid)
            return (false, Error("no process id: pass --pid N"));

        try
        {
            _process = ProcessInfo.FromProcessId(pid);
            _reader = ProcessMemoryReader.Attach(_process);
            _scan = AnchorScanRunner.Run(_process);
            var gameState = FindAnchor(_scan, "GameState")?.ResolvedPointer ?? 0;
            if (gameState == 0 || !_reader.TryReadPointer(gameState + IngameStateSlotOffset, out var ingameState))
            {
                Reset();
                return (false, Error("IngameState was not resolved."));
            }

            _ingameState = ingameState;
            _ingameStateSelection = $"GameState {Hex(gameState)} + 0x{IngameStateSlotOffset:X}"
                + (GameBuildOffsetOverrides.InGameStateOffsetFromGameState is null ? " (default slot)" : " (build override)");
            string? executable = null;
            try
            {
                using var process = Process.GetProcessById(pid);
                executable = process.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
            }

            _currentInventoryVtableRva = executable is null ? 0 : CurrentInventoryUiReader.ResolveVtable(executable);
            _cache = new ComponentIndexCache();
            _pathCache = new EntityPathCache();
            return (true, null);
        }
        catch (Exception ex)
        {
            Reset();
            return (false, Error(ex.Message));
        }
    }

    /// <summary>The refusal payload when the integrity pin does not allow attaching, else null.</summary>
    internal object? RefuseAttach(IntegrityCheck.Result integrity)
        => integrity.Allowed ? null : Error($"attach refused: integrity {integrity.Status}");

    /// <summary>
    /// Revalidates IngameState and its area on every call (callers throttle); a new area resets the
    /// per-area state. On true, _usableAreaEntities holds the area's live entity list.
    /// </summary>
    private bool EnsureAreaInstance()
    {
        if (!TrySelectValidatedFixedState(out var ingameState, out var area))
            return false;
        _ingameState = ingameState;
        AdoptAreaInstance(area);
        return true;
    }

    /// <summary>
    /// Drops the attachment so the next capture attaches again. The sequence and the failure gate
    /// survive; raw handles are dropped, not closed.
    /// </summary>
    private void Reset()
    {
        _reader?.Dispose();
        _reader = null;
        _process = null;
        _scan = null;
        _cursorTracker = null;
        _ingameState = 0;
        _areaInstance = 0;
        _cursorReadHandle = 0;
        _fastItemCardReadHandle = 0;
    }

    private object Error(string message, bool running = false)
        => new { ok = false, running, error = message, processId = _process?.ProcessId ?? _options.Pid, readOnly = true };

    internal static string Hex(nint value) => $"0x{(long)value:X}";

    private static long Address(string hex) => ParseHex(hex);

    /// <summary>Hex text with an optional 0x prefix; no plausibility test.</summary>
    private static bool TryParseHexPointer(string? text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var digits = text.AsSpan().Trim();
        if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            digits = digits[2..];
        return long.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }

    private static double Round(double value) => Math.Round(value, 2);

    private static double Distance(double ax, double ay, double bx, double by)
        => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    private static string ShortName(string? path) => path is null ? "" : path[(path.LastIndexOf('/') + 1)..];

    private bool TryReadPointer(nint address, out nint value) => TryReadPlausiblePointer(address, out value);

    private static ResolvedAnchor? FindAnchor(AnchorScanResult scan, string name)
        => scan.Anchors.FirstOrDefault(anchor => anchor.Name == name);

    /// <summary>An area whose live entity list reads; the list is kept in _usableAreaEntities.</summary>
    private bool IsUsableArea(nint area)
        => ((long)area).IsPlausibleUserPointer() && (_usableAreaEntities = AreaEntityListReader.ReadEntities(_reader!, area)).Success;

    private static bool IsCharacterPath(string? path)
        => path?.StartsWith(AreaEntityOffsets.CharacterPathPrefix, StringComparison.Ordinal) == true;

    private static bool IsSupportedStashPath(string? path)
        => path is not null && (path.Contains("/Stash", StringComparison.OrdinalIgnoreCase)
                                || path.Contains("StashSkins/", StringComparison.OrdinalIgnoreCase));

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out CameraClientRect rect);

    /// <summary>
    /// Starts the background reader of cursor-seed lines on stdin, once for the session's
    /// lifetime. Each line publishes the input state; an exact seed goes to the tracker and to its
    /// player's paired cursor.
    /// </summary>
    private void StartCursorSeedReader()
    {
        if (Interlocked.Exchange(ref _cursorSeedReaderStarted, 1) != 0)
            return;
        var thread = new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                var result = CursorExactSeedProtocol.Parse(line);
                var now = Environment.TickCount64;
                if (result is { Kind: CursorSeedLineKind.Exact, Exact: { } exact })
                {
                    var seed = new CursorExactSeed(exact.Player, exact.Inventory, exact.X, exact.Y, exact.Epoch, now, Interlocked.Increment(ref _cursorSeedRevision));
                    Interlocked.Exchange(ref _latestCursorSeed, seed);
                    Interlocked.Exchange(ref _pairedCursorSeeds[exact.Player - 1], seed);
                }
                else if (result.Kind == CursorSeedLineKind.LegacyUntrusted)
                    Interlocked.Increment(ref _legacyCursorSeedCount);
                else
                    Interlocked.Increment(ref _invalidCursorSeedCount);
                Volatile.Write(ref _cursorSeedInputState, new CursorSeedInputState(
                    Interlocked.Read(ref _cursorSeedRevision), now, result.Status, Volatile.Read(ref _legacyCursorSeedCount), Volatile.Read(ref _invalidCursorSeedCount)));
            }
        }) { IsBackground = true, Name = "cursor-seed-reader" };
        thread.Start();
    }

    /// <summary>The area whose map objectives are being followed; a new area starts over.</summary>
    private sealed class MapObjectiveCompletion
    {
        public nint Area { get; private set; }

        public void Reset(nint area) => Area = area;
    }
}
