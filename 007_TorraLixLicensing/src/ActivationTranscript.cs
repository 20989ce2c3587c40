using System.Buffers.Binary;
using System.Text;

namespace TorraLix.Licensing;

/// <summary>
/// Builders for the canonical byte transcripts the license server signs. A drift of even one byte breaks the
/// signature (failing closed). Each field is preceded by a little-endian uint32 length prefix:
///   activation: A("torralix-activation-sig-v1") | A(clientEphSpkiB64) | A(serverPkB64) | A(nonceB64)
///               | A(ciphertextB64) | A(tagB64) | A(sessionToken) | A(hwid) | u32 LE (expiresInSeconds)
///   heartbeat:  A("torralix-heartbeat-sig-v1") | A(sessionToken) | A(hwid) | u32 LE (expiresInSeconds)
/// </summary>
public static class ActivationTranscript
{
    private static readonly byte[] Domain = "torralix-activation-sig-v1"u8.ToArray();

    public static byte[] Build(
        string clientEphSpkiB64, string serverPublicKeyB64, string nonceB64,
        string ciphertextB64, string tagB64,
        string sessionToken, string hwid, int expiresInSeconds)
    {
        using var ms = new MemoryStream(256);
        // Field order is part of the signed format; reordering these calls changes every
        // transcript and fails all verification.
        A(ms, Domain);
        // Fields are the base64 text as received, UTF-8 encoded, not the decoded bytes, so any
        // re-encoding of the strings breaks the match.
        A(ms, Encoding.UTF8.GetBytes(clientEphSpkiB64));
        A(ms, Encoding.UTF8.GetBytes(serverPublicKeyB64));
        A(ms, Encoding.UTF8.GetBytes(nonceB64));
        A(ms, Encoding.UTF8.GetBytes(ciphertextB64));
        A(ms, Encoding.UTF8.GetBytes(tagB64));
        A(ms, Encoding.UTF8.GetBytes(sessionToken));
        A(ms, Encoding.UTF8.GetBytes(hwid));
        Span<byte> n = stackalloc byte[4];
        // A negative expiry is cast to uint and written as its two's-complement bits, so -1
        // becomes FF FF FF FF; the server must encode it the same way.
        BinaryPrimitives.WriteUInt32LittleEndian(n, (uint)expiresInSeconds);
        ms.Write(n);
        return ms.ToArray();
    }

    private static void A(Stream s, byte[] b)
    {
        Span<byte> l = stackalloc byte[4];
        // The length prefix keeps field boundaries unambiguous: "ab"+"c" and "a"+"bc" give
        // different transcripts. An empty string writes only the four zero bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(l, (uint)b.Length);
        s.Write(l);
        s.Write(b);
    }
}

/// <summary>Heartbeat transcript: domain tag, session token, HWID and expiry.</summary>
public static class HeartbeatTranscript
{
    private static readonly byte[] Domain = "torralix-heartbeat-sig-v1"u8.ToArray();

    public static byte[] Build(string sessionToken, string hwid, int expiresInSeconds)
    {
        using var ms = new MemoryStream(128);
        // Separate domain tags stop a heartbeat signature from being accepted as an activation
        // signature, and the reverse.
        A(ms, Domain);
        A(ms, Encoding.UTF8.GetBytes(sessionToken));
        A(ms, Encoding.UTF8.GetBytes(hwid));
        Span<byte> n = stackalloc byte[4];
        // Same uint cast as the activation transcript; for example 3600 is written as 10 0E 00 00.
        BinaryPrimitives.WriteUInt32LittleEndian(n, (uint)expiresInSeconds);
        ms.Write(n);
        return ms.ToArray();
    }

    private static void A(Stream s, byte[] b)
    {
        Span<byte> l = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(l, (uint)b.Length);
        s.Write(l);
        s.Write(b);
    }
}
