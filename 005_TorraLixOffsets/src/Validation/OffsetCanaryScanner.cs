using System.ComponentModel;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;

namespace TorraLix.Offsets.Validation;

/// <summary>One canary: a named offset or signature, whether it held, and what was seen.</summary>
public sealed record OffsetCanaryResult(string Name, bool Valid, string Detail);

public sealed record OffsetCanaryReport(IReadOnlyList<OffsetCanaryResult> Results, string Summary)
{
    /// <summary>An empty report was not scanned and is not valid.</summary>
    public bool AllValid => Results.Count > 0 && Results.All(static result => result.Valid);
}

/// <summary>An export copy of one canary result.</summary>
public sealed record OffsetCanarySnapshot(string Name, bool Valid, string Detail)
{
    public static OffsetCanarySnapshot From(OffsetCanaryResult result) => new(result.Name, result.Valid, result.Detail);
}

public static class OffsetCanaryGate
{
    /// <summary>Inventory offsets are trusted only when the canaries were scanned and every one held.</summary>
    public static bool CanTrustInventoryOffsets(OffsetCanaryReport report) => report.AllValid;
}

/// <summary>
/// Checks that this build's anchors and fixed inventory offsets still hold in the running game:
/// every anchor signature resolves, and the chain from IngameState down to the inventory headers
/// reads through the fixed offsets alone, with none of the readers' fallback scans.
/// </summary>
public static class OffsetCanaryScanner
{
    public const string InventoryAnchorName = "IngameState.Data.ServerData";

    /// <summary>The process's main module, or null when the process or its module can't be read.</summary>
    public static ProcessInfo? FindGameModule(int processId)
    {
        try
        {
            return ProcessInfo.FromProcessId(processId);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    public static OffsetCanaryReport Scan(ProcessMemoryReader reader, ProcessInfo module)
    {
        var anchors = AnchorScanRunner.Run(reader, module).Anchors;
        var results = anchors
            .Select(static anchor => new OffsetCanaryResult(
                $"anchor {anchor.Name}",
                anchor.ResolvedPointer != 0,
                anchor.ResolvedPointer != 0 ? $"0x{anchor.ResolvedPointer:X}" : "signature unresolved"))
            .ToList();
        var ingameState = anchors.FirstOrDefault(static anchor => anchor.Name == InventoryAnchorName)?.ResolvedPointer ?? 0;
        results.AddRange(CheckInventoryChain(reader, ingameState));

        var failed = results.Where(static result => !result.Valid).Select(static result => $"{result.Name} ({result.Detail})").ToArray();
        return new OffsetCanaryReport(
            results,
            $"offset canaries: {results.Count - failed.Length}/{results.Count} valid"
            + (failed.Length > 0 ? $"; failed: {string.Join(", ", failed)}" : ""));
    }

    /// <summary>Each step is checked only when the one before it held; the rest are "not reached".</summary>
    internal static IReadOnlyList<OffsetCanaryResult> CheckInventoryChain(ProcessMemoryReader reader, nint ingameState)
    {
        var results = new List<OffsetCanaryResult>();
        bool Check(string name, bool valid, string detail)
        {
            var reached = results.All(static result => result.Valid);
            results.Add(new OffsetCanaryResult(name, reached && valid, reached ? detail : "not reached"));
            return reached && valid;
        }

        nint areaInstance = 0, playerInfo = 0, serverData = 0, playerData = 0;
        var inventoryArray = default(StdVectorHeader);
        Check(nameof(GameHelperInventoryOffsets.InGameStateAreaInstanceOffset),
            ingameState != 0 && reader.TryReadPointer(ingameState + GameHelperInventoryOffsets.InGameStateAreaInstanceOffset, out areaInstance),
            ingameState == 0 ? "no IngameState anchor" : $"area instance 0x{areaInstance:X}");

        // The direct route names the server data itself; the nested one names an object that holds it.
        var playerInfoRead = reader.TryReadPointer(areaInstance + GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset, out playerInfo);
        serverData = playerInfoRead && TryReadVector(reader, playerInfo + GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset, sizeof(long), 0x10, 1, out _)
            ? playerInfo
            : reader.TryReadPointer(playerInfo + GameHelperInventoryOffsets.LocalPlayerServerDataPtrOffset, out var nested) ? nested : 0;
        Check(nameof(GameHelperInventoryOffsets.AreaInstancePlayerInfoOffset), playerInfoRead && serverData != 0, $"server data 0x{serverData:X}");

        Check(nameof(GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset),
            TryReadVector(reader, serverData + GameHelperInventoryOffsets.ServerDataPlayerServerDataVectorOffset, sizeof(long), 0x10, 1, out var players)
                && reader.TryReadPointer(players.First, out playerData),
            $"player data 0x{playerData:X}");

        Check(nameof(GameHelperInventoryOffsets.PlayerDataInventoriesVectorOffset),
            TryReadVector(reader, playerData + GameHelperInventoryOffsets.PlayerDataInventoriesVectorOffset, GameHelperInventoryOffsets.InventoryArrayStructSize, 256, 8, out inventoryArray),
            $"{inventoryArray.Count} inventory entries");

        var header = ReadFirstInventoryHeader(reader, inventoryArray);
        Check("InventoryHeaderLayout",
            header?.Layout == ServerInventoryOffsetHealth.FixedHeaderLayout,
            header is null ? "no inventory header parsed" : $"width at 0x{header.Layout.WidthOffset:X}, items at 0x{header.Layout.ItemPointerVectorOffset:X}");
        return results;
    }

    private static bool TryReadVector(ProcessMemoryReader reader, nint address, int elementSize, int maxCount, int minCount, out StdVectorHeader vector)
        => ServerInventoryReader.TryReadStdVector(reader, address, elementSize, maxCount, out vector) && vector.Count >= minCount;

    private static ServerInventoryHeader? ReadFirstInventoryHeader(ProcessMemoryReader reader, StdVectorHeader inventoryArray)
    {
        var size = GameHelperInventoryOffsets.InventoryArrayStructSize;
        if (inventoryArray.Count <= 0 || !reader.TryReadBytesExact(inventoryArray.First, inventoryArray.Count * size, out var table))
        {
            return null;
        }

        for (var offset = 0; offset + size <= table.Length; offset += size)
        {
            if (ServerInventoryReader.TryParseInventoryArrayEntry(table.AsSpan(offset, size), out var entry)
                && reader.TryReadBytesPartial(entry!.InventoryPointer, 512, out var window, out _)
                && ServerInventoryReader.TryParseInventoryHeader(window, out var header))
            {
                return header;
            }
        }

        return null;
    }
}
