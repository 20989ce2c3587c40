using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorraLix.Licensing;

/// <summary>
/// Pinned-keypair ECDSA verification of a served update manifest.
/// </summary>
public static class UpdateManifestVerifier
{
    public const string ServerUpdateSigningSpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaOiQakXy/XBNQTVOPFvz9Y15cLGdiDpShfxKJCEIll7zzoMicAyn66xB70V76UyrBlaRUo7/QOmf0iNdfJTnRg==";
    /// <summary>
    /// True whenever the key constant is non-empty, which the shown constant always is.
    /// </summary>
    public static bool IsConfigured => ServerUpdateSigningSpkiBase64.Length > 0;
    public static bool Verify(UpdateManifestDto manifest) => VerifyWith(ServerUpdateSigningSpkiBase64, manifest);
    public static bool VerifyWith(string? serverSigningSpkiBase64, UpdateManifestDto manifest)
    {
        try
        {
            if (string.IsNullOrEmpty(serverSigningSpkiBase64) || manifest == null || string.IsNullOrEmpty(manifest.Signature))
            {
                return false;
            }
            var sig = Convert.FromBase64String(manifest.Signature);
            // The signature covers only version, hash and size as framed by the transcript; other
            // manifest fields are not protected.
            var data = UpdateManifestTranscript.Build(manifest.Version, manifest.Sha256, manifest.SizeBytes);
            using var serverEcdsa = ECDsa.Create();
            serverEcdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(serverSigningSpkiBase64), out _);
            // Expects a DER-encoded signature; a raw r||s signature fails here and returns false.
            return serverEcdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Strict x.y.z version parsing and comparison for update decisions.
/// </summary>
public static class UpdateVersion
{
    public static bool IsValid(string? version) =>
        !string.IsNullOrEmpty(version) && Regex.IsMatch(version, @"^[0-9]+\.[0-9]+\.[0-9]+\z");
    /// <summary>
    /// Assumes both inputs passed IsValid; a non-numeric part makes int.Parse throw, and a part
    /// above int.MaxValue overflows.
    /// </summary>
    public static int Compare(string left, string right)
    {
        var l = left.Split('.');
        var r = right.Split('.');
        // Missing parts count as zero, so "1.2" equals "1.2.0".
        int count = Math.Max(l.Length, r.Length);
        for (int i = 0; i < count; i++)
        {
            // Parts compare numerically, so "1.10.0" is newer than "1.9.0".
            int lv = i < l.Length ? int.Parse(l[i]) : 0;
            int rv = i < r.Length ? int.Parse(r[i]) : 0;
            if (lv != rv)
            {
                return lv > rv ? 1 : -1;
            }
        }
        return 0;
    }
}

/// <summary>Result of asking the server whether an update is available.</summary>
public sealed record UpdateCheckResult(bool IsUpdateAvailable, UpdateManifestDto? Manifest, string? Error)
{
    /// <summary>Singleton sentinel: no update found and no error.</summary>
    public static UpdateCheckResult None { get; } = new(false, null, null);

    /// <summary>Convenience factory to build a failed result with an error message.</summary>
    public static UpdateCheckResult Failed(string error) => new(false, null, error);
}

/// <summary>
/// A staged update ready to be installed.
/// </summary>
public sealed record StagedUpdate(
    string StagedDir, string TargetVersion, string RelaunchExeName, string StagedSha256);

/// <summary>Progress report for an update in flight.</summary>
public readonly record struct UpdateProgress(UpdatePhase Phase, double Fraction);

/// <summary>
/// Everything the update helper process needs to perform the swap.
/// </summary>
public sealed record UpdateSession(
    int TargetProcessId, string CurrentVersion, string TargetVersion,
    string StagedDir, string InstallDir, string RollbackDir,
    string RelaunchExePath, string LogPath, string StagedSha256);

/// <summary>
/// Hashing for a fully staged update directory, using length-prefixed, path-sorted framing.
/// </summary>
public static class UpdateStagedBuildIntegrity
{
    /// <summary>Lowercase SHA-256 over every file under <paramref name="dir"/>, recursively.</summary>
    public static string ComputeDirectoryHash(string dir)
    {
        var fullDir = Path.GetFullPath(dir);
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var files = Directory.EnumerateFiles(fullDir, "*", SearchOption.AllDirectories)
            .Select(Path.GetFullPath)
            .OrderBy(f => Path.GetRelativePath(fullDir, f).Replace('\\', '/'), StringComparer.Ordinal);
        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(fullDir, file).Replace('\\', '/');
            AppendLengthPrefixed(incremental, relative);
            var bytes = File.ReadAllBytes(file);
            // The length goes in as invariant decimal text, then the file's own SHA-256, so each
            // entry is path, size, digest.
            AppendLengthPrefixed(incremental, ((long)bytes.Length).ToString(System.Globalization.CultureInfo.InvariantCulture));
            incremental.AppendData(SHA256.HashData(bytes));
        }
        // Lowercase hex, 64 characters, for comparison with StagedSha256.
        return Convert.ToHexString(incremental.GetHashAndReset()).ToLowerInvariant();
    }
    private static void AppendLengthPrefixed(IncrementalHash incremental, string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        // A fixed 4-byte little-endian length before each string keeps adjacent fields
        // unambiguous, so "ab"+"c" and "a"+"bc" hash differently.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        incremental.AppendData(length);
        incremental.AppendData(bytes);
    }
}
