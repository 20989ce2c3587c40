/*
 * Reads a block at a base address, splits it into 8-byte slots, and marks slots that look like
 * pointers. For each pointer slot it reads one level further at the target and counts how many
 * 8-byte slots there also look like pointers. ParseFields does the splitting and Walk adds the
 * one-level look into each target.
 */
namespace TorraLix.Memory.Reading;

public static class StructureWalker
{
    public static IReadOnlyList<PointerScanEntry> ParseFields(byte[] bytes)
    {
        if (bytes.Length < sizeof(long))
        {
            return Array.Empty<PointerScanEntry>();
        }

        var entries = new List<PointerScanEntry>(bytes.Length / sizeof(long));
        // Trailing bytes that do not fill a whole slot are ignored: 20 bytes give slots at offsets
        // 0 and 8.
        for (int offset = 0; offset <= bytes.Length - sizeof(long); offset += sizeof(long))
        {
            long raw = BitConverter.ToInt64(bytes, offset);
            bool isPointer = ProcessMemoryReaderExtensions.IsPlausibleUserPointer(raw);
            // Readability and child count start unset; only Walk fills them in.
            entries.Add(new PointerScanEntry(offset, raw, isPointer, false, 0));
        }

        return entries;
    }

    public static PointerScanReport Walk(
        ProcessMemoryReader reader,
        nint baseAddress,
        int scanBytes = 512,
        int childScanBytes = 256)
    {
        // A partial read is accepted, so BytesScanned may be less than scanBytes. Under 8 bytes
        // gives an empty report with zero bytes scanned.
        if (!reader.TryReadBytesPartial(baseAddress, scanBytes, out byte[] bytes, out _) ||
            bytes.Length < sizeof(long))
        {
            return new PointerScanReport(baseAddress, 0, Array.Empty<PointerScanEntry>());
        }

        IReadOnlyList<PointerScanEntry> fields = ParseFields(bytes);
        var entries = new List<PointerScanEntry>(fields.Count);

        foreach (PointerScanEntry field in fields)
        {
            if (!field.IsPointer)
            {
                entries.Add(field);
                continue;
            }

            nint child = (nint)field.RawValue;
            // The target counts as readable only if at least one full slot could be read from it.
            bool childReadable = reader.TryReadBytesPartial(child, childScanBytes, out byte[] childBytes, out _) &&
                                 childBytes.Length >= sizeof(long);
            int childPointers = 0;
            if (childReadable)
            {
                for (int i = 0; i <= childBytes.Length - sizeof(long); i += sizeof(long))
                {
                    if (ProcessMemoryReaderExtensions.IsPlausibleUserPointer(
                            BitConverter.ToInt64(childBytes, i)))
                    {
                        childPointers++;
                    }
                }
            }

            // Copies the parsed slot with the child results added.
            entries.Add(field with
            {
                IsReadable = childReadable,
                ChildPointerCount = childPointers,
            });
        }

        return new PointerScanReport(baseAddress, bytes.Length, entries);
    }
}
