using Iced.Intel;

namespace TorraLix.Memory.Patterns;

public static class RipRelativeResolver
{
    /// <summary>
    /// Decodes the instruction at window[patternOffset], where the window starts at matchAddress.
    /// Its RIP-relative memory operand gives the global's address; false when the window ends
    /// inside the instruction or the operand is not RIP-relative.
    /// </summary>
    public static bool TryResolvePointerStorage(nint matchAddress, ReadOnlySpan<byte> window, int patternOffset, out nint pointerStorage)
    {
        pointerStorage = 0;
        if (patternOffset < 0 || patternOffset >= window.Length)
            return false;

        var decoder = Decoder.Create(64, new ByteArrayCodeReader(window[patternOffset..].ToArray()));
        decoder.IP = (ulong)(matchAddress + patternOffset);
        decoder.Decode(out Instruction instruction);
        if (decoder.LastError != DecoderError.None || instruction.IsInvalid || !instruction.IsIPRelativeMemoryOperand)
            return false;

        pointerStorage = (nint)(long)instruction.IPRelativeMemoryAddress;
        return true;
    }
}
