using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace TorraLix.Licensing;

/// <summary>
/// Canonical byte transcripts covered by the root and per-package
/// manifest signatures. Their domains are distinct from the update
/// signature domain so a signature minted under one can't verify
/// under another.
/// </summary>
internal static class PackageManifestTranscript
{
    /// <summary>
    /// Each domain string differs from the other and from the update domain. Editing either one
    /// invalidates every signature already issued under it.
    /// </summary>
    private static readonly byte[] RootDomainV1 = "torralix-rootmanifest-v1"u8.ToArray();
    private static readonly byte[] PackageDomainV1 = "torralix-pkgmanifest-v1"u8.ToArray();

    /// <summary>
    /// Root manifest transcript. <paramref name="packages"/> is written
    /// in the order given. Byte layout:
    /// "torralix-rootmanifest-v1" || uint32LE(len) || utf8(channel)
    /// || uint64LE(manifestVersion) || uint32LE(len) || utf8(minBootstrapVersion)
    /// || uint32LE(entryCount) || for each entry:
    ///    uint32LE(len) || utf8(packageKey) || uint32LE(len) || utf8(version)
    ///    || uint32LE(len) || utf8(sha256.ToLower()) || uint64LE(sizeBytes)
    ///    || uint32LE(len) || utf8(minBootstrapVersion)
    /// </summary>
    public static byte[] BuildRoot(
        string channel,
        long manifestVersion,
        string minBootstrapVersion,
        IReadOnlyList<RootManifestEntryDto> packages)
    {
        using var ms = new MemoryStream(256);
        WriteBytes(ms, RootDomainV1);
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(channel));
        // The cast keeps the bit pattern and does not reject negatives, so -1 is written as eight
        // 0xFF bytes.
        WriteUInt64(ms, (ulong)manifestVersion);
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(minBootstrapVersion));
        // The entry count and the per-field length prefixes keep boundaries unambiguous, so
        // "ab"+"c" and "a"+"bc" encode differently.
        WriteUInt32(ms, (uint)packages.Count);
        foreach (var entry in packages)
        {
            WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(entry.PackageKey));
            WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(entry.Version));
            // Only the hash is case-folded, so uppercase and lowercase hex sign identically. Key
            // and version stay case-sensitive.
            WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(entry.Sha256.ToLowerInvariant()));
            WriteUInt64(ms, (ulong)entry.SizeBytes);
            WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(entry.MinBootstrapVersion));
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Per-package manifest transcript. Byte layout:
    /// "torralix-pkgmanifest-v1" || uint32LE(len) || utf8(packageKey)
    /// || uint32LE(len) || utf8(version) || uint32LE(len) || utf8(sha256.ToLower())
    /// || uint64LE(sizeBytes) || uint32LE(len) || utf8(minBootstrapVersion).
    /// No Channel — Channel is bound at the root manifest level only.
    /// </summary>
    public static byte[] BuildPackage(
        string packageKey,
        string version,
        string sha256Hex,
        long sizeBytes,
        string minBootstrapVersion)
    {
        using var ms = new MemoryStream(128);
        WriteBytes(ms, PackageDomainV1);
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(packageKey));
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(version));
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(sha256Hex.ToLowerInvariant()));
        WriteUInt64(ms, (ulong)sizeBytes);
        WriteBytes(ms, System.Text.Encoding.UTF8.GetBytes(minBootstrapVersion));
        return ms.ToArray();
    }

    /// <summary>
    /// Even the domain prefix goes through this, so it carries a length too. The length is the
    /// UTF-8 byte count, not the character count, so "é" counts as 2.
    /// </summary>
    private static void WriteBytes(Stream stream, byte[] bytes)
    {
        WriteUInt32(stream, (uint)bytes.Length);
        stream.Write(bytes);
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buf, value);
        stream.Write(buf);
    }

    private static void WriteUInt64(Stream stream, ulong value)
    {
        Span<byte> buf = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, value);
        stream.Write(buf);
    }
}
