/*
 * Searches another process's UI memory breadth-first from an anchor address for a vector of stash
 * tab pointers, then reads each tab's label. Each visited struct is captured as a byte window.
 * Every 8-byte-aligned 24-byte slice of it is tried as a vector header. If none fits, the window's
 * plausible pointers are queued as deeper windows until the depth limit or the visited cap stops
 * the walk. The report's visible index is always -1.
 */
using System.Buffers.Binary;
using TorraLix.Memory.Reading;

namespace TorraLix.Offsets.Reading;

/// <summary>
/// ScanOffset is the label offset inside each tab struct, the same for every tab in one report;
/// StructAddress is the tab pointer from the vector.
/// </summary>
public sealed record StashTabEntry(
    int ScanOffset,
    string Name,
    long StructAddress);

/// <summary>
/// StashRegionAddress is the captured window that held the vector header, not the vector's own
/// address.
/// </summary>
public sealed record StashTabReadReport(
    nint StashRegionAddress,
    IReadOnlyList<StashTabEntry> Tabs,
    int VisibleStashIndex,
    string Summary);

/// <summary>
/// Finds the stash tab panel by walking the UI graph from an anchor: a window of each struct is
/// captured, and the first std::vector of 2..64 tab pointers whose tabs all hold a label
/// (std::wstring) at one same offset is the tab list. The visible tab is not known from the walk.
/// </summary>
public static class StashTabReader
{
    private const int WindowBytes = 0x200;
    /// <summary>
    /// Caps the visited set, root included, so at most 256 structs are captured per call.
    /// </summary>
    private const int MaxWindows = 256;
    private const int MaxTabs = 64;
    private const int TabLabelScanBytes = 0x100;

    public static StashTabReadReport? TryReadFromIngameUi(ProcessMemoryReader reader, nint stashAnchor)
        => TryReadTabPanel(reader, stashAnchor, maxDepth: 3, "stash UI");

    /// <summary>Only the anchor's own struct and the structs it points at are searched.</summary>
    public static StashTabReadReport? TryReadVisibleLabelsNear(ProcessMemoryReader reader, nint inventoryAnchor)
        => TryReadTabPanel(reader, inventoryAnchor, maxDepth: 1, "labels near the inventory anchor");

    private static StashTabReadReport? TryReadTabPanel(ProcessMemoryReader reader, nint root, int maxDepth, string source)
    {
        if (root == nint.Zero || !TryCapture(reader, root, 0, 0, out var rootWindow))
        {
            return null;
        }

        var visited = new HashSet<nint> { root };
        var queue = new Queue<UiCandidateGraphWindow>([rootWindow]);
        // Breadth-first order means the shallowest match wins, and the first matching offset in a
        // window returns immediately.
        while (queue.TryDequeue(out var window))
        {
            for (var offset = 0; offset + 24 <= window.Bytes.Length; offset += sizeof(long))
            {
                if (TryReadTabs(reader, window.Bytes.AsSpan(offset, 24), out var tabs))
                {
                    return new StashTabReadReport(
                        window.Address,
                        tabs,
                        -1,
                        $"{tabs.Count} stash tabs from {source}: root+0x{window.RootOffset:X}, depth {window.Depth}, vector at 0x{window.Address + offset:X}");
                }
            }

            // Pointers are followed only below maxDepth; with 3, structs up to three hops from the
            // anchor are scanned.
            for (var offset = 0; window.Depth < maxDepth && offset + sizeof(long) <= window.Bytes.Length; offset += sizeof(long))
            {
                var pointer = BinaryPrimitives.ReadInt64LittleEndian(window.Bytes.AsSpan(offset));
                // A depth-0 window gives each child the offset of its pointer, and deeper children
                // inherit it, so RootOffset names the root field of each chain; addresses are
                // marked visited even when capture fails, so they are never retried.
                if (visited.Count < MaxWindows
                    && pointer.IsPlausibleUserPointer()
                    && visited.Add((nint)pointer)
                    && TryCapture(reader, (nint)pointer, window.Depth == 0 ? offset : window.RootOffset, window.Depth + 1, out var child))
                {
                    queue.Enqueue(child);
                }
            }
        }

        return null;
    }

    private static bool TryCapture(ProcessMemoryReader reader, nint address, int rootOffset, int depth, out UiCandidateGraphWindow window)
    {
        window = null!;
        if (!reader.TryReadBytesPartial(address, WindowBytes, out var bytes, out _) || bytes.Length < 24)
        {
            return false;
        }

        window = new UiCandidateGraphWindow(rootOffset, depth, bytes, address);
        return true;
    }

    private static bool TryReadTabs(ProcessMemoryReader reader, ReadOnlySpan<byte> vectorBytes, out IReadOnlyList<StashTabEntry> tabs)
    {
        tabs = [];
        // Vectors with fewer than 2 entries are rejected, and the header check is given 64 as its
        // limit.
        if (!ServerInventoryReader.TryReadPlausibleStdVectorHeader(vectorBytes, 0, MaxTabs, out var vector)
            || vector.Count < 2
            || !reader.TryReadBytesExact(vector.First, vector.Count * sizeof(long), out var slots))
        {
            return false;
        }

        var tabPointers = Enumerable.Range(0, vector.Count)
            .Select(index => BinaryPrimitives.ReadInt64LittleEndian(slots.AsSpan(index * sizeof(long))))
            .ToArray();
        if (!tabPointers.All(static pointer => pointer.IsPlausibleUserPointer()))
        {
            return false;
        }

        // Offsets run from 0 to 0xE0 in steps of 8, so a 0x20-byte label read stays inside the
        // first 0x100 bytes of each tab.
        for (var labelOffset = 0; labelOffset + 0x20 <= TabLabelScanBytes; labelOffset += sizeof(long))
        {
            var labels = tabPointers
                .Select(pointer => ServerInventoryReader.ReadStdWString(reader, (nint)pointer + labelOffset))
                .ToArray();
            // One empty label rejects that offset for every tab; the first offset where all labels
            // are non-empty is used.
            if (labels.All(static label => label.Length > 0))
            {
                tabs = labels.Select((label, index) => new StashTabEntry(labelOffset, label, tabPointers[index])).ToArray();
                return true;
            }
        }

        return false;
    }
}
