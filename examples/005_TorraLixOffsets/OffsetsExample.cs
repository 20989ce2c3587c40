using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;

namespace TorraLix.Offsets.Example;

public static class OffsetsExample
{
    /// <summary>Anchor scan, then every server inventory and the stash tabs a scan would pick.</summary>
    public static int Run(int processId, TextWriter output)
    {
        var process = ProcessInfo.FromProcessId(processId);
        var scan = AnchorScanRunner.Run(process);
        output.WriteLine(scan.Summary);
        var ingameState = scan.Anchors.FirstOrDefault(anchor => anchor.Name == OffsetCanaryScanner.InventoryAnchorName)?.ResolvedPointer ?? 0;
        if (ingameState == 0)
        {
            output.WriteLine("inventory anchor unresolved");
            return 1;
        }

        using var reader = ProcessMemoryReader.Attach(process);
        var report = ServerInventoryReader.TryRead(reader, ingameState);
        if (report is null)
        {
            output.WriteLine("no inventories data");
            return 1;
        }

        output.WriteLine($"chain: IngameState 0x{ingameState:X} -> AreaInstance 0x{report.AreaInstance:X} -> ServerData 0x{report.ServerData:X} -> PlayerData 0x{report.PlayerData:X}");
        output.WriteLine(report.Summary);
        var stackVtable = ComponentVtableResolver.ResolveOrFallback(reader, process, GameHelperInventoryOffsets.StackComponentTypeName, GameHelperInventoryOffsets.StackComponentVtableRva).Address;
        var modsVtable = ComponentVtableResolver.ResolveOrFallback(reader, process, GameHelperInventoryOffsets.ModsComponentTypeName, GameHelperInventoryOffsets.ModsComponentVtableRva).Address;
        foreach (var inventory in report.Inventories)
        {
            output.WriteLine($"inventory {inventory.InventoryId}: {inventory.Width}x{inventory.Height}, slot {inventory.VectorIndex}, {inventory.Items.Count} items");
            foreach (var item in inventory.Items)
            {
                var stack = ServerInventoryReader.ReadStackSize(reader, item.ItemEntityPointer, stackVtable);
                var rarity = ServerInventoryReader.ReadRarity(reader, item.ItemEntityPointer, modsVtable);
                output.WriteLine($"  ({item.StartX},{item.StartY}) {item.Width}x{item.Height} {item.MetadataPath} \"{item.DisplayName}\" stack {stack?.ToString() ?? "-"} rarity {rarity?.ToString() ?? "-"}");
            }
        }

        foreach (var target in StashScanTargetSelector.Select(report))
        {
            output.WriteLine($"stash target {target.Index}: {target.Name} (inventory {target.InventoryId}, slot {target.InventoryVectorIndex}), {target.Items.Count} items");
        }

        return 0;
    }
}
