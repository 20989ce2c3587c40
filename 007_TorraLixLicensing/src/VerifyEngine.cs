using System.Security.Cryptography;
using System.Text;

namespace TorraLix.Licensing;

/// <summary>
/// sha256 + size re-verify of a file or an in-memory payload against a signed pin.
/// </summary>
public static class VerifyEngine
{
    /// <summary>True when the file's size AND sha256 both match the pin (hex digest,
    /// compared case-insensitively).</summary>
    public static bool VerifyFile(string path, string expectedSha256Hex, long expectedSize)
    {
        try
        {
            // An empty pin fails closed instead of being treated as a match.
            if (string.IsNullOrEmpty(expectedSha256Hex)) return false;
            var info = new FileInfo(path);
            // The size is checked first, so a file that cannot match is never hashed.
            if (!info.Exists || info.Length != expectedSize) return false;
            using FileStream fs = File.OpenRead(path);
            return Matches(SHA256.HashData(fs), expectedSha256Hex);
        }
        catch
        {
            // This also covers a file that is locked, missing, or deleted between the check and
            // the open.
            return false; // any IO failure is an unverifiable file, never a crash
        }
    }

    /// <summary>Pre-write gate: the in-memory payload must match the pin before anything
    /// lands on disk.</summary>
    public static bool VerifyBytes(ReadOnlySpan<byte> bytes, string expectedSha256Hex, long expectedSize)
    {
        if (string.IsNullOrEmpty(expectedSha256Hex) || bytes.Length != expectedSize) return false;
        // 32 bytes is the SHA-256 digest length, so TryHashData always has room.
        Span<byte> hash = stackalloc byte[32];
        if (!SHA256.TryHashData(bytes, hash, out _)) return false;
        return Matches(hash, expectedSha256Hex);
    }

    private static bool Matches(ReadOnlySpan<byte> hash, string expectedSha256Hex)
    {
        string actual = Convert.ToHexString(hash).ToLowerInvariant();
        // Trim accepts a pin with surrounding whitespace, such as a trailing newline.
        string expected = expectedSha256Hex.Trim().ToLowerInvariant();
        // A digest of the wrong length fails closed before the constant-time compare; the
        // branch depends only on lengths, not on digest content.
        if (actual.Length != expected.Length) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected));
    }
}
