/*
 * One 8-byte slot of a scanned block, formatted as a line of text.
 */
namespace TorraLix.Memory.Reading;

public sealed record PointerScanEntry(
    int Offset,
    long RawValue,
    bool IsPointer,
    bool IsReadable,
    int ChildPointerCount)
{
    public string Format()
    {
        if (!IsPointer)
        {
            return $"{Offset}{Offset,4}{RawValue}";
        }

        // The child pointer count appears only for pointers whose target could be read; unreadable
        // targets add nothing.
        string target = IsReadable
            ? $"{ChildPointerCount}"
            : string.Empty;
        return $"{Offset}{Offset,4}{RawValue}{target}";
    }
}
