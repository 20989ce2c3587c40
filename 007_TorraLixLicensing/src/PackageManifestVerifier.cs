using System;
using System.Linq;
using System.Security.Cryptography;

namespace TorraLix.Licensing;

/// <summary>
/// Verifies ECDSA signatures over the root and per-package manifests
/// against a pinned public key.
/// </summary>
public sealed class PackageManifestVerifier
{
    /// <summary>
    /// Public SPKI of the ECDSA P-256 key that signs root and
    /// per-package manifests.
    /// </summary>
    public const string ServerPackageSigningSpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkn+PcYyGC6ODDNMxW+OWQY8vrQ8bGc+qWPPsD1q1u+6UkxlLEMqoFSz+MguZTyCBIOIX7+t7Qv4kGYD+PH0l/Q==";

    /// <summary>
    /// An empty pin means not enforced, and every Verify call then returns false.
    /// </summary>
    private readonly string serverPackageSigningSpkiBase64;

    public PackageManifestVerifier() : this(ServerPackageSigningSpkiBase64) { }

    internal PackageManifestVerifier(string serverPackageSigningSpkiBase64)
    {
        // Null is normalized to empty, so IsEnforced never dereferences null.
        this.serverPackageSigningSpkiBase64 = serverPackageSigningSpkiBase64 ?? "";
    }

    /// <summary>
    /// True iff the SPKI pin is non-empty.
    /// </summary>
    public bool IsEnforced => serverPackageSigningSpkiBase64.Length > 0;

    /// <summary>
    /// Verifies the root manifest signature. Returns false on a bad
    /// signature, a malformed manifest, or an empty SPKI pin.
    /// </summary>
    public bool VerifyRoot(RootManifestDto manifest)
    {
        return VerifyWithSpki(manifest, serverPackageSigningSpkiBase64);
    }

    /// <summary>
    /// Verifies a per-package manifest's own signature.
    /// </summary>
    public bool VerifyPackage(PackageManifestDto manifest)
    {
        return VerifyPackageWithSpki(manifest, serverPackageSigningSpkiBase64);
    }

    internal bool VerifyWithSpki(RootManifestDto manifest, string spkiBase64)
    {
        // Any exception, such as a null field, bad base64, or a non-EC key, is reported as false
        // instead of thrown.
        try
        {
            if (string.IsNullOrEmpty(spkiBase64) || manifest == null || manifest.Packages == null
                || string.IsNullOrEmpty(manifest.Signature))
            {
                return false;
            }

            // Sorting by (PackageKey, Version) makes the transcript
            // independent of the array order in the received JSON.
            var orderedPackages = manifest.Packages
                .OrderBy(p => p.PackageKey, StringComparer.Ordinal)
                .ThenBy(p => p.Version, StringComparer.Ordinal)
                .ToList();

            // The signer must sort the entries with the same ordinal (key, version) order.
            // Duplicate pairs are kept in their received relative order because OrderBy is stable.
            // PublishedAtUtc is not signed.
            var transcript = PackageManifestTranscript.BuildRoot(
                manifest.Channel,
                manifest.ManifestVersion,
                manifest.MinBootstrapVersion,
                orderedPackages);

            return VerifyRawSignature(spkiBase64, transcript, manifest.Signature);
        }
        catch
        {
            return false;
        }
    }

    internal bool VerifyPackageWithSpki(PackageManifestDto manifest, string spkiBase64)
    {
        try
        {
            if (string.IsNullOrEmpty(spkiBase64) || manifest == null
                || string.IsNullOrEmpty(manifest.Signature))
            {
                return false;
            }

            // PublishedAtUtc is outside the transcript, so changing it never affects the result.
            var transcript = PackageManifestTranscript.BuildPackage(
                manifest.PackageKey,
                manifest.Version,
                manifest.Sha256,
                manifest.SizeBytes,
                manifest.MinBootstrapVersion);

            return VerifyRawSignature(spkiBase64, transcript, manifest.Signature);
        }
        catch
        {
            return false;
        }
    }

    private static bool VerifyRawSignature(string spkiBase64, byte[] transcript, string signatureBase64)
    {
        // The signature is base64 of a DER sequence, not raw r||s. The format passed to VerifyData
        // must match.
        var sigBytes = Convert.FromBase64String(signatureBase64);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);

        // VerifyData hashes the transcript with SHA-256 itself, so callers pass the raw transcript
        // bytes.
        return ecdsa.VerifyData(transcript, sigBytes, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }
}
