/*
 * Holds the outcome of preparing a live sort. A successful session owns an attached memory reader,
 * an in-game state pointer, a sort plan, tab labels and three offset health reports. A failed
 * session carries only an error and an optional canary report. The constructor is private, so
 * instances come only from Succeeded and Failed. The health properties turn the reports into flags
 * and summary text, and RereadBackpack reuses the held reader until Dispose releases it.
 */
using TorraLix.Core.Scanning;
using TorraLix.Core.Sorting;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Validation;

namespace TorraLix.Runtime;

/// <summary>
/// Keeps an attached memory reader alive for the duration of a sort session.
/// </summary>
public sealed class InventorySortSession : IDisposable
{
    /// <summary>
    /// Null only in failed sessions. When set, it is owned by this session and released in Dispose.
    /// </summary>
    private readonly ProcessMemoryReader? _reader;
    private readonly IReadOnlyList<string> _tabLabels;
    private readonly InventorySortPlan? _plan;
    private readonly OffsetCanaryReport? _canaries;
    private readonly ServerInventoryOffsetHealthReport? _offsetHealth;
    private readonly OffsetSelfTestReport? _offsetSelfTest;
    private readonly nint _ingameState;
    private readonly bool _ok;
    private readonly string _error;

    private InventorySortSession(
        bool ok,
        string error,
        ProcessMemoryReader? reader,
        nint ingameState,
        InventorySortPlan? plan,
        IReadOnlyList<string> tabLabels,
        OffsetCanaryReport? canaries,
        ServerInventoryOffsetHealthReport? offsetHealth,
        OffsetSelfTestReport? offsetSelfTest)
    {
        _ok = ok;
        _error = error;
        _reader = reader;
        _ingameState = ingameState;
        _plan = plan;
        _tabLabels = tabLabels;
        _canaries = canaries;
        _offsetHealth = offsetHealth;
        _offsetSelfTest = offsetSelfTest;
    }

    public bool Ok => _ok;

    public string Error => _error;

    public InventorySortPlan? Plan => _plan;

    public IReadOnlyList<string> TabLabels => _tabLabels;

    public OffsetCanaryReport? Canaries => _canaries;

    public ServerInventoryOffsetHealthReport? OffsetHealth => _offsetHealth;

    public OffsetSelfTestReport? OffsetSelfTest => _offsetSelfTest;

    /// <summary>
    /// True only when a canary report exists and has at least one result, so a report with an empty
    /// result list counts as not scanned.
    /// </summary>
    public bool OffsetCanariesScanned => Canaries?.Results is { Count: > 0 };

    /// <summary>
    /// A missing canary report counts as unhealthy, while missing path health or self-test reports
    /// below count as healthy.
    /// </summary>
    public bool OffsetCanariesHealthy => Canaries?.AllValid ?? false;

    public string CanarySummary => Canaries?.Summary ?? ya.abq.LA();

    /// <summary>
    /// Scanned only when at least one metadata path was counted either way; 0 readable plus 0
    /// unreadable gives false.
    /// </summary>
    public bool MetadataPathsScanned =>
        OffsetHealth is { } health
        && health.ReadableMetadataPathCount + health.UnreadableMetadataPathCount > 0;

    public bool MetadataPathsHealthy => OffsetHealth?.MetadataPathsHealthy ?? true;

    /// <summary>
    /// Interleaves two fixed text pieces with the readable and unreadable counts; without a health
    /// report the ya.abq.La() text is used instead.
    /// </summary>
    public string PathHealthSummary =>
        OffsetHealth is { } health
            ? $"{ya.abq.LB()}{health.ReadableMetadataPathCount}{ya.abq.Lb()}{health.UnreadableMetadataPathCount}"
            : ya.abq.La();

    public bool OffsetSelfTestHealthy => OffsetSelfTest?.Healthy ?? true;

    public string SelfTestSummary => OffsetSelfTest?.Summary ?? ya.abq.LC();

    /// <summary>Live backpack entries for the open session analysis before execute.</summary>
    public IReadOnlyList<KeywordScanItem>? RereadBackpack()
    {
        // Failed sessions have no reader and a zero state pointer, so they return an empty list
        // rather than null.
        if (_reader is null || _ingameState == nint.Zero)
        {
            return Array.Empty<KeywordScanItem>();
        }

        // Reads inventory id 1 through the session's still-attached reader, giving a fresh
        // snapshot rather than the one the plan was built from.
        var snapshot = ServerInventoryReader.TryReadInventoryById(
            _reader,
            _ingameState,
            1);
        if (snapshot is not null)
        {
            return LiveInventorySortScanner.ProjectItems(snapshot.Items, null, nint.Zero, nint.Zero);
        }

        // An unreadable snapshot also falls back to an empty list.
        return Array.Empty<KeywordScanItem>();
    }

    public void Dispose()
    {
        _reader?.Dispose();
    }

    /// <summary>
    /// The session takes ownership of the reader, and Error is set to the ya.abq.an() text.
    /// </summary>
    public static InventorySortSession Succeeded(
        ProcessInfo process,
        ProcessMemoryReader reader,
        nint ingameState,
        InventorySortPlan plan,
        IReadOnlyList<string> tabLabels,
        OffsetCanaryReport canaries,
        ServerInventoryOffsetHealthReport offsetHealth,
        OffsetSelfTestReport offsetSelfTest)
    {
        return new InventorySortSession(
            true,
            ya.abq.an(),
            reader,
            ingameState,
            plan,
            tabLabels,
            canaries,
            offsetHealth,
            offsetSelfTest);
    }

    /// <summary>
    /// No reader, plan, path health or self-test is kept; canaries are passed only when a scan got
    /// far enough to read them.
    /// </summary>
    public static InventorySortSession Failed(
        ProcessInfo process,
        string error,
        OffsetCanaryReport? canaries = null)
    {
        return new InventorySortSession(
            false,
            error,
            null,
            nint.Zero,
            null,
            Array.Empty<string>(),
            canaries,
            null,
            null);
    }
}
