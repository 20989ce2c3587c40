using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;

/// <summary>
/// Reads the immediate child in a stable AreaTransition subcomponent that uniquely
/// identifies the published stop-hook result. The offsets are established by the
/// FindIfExistsComponentByName probe and are validated on every inspection.
/// </summary>
internal static class TransitionDestinationResolver
{
    const int LiveValidatedDescriptorOffset = 104, LiveValidatedNameOffset = 352;

    public static string? TryReadDestinationName(ProcessMemoryReader reader, nint entity, string path, ComponentIndexCache cache)
    {
        // Any exception from reading or resolving is reported as no name, so a vanished entity
        // cannot escape this call.
        try
        {
            var component = AreaEntityListReader.ResolveComponentByName(
                reader, entity, "AreaTransition", path, cache);
            if (component == 0 || !TryReadPointer(
                    reader, component + LiveValidatedDescriptorOffset, out var destination))
            {
                return null;
            }

            return TryReadUtf16Pointer(reader, destination + LiveValidatedNameOffset) is { } name
                && LooksLikeDestinationName(name) ? name.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryReadPointer(ProcessMemoryReader reader, nint address, out nint value)
    {
        value = 0;
        if (!reader.TryRead<long>(address, out var raw)
            || !raw.IsPlausibleUserPointer())
        {
            return false;
        }

        value = new(raw);
        return true;
    }

    private static string? TryReadUtf16Pointer(ProcessMemoryReader reader, nint address)
    {
        // Reads up to 256 bytes, which is at most 128 UTF-16 characters, and accepts a short
        // partial read. Fewer than 4 bytes, or two characters, is treated as unreadable.
        if (!TryReadPointer(reader, address, out var target)
            || !reader.TryReadBytesPartial(target, 256, out var bytes, out _)
            || bytes.Length < 4)
        {
            return null;
        }

        var chars = new char[bytes.Length / 2];
        var count = 0;
        for (var index = 0; index + 1 < bytes.Length; index += 2)
        {
            // Little-endian UTF-16 code units are assembled by hand. The text stops at the first
            // NUL, and a trailing odd byte is dropped.
            var value = (char)(bytes[index] | (bytes[index + 1] << 8));
            if (value == 0) break;
            chars[count++] = value;
        }

        return count == 0 ? null : new string(chars, 0, count);
    }

    private static bool IsPrintable(string value)
    {
        // The length limit of 2..128 applies before trimming; LooksLikeDestinationName then
        // requires 2..80 after trimming.
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 2 or > 128)
            return false;

        var printable = value.Count(character => !char.IsControl(character)
            && character != '\uFFFD');
        // At least 80% of characters must be printable. For example, a 10-character string needs 8
        // of them.
        return printable >= value.Length * 0.8;
    }

    internal static bool LooksLikeDestinationName(string value)
    {
        if (!IsPrintable(value))
            return false;

        var candidate = value.Trim();
        // Paths, .dat names, metadata identifiers and AreaTransition_ labels are rejected so that
        // only a human-readable destination name is returned.
        return candidate.Length is >= 2 and <= 80
            && !candidate.Contains('/') && !candidate.Contains('\\')
            && !candidate.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)
            && !candidate.StartsWith("Metadata", StringComparison.OrdinalIgnoreCase)
            && !candidate.StartsWith("AreaTransition_", StringComparison.OrdinalIgnoreCase)
            && candidate.Any(char.IsLetter);
    }
}
