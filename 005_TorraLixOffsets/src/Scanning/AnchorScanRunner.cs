using TorraLix.Memory.Patterns;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;

namespace TorraLix.Offsets.Scanning;

/// <summary>
/// One named anchor: the global its signature resolved to and the pointer that global holds.
/// Both are 0 when the signature did not resolve to exactly one global.
/// </summary>
public sealed record ResolvedAnchor(string Name, nint PointerStorage, nint ResolvedPointer);

public sealed record AnchorScanResult(IReadOnlyList<ResolvedAnchor> Anchors, string Summary);

/// <summary>
/// Pattern-scans the game module for every anchor of the active offsets catalogue.
/// </summary>
public static class AnchorScanRunner
{
    public static AnchorScanResult Run(ProcessInfo process)
    {
        using var reader = ProcessMemoryReader.Attach(process);
        return Run(reader, process);
    }

    internal static AnchorScanResult Run(ProcessMemoryReader reader, ProcessInfo module)
    {
        var patterns = OffsetCatalog.Active.Anchors.Select(static anchor => anchor.ToPattern()).ToArray();
        var details = ModulePatternScanner.ScanManyDetailed(reader, module.BaseAddress, module.ModuleSize, patterns, module.Name);
        var anchors = details.Select(detail => Resolve(reader, detail)).ToArray();
        var notes = details.Zip(anchors, static (detail, anchor) => anchor.ResolvedPointer != 0
            ? $"{anchor.Name}=0x{anchor.ResolvedPointer:X}"
            : $"{anchor.Name} unresolved ({string.Join("; ", detail.Notes.DefaultIfEmpty($"{detail.ResolvedMatches} hits"))})");
        return new AnchorScanResult(
            anchors,
            $"anchors: {anchors.Count(static anchor => anchor.ResolvedPointer != 0)}/{anchors.Length} resolved in {module.Name}: {string.Join(", ", notes)}");
    }

    /// <summary>
    /// Several hits count only when they all name the same global. The global must hold a
    /// plausible pointer.
    /// </summary>
    private static ResolvedAnchor Resolve(ProcessMemoryReader reader, PatternScanDetail detail)
    {
        var storages = detail.Hits.Select(static hit => hit.PointerStorage).Distinct().ToArray();
        if (storages.Length != 1 || !reader.TryReadPointer(storages[0], out var pointer))
        {
            return new ResolvedAnchor(detail.PatternName, 0, 0);
        }

        return new ResolvedAnchor(detail.PatternName, storages[0], pointer);
    }
}
