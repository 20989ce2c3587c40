/*
 * Scans a running game process for stash contents. It resolves named anchors, attaches a memory
 * reader, checks the offset canaries, reads stash tab labels, reads the server inventory and
 * builds a keyword scan result. A missing inventory anchor, untrusted canaries or an unreadable
 * inventory each end the scan with a failed result. That result keeps the anchor summary and, once
 * canaries were read, the canary report. Tab labels may come from two sources, and helper methods
 * choose between them by a score favouring more tabs, named tabs and a known visible index.
 */
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;

namespace TorraLix.Runtime;

public static class LiveStashScanner
{
    public static LiveStashScanResult Scan(ProcessInfo process, LiveStashScanOptions options)
    {
        var anchors = AnchorScanRunner.Run(process);
        // An anchor that is not found resolves to zero. Only the inventory anchor is required; the
        // stash anchor is optional.
        var inventoryAnchor = anchors.Anchors.FirstOrDefault(anchor => anchor.Name == ya.abq.XY())?.ResolvedPointer ?? nint.Zero;
        var stashAnchor = anchors.Anchors.FirstOrDefault(anchor => anchor.Name == ya.abq.xR())?.ResolvedPointer ?? nint.Zero;

        if (inventoryAnchor == nint.Zero)
        {
            return LiveStashScanResult.Failed(process, anchors.Summary, ya.abq.aN());
        }

        // The reader is disposed when Scan returns, so neither result keeps it attached.
        using var reader = ProcessMemoryReader.Attach(process);
        var canaries = ReadOffsetCanaries(reader, process.ProcessId);
        // The canaries are checked before any inventory read. A null report, meaning the game
        // module was not found, also blocks.
        if (ShouldBlockInventoryRead(canaries))
        {
            return LiveStashScanResult.Failed(
                process,
                anchors.Summary,
                InventoryCanaryBlockSummary(canaries!) + ya.abq.Ll(),
                canaries);
        }

        // Without a stash anchor there is no primary report, so the secondary read below is always
        // attempted.
        var primaryTabReport = stashAnchor == nint.Zero
            ? null
            : StashTabReader.TryReadFromIngameUi(reader, stashAnchor);

        // The label scan near the inventory anchor runs only when the primary report is missing,
        // empty or has purely numeric labels.
        StashTabReadReport? secondaryTabReport =
            ShouldReadSecondaryTabReport(primaryTabReport)
                ? StashTabReader.TryReadVisibleLabelsNear(reader, inventoryAnchor)
                : null;

        var tabReport = SelectBestTabReport(primaryTabReport, secondaryTabReport);

        // With no tab report, an empty tab list and visible index -1 are passed.
        var inventory = ServerInventoryReader.TryRead(
            reader,
            inventoryAnchor,
            tabReport?.Tabs ?? Array.Empty<StashTabEntry>(),
            tabReport?.VisibleStashIndex ?? -1);

        if (inventory is null)
        {
            return LiveStashScanResult.Failed(
                process,
                anchors.Summary,
                ya.abq.LM(),
                canaries);
        }

        // Prefer the active inventory resolved from the in-game stash state.
        var activeFromState = stashAnchor == nint.Zero
            ? null
            : StashActiveInventoryResolver.TryResolve(reader, stashAnchor, inventory.Inventories);
        if (activeFromState is not null)
        {
            // The record copy changes only ActiveInventoryId; every other inventory field is kept.
            inventory = inventory with { ActiveInventoryId = activeFromState.InventoryId };
        }

        var tabNames = tabReport?.Tabs.Select(static tab => tab.Name).ToArray()
            ?? Array.Empty<string>();

        var scanResult = StashScanPipeline.Build(
            inventory,
            tabNames,
            tabReport?.VisibleStashIndex ?? -1,
            options.Keyword,
            options.TargetTab);

        var offsetHealth = ServerInventoryOffsetHealth.Analyze(inventory);

        // When no tab report was found, the ya.abq.Lm() text stands in for the tab summary.
        return LiveStashScanResult.Succeeded(
            process,
            anchors.Summary,
            tabReport?.Summary ?? ya.abq.Lm(),
            inventory.Summary,
            scanResult,
            canaries,
            offsetHealth);
    }

    /// <summary>
    /// Returns null when the game module is not found, which ShouldBlockInventoryRead then treats
    /// as blocking.
    /// </summary>
    private static OffsetCanaryReport? ReadOffsetCanaries(ProcessMemoryReader reader, int processId)
    {
        var module = OffsetCanaryScanner.FindGameModule(processId);
        return module is null ? null : OffsetCanaryScanner.Scan(reader, module);
    }

