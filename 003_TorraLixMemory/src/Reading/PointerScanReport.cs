/*
 * Collects the slots found at a base address and formats them as a header line followed by one
 * line per pointer slot.
 */
namespace TorraLix.Memory.Reading;

public sealed record PointerScanReport(IntPtr Base, int BytesScanned, IReadOnlyList<PointerScanEntry> Entries)
{
    public IEnumerable<PointerScanEntry> Pointers => Entries.Where(entry => entry.IsPointer);

    public string Format()
    {
        List<PointerScanEntry> pointers = Entries.Where(entry => entry.IsPointer).ToList();
        var lines = new List<string>
        {
            $"{Base}{BytesScanned}{Entries.Count}{pointers.Count}",
        };

        // With no pointers, a blank line follows the header so the output is never a single line.
        if (pointers.Count == 0)
        {
            lines.Add(string.Empty);
            return string.Join(Environment.NewLine, lines);
        }

        foreach (PointerScanEntry entry in pointers)
        {
            lines.Add(entry.Format());
        }

        return string.Join(Environment.NewLine, lines);
    }
}
