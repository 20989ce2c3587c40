/*
 * Typed reads for a ProcessMemoryReader, plus a check that a 64-bit value looks like a user-mode
 * pointer.
 */
namespace TorraLix.Memory.Reading;

public static class ProcessMemoryReaderExtensions
{
    public static bool TryReadInt64(this ProcessMemoryReader reader, nint address, out long value)
        => reader.TryRead(address, out value);

    public static bool TryReadInt32(this ProcessMemoryReader reader, nint address, out int value)
        => reader.TryRead(address, out value);

    public static bool TryReadFloat(this ProcessMemoryReader reader, nint address, out float value)
        => reader.TryRead(address, out value);

    /// <summary>
    /// Always reads 8 bytes, whatever the width of nint, and rejects values that do not pass the
    /// pointer check.
    /// </summary>
    public static bool TryReadPointer(this ProcessMemoryReader reader, nint address, out nint value)
    {
        // Stays zero whenever the method returns false.
        value = nint.Zero;
        if (!reader.TryRead(address, out long raw))
        {
            return false;
        }

        if (!IsPlausibleUserPointer(raw))
        {
            return false;
        }

        value = (nint)raw;
        return true;
    }

    /// <summary>
    /// Requires 8-byte alignment inside the user range: 0x1_2345_6788 passes, 0x1_2345_6789 fails
    /// on its low bits.
    /// </summary>
    public static bool IsPlausibleUserPointer(this long value)
        => value > 0x10000 && value < 0x7FF0_0000_0000 && (value & 7) == 0;
}
