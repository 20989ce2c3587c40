using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorraLix.Offsets;

// Checks the embedded SHA pin: the SHA-256 of the embedded offsets blob and of the native DLL next to the
// executable are compared against the pinned digests.
public static class IntegrityCheck
{
    private const string IntegrityResourceName = "integrity.json";

    public enum IntegrityStatus
    {
        NotEnforced = 0,

        // every integrity gate is ENFORCED; there is no observe-only status.
        Ok = 1,
        OffsetsMismatch = 2,
        NativeMismatch = 3,
        NativeMissing = 4,
        PinMissingOrMalformed = 5,
    }

    public static bool IsEnforced => true;

    // hex-lower SHA-256 of the given bytes.
    public static string ComputeSha256Hex(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public sealed record Pin(string OffsetsSha256, string NativeSha256);

    public sealed record Result(IntegrityStatus Status)
    {
        // only a verified (or unpinned) build is allowed to attach.
        public bool Allowed => Status is IntegrityStatus.NotEnforced or IntegrityStatus.Ok;
    }

    // Pure decision function (no IO). Both hashes are compared fixed-time when the pin carries them. A
    // native-hash pin with a missing native digest fails closed as NativeMissing.
    public static Result Verify(Pin? pin, string offsetsSha256Hex, string? nativeSha256Hex)
    {
        if (pin is null)
        {
            return new Result(IntegrityStatus.NotEnforced);
        }

        // The comparison is byte-exact, so pinned digests must be lowercase hex to match
        // ComputeSha256Hex. A length difference returns false. Offsets are checked first, so a
        // build with both digests wrong reports OffsetsMismatch.
        if (!FixedTimeEquals(pin.OffsetsSha256, offsetsSha256Hex))
        {
            return new Result(IntegrityStatus.OffsetsMismatch);
        }

        // A null or empty native digest in the pin skips the native check entirely, and the result
        // is Ok on the offsets match alone.
        if (pin.NativeSha256 is { Length: > 0 } expectedNative)
        {
            if (nativeSha256Hex is null)
            {
                return new Result(IntegrityStatus.NativeMissing);
            }

            if (!FixedTimeEquals(expectedNative, nativeSha256Hex))
            {
                return new Result(IntegrityStatus.NativeMismatch);
            }
        }

        return new Result(IntegrityStatus.Ok);
    }

    // Reads the embedded pin resource plus the on-disk native DLL and evaluates the pin. A native DLL that
    // exists but cannot be read fails CLOSED as NativeMissing.
    public static Result VerifyEmbedded()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Pin? pin = TryReadPinResource(assembly);
        // A missing pin ends here as PinMissingOrMalformed instead of reaching Verify with null,
        // so this path never returns NotEnforced.
        if (pin is null)
        {
            return new Result(IntegrityStatus.PinMissingOrMalformed);
        }

        string offsetsSha256 = ComputeSha256Hex(OffsetCatalogSeal.ReadEmbeddedBlob());

        string? nativeSha256 = null;
        string? nativePath = ResolveNativeDllPath(assembly);
        // A DLL absent from disk also leaves the digest null. Verify fails that as NativeMissing
        // only when the pin names a native digest.
        if (nativePath is not null && File.Exists(nativePath))
        {
            try
            {
                nativeSha256 = ComputeSha256Hex(File.ReadAllBytes(nativePath));
            }
            catch (IOException)
            {
                nativeSha256 = null;
            }
            catch (UnauthorizedAccessException)
            {
                nativeSha256 = null;
            }
        }

        return Verify(pin, offsetsSha256, nativeSha256);
    }

    public static Pin? TryReadPinResource(Assembly asm)
    {
        // Matched by suffix because manifest names carry a namespace prefix. If several names end
        // with the leaf, the first one wins.
        string? name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(OffsetCatalogSeal.IntegrityResourceLeaf, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return null;
        }

        using Stream? stream = asm.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }

        try
        {
            // A JSON literal null also yields a null pin, the same as malformed JSON, and so does a
            // pin without its offsets digest.
            Pin? pin = JsonSerializer.Deserialize<Pin>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return pin?.OffsetsSha256 is null ? null : pin;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The native DLL next to the running executable (AppContext.BaseDirectory), with the assembly's
    // Location directory as the fallback.
    private static string? ResolveNativeDllPath(Assembly asm)
    {
        string? baseDir = AppContext.BaseDirectory;
        // The Location fallback applies only when BaseDirectory is empty. Location is empty in
        // single-file bundles, which then gives null.
        if (!string.IsNullOrEmpty(baseDir))
        {
            return Path.Combine(baseDir, NativeHash.ExpectedNativeFileName);
        }

        string? locationDir = Path.GetDirectoryName(asm.Location);
        return string.IsNullOrEmpty(locationDir) ? null : Path.Combine(locationDir, NativeHash.ExpectedNativeFileName);
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        byte[] aBytes = Encoding.ASCII.GetBytes(a);
        byte[] bBytes = Encoding.ASCII.GetBytes(b);
        return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
