using System;
using System.Buffers.Binary;
using System.IO;

namespace TorraLix.Licensing;

/// <summary>
/// The canonical definition of the bytes an update manifest signature
/// covers.
///
/// Transcript layout: "torralix-update-sig-v1" || uint32LE(len) ||
/// utf8(version) || uint32LE(len) || utf8(sha256.ToLower()) ||
/// uint64LE(sizeBytes). The sha is lowercased before encoding so an
/// uppercase-hex hash and a lowercase one produce byte-identical
/// transcripts.
/// </summary>
public static class UpdateManifestTranscript
{
    /// <summary>
    /// This domain is distinct from the root and package domains, so a manifest signature never
    /// verifies as an update. Changing it breaks all existing signatures.
    /// </summary>
    private static readonly byte[] SignatureVersionDomainV1 = "torralix-update-sig-v1"u8.ToArray();

    /// <summary>
    /// Builds the byte transcript signed by the ECDSA-P256 update key.
    /// </summary>
    public static byte[] Build(string version, string sha256Hex, long sizeBytes)
    {
        using var ms = new MemoryStream(128);
        WriteBytes(ms, SignatureVersionDomainV1);
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(version));
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(sha256Hex.ToLowerInvariant()));
        // Size is the fixed-width last field, so it has no length prefix. Negative values keep
        // their bit pattern, so -1 becomes eight 0xFF bytes.
        Span<byte> szBuf = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(szBuf, (ulong)sizeBytes);
        ms.Write(szBuf);
        return ms.ToArray();
    }

    private static void WriteBytes(Stream stream, byte[] bytes)
    {
        Span<byte> lenBuf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(lenBuf, (uint)bytes.Length);
        stream.Write(lenBuf);
        stream.Write(bytes);
    }
}