    /// <summary>
    /// Inventory reads are blocked unless the offset canaries were read and can be trusted.
    /// </summary>
    public static bool ShouldBlockInventoryRead(OffsetCanaryReport? canaries)
    {
        return canaries is null || !OffsetCanaryGate.CanTrustInventoryOffsets(canaries);
    }

    public static string InventoryCanaryBlockSummary(OffsetCanaryReport? canaries)
    {
        return canaries is not null
            ? ya.abq.LN() + canaries.Summary
            : ya.abq.Ln();
    }

    /// <summary>
    /// An empty report is treated like a missing one. When both reports have tabs, the higher
    /// TabPanelScore wins and ties go to the primary report.
    /// </summary>
    public static StashTabReadReport? SelectBestTabReport(
        StashTabReadReport? primary,
        StashTabReadReport? secondary)
    {
        if (primary is null || primary.Tabs.Count == 0)
        {
            return secondary;
        }

        if (secondary is null || secondary.Tabs.Count == 0)
        {
            return primary;
        }

        // Example: a primary with 10 tabs, 2 named and no visible index scores 1000+40+0=1040. A
        // secondary with 8 named tabs and a visible index scores 800+160+25=985, so the primary is
        // kept.
        var primaryScore = TabPanelScore(primary);
        var secondaryScore = TabPanelScore(secondary);

        return secondaryScore > primaryScore ? secondary : primary;
    }

    public static bool ShouldReadSecondaryTabReport(StashTabReadReport? primary)
    {
        // A missing or empty primary report always asks for the secondary source. Otherwise the
        // secondary is read only when every label parses as an integer.
        if (primary is null || primary.Tabs.Count == 0)
        {
            return true;
        }

        // Purely numeric labels carry no tab names, so look for another label cluster.
        return primary.Tabs.All(static tab => int.TryParse(tab.Name, out _));
    }

    private static int TabPanelScore(StashTabReadReport report)
    {
        // Labels that parse as integers do not count as named. Because each tab weighs 100, one
        // extra tab outweighs up to four named pages plus the visible bonus.
        var namedPages = report.Tabs.Count(static tab => !int.TryParse(tab.Name, out _));
        var visibleBonus = report.VisibleStashIndex >= 0 ? 25 : 0;
        return report.Tabs.Count * 100 + namedPages * 20 + visibleBonus;
    }
}

/// <summary>
/// Both values are passed unchanged to StashScanPipeline.Build.
/// </summary>
public sealed record LiveStashScanOptions(string Keyword, string TargetTab);

public sealed record LiveStashScanResult(
    string ProcessName,
    int ProcessId,
    bool Success,
    string AnchorSummary,
    string TabSummary,
    string InventorySummary,
    string? Error,
    StashScanResult? Scan,
    OffsetCanaryReport? Canaries = null,
    ServerInventoryOffsetHealthReport? OffsetHealth = null)
{
    /// <summary>
    /// These health properties use the same defaults as those on InventorySortSession: a missing
    /// canary report counts as unhealthy, a missing path health report as healthy.
    /// </summary>
    public bool OffsetCanariesScanned => Canaries?.Results is { Count: > 0 };

    public bool OffsetCanariesHealthy => Canaries?.AllValid ?? false;

    public string CanarySummary => Canaries?.Summary ?? ya.abq.LA();

    public bool MetadataPathsScanned =>
        OffsetHealth is { } health
        && health.ReadableMetadataPathCount + health.UnreadableMetadataPathCount > 0;

    public bool MetadataPathsHealthy => OffsetHealth?.MetadataPathsHealthy ?? true;

    public string PathHealthSummary =>
        OffsetHealth is { } health
            ? $"{ya.abq.LB()}{health.ReadableMetadataPathCount}{ya.abq.Lb()}{health.UnreadableMetadataPathCount}"
            : ya.abq.La();

    public static LiveStashScanResult Succeeded(
        ProcessInfo process,
        string anchorSummary,
        string tabSummary,
        string inventorySummary,
        StashScanResult scan,
        OffsetCanaryReport? canaries = null,
        ServerInventoryOffsetHealthReport? offsetHealth = null)
    {
        return new LiveStashScanResult(
            process.Name,
            process.ProcessId,
            true,
            anchorSummary,
            tabSummary,
            inventorySummary,
            ya.abq.an(),
            scan,
            canaries,
            offsetHealth);
    }

    public static LiveStashScanResult Failed(
        ProcessInfo process,
        string anchorSummary,
        string error,
        OffsetCanaryReport? canaries = null)
    {
        // Failed results use the ya.abq.an() text for the tab and inventory summaries and carry no
        // scan result or path health report.
        return new LiveStashScanResult(
            process.Name,
            process.ProcessId,
            false,
            anchorSummary,
            ya.abq.an(),
            ya.abq.an(),
            error,
            null,
            canaries,
            null);
    }
}
