using TorraLix.Core.Scanning;
using TorraLix.Core.Sorting;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;

namespace TorraLix.Runtime;

/// <summary>Opens live sort sessions on the backpack, the sort-side pair of <see cref="LiveStashScanner"/>.</summary>
public static class LiveInventorySortScanner
{
    /// <summary>
    /// Anchor, attach, canaries, then the inventories, tab labels and offset health. The session
    /// owns the reader when it succeeds; every failure releases it and says why.
    /// </summary>
    public static InventorySortSession Open(ProcessInfo process)
    {
        // Only a verified (or unpinned) build may attach.
        var integrity = IntegrityCheck.VerifyEmbedded();
        if (!integrity.Allowed)
        {
            return InventorySortSession.Failed(process, $"integrity check refused: {integrity.Status}");
        }

        var ingameState = AnchorScanRunner.Run(process).Anchors
            .FirstOrDefault(anchor => anchor.Name == OffsetCanaryScanner.InventoryAnchorName)?.ResolvedPointer ?? nint.Zero;
        if (ingameState == nint.Zero)
        {
            return InventorySortSession.Failed(process, "inventory anchor unresolved — the game paths may have changed");
        }

        var reader = ProcessMemoryReader.Attach(process);
        var module = OffsetCanaryScanner.FindGameModule(process.ProcessId);
        var canaries = module is null ? null : OffsetCanaryScanner.Scan(reader, module);
        if (LiveStashScanner.ShouldBlockInventoryRead(canaries))
        {
            reader.Dispose();
            return InventorySortSession.Failed(process, LiveStashScanner.InventoryCanaryBlockSummary(canaries), canaries);
        }

        var inventory = ServerInventoryReader.TryRead(reader, ingameState);
        if (inventory is null)
        {
            reader.Dispose();
            return InventorySortSession.Failed(process, "no inventories data", canaries);
        }

        var tabLabels = StashTabReader.TryReadVisibleLabelsNear(reader, ingameState)?.Tabs.Select(static tab => tab.Name).ToArray()
            ?? Array.Empty<string>();
        var offsetHealth = ServerInventoryOffsetHealth.Analyze(inventory);
        var stackVtable = ComponentVtableResolver.ResolveOrFallback(
            reader, module, GameHelperInventoryOffsets.StackComponentTypeName, GameHelperInventoryOffsets.StackComponentVtableRva).Address;
        var modsVtable = ComponentVtableResolver.ResolveOrFallback(
            reader, module, GameHelperInventoryOffsets.ModsComponentTypeName, GameHelperInventoryOffsets.ModsComponentVtableRva).Address;
        var backpack = inventory.Inventories.FirstOrDefault(static entry => entry.InventoryId == 1)?.Items ?? [];
        var plan = new InventorySortPlan(ProjectItems(backpack, reader, stackVtable, modsVtable));

        return InventorySortSession.Succeeded(
            process, reader, ingameState, plan, tabLabels, canaries!, offsetHealth, OffsetSelfTestReport.From(offsetHealth));
    }

    /// <summary>
    /// Stack and rarity are read only with a reader and the component vtables; without them they stay null.
    /// </summary>
    public static IReadOnlyList<KeywordScanItem> ProjectItems(
        IReadOnlyList<ServerInventoryItemEntry> items,
        ProcessMemoryReader? reader,
        nint stackComponentVtable,
        nint modsComponentVtable)
        => items.Select(item => new KeywordScanItem(
                item.DisplayName,
                item.MetadataPath,
                item.StartX,
                item.StartY,
                item.Width,
                item.Height,
                reader is null ? null : ServerInventoryReader.ReadStackSize(reader, item.ItemEntityPointer, stackComponentVtable),
                reader is null ? null : ServerInventoryReader.ReadRarity(reader, item.ItemEntityPointer, modsComponentVtable)))
            .ToArray();
}
