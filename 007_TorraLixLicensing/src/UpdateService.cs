using System.Security.Cryptography;
using System.Text;

namespace TorraLix.Licensing;

/// <summary>
/// Orchestrates the in-app auto-update lifecycle.
///
/// Transport: FetchManifestAsync/DownloadAsync go through the IUpdateTransport seam so the
/// orchestration is testable without a real HTTP stack. Production uses HttpUpdateTransport.
///
/// Check order: the manifest version and its signature are verified FIRST, before any
/// version comparison - a rejected manifest yields a failed check result and no other side
/// effect. The verifier is constructor-injectable (UpdateManifestVerifier.Verify by default).
/// There is no downgrade gate beyond ordering: only a manifest version that sorts above the
/// installed version is offered.
///
/// DownloadAndStageAsync throws InvalidOperationException on an invalid or unsigned manifest,
/// a size or sha256 mismatch, a staging target outside the staging root, or a release asset
/// without the app binary. It returns a StagedUpdate ready for the handoff step.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Shared default verifier delegate, created on first use.</summary>
    private static class DefaultVerifier
    {
        /// <summary>
        /// Filled on the first construction without an injected verifier. A race between
        /// constructors can only assign the same method group twice.
        /// </summary>
        public static Func<UpdateManifestDto, bool>? Instance;
    }

    private IUpdateTransport _transport;
    private string _currentVersion;
    private string _relaunchExeName;
    private readonly Func<UpdateManifestDto, bool> _verifySignature;

    public UpdateService(
        IUpdateTransport transport,
        string currentVersion,
        string relaunchExeName = "TorraLix.App.exe",
        Func<UpdateManifestDto, bool>? verifySignature = null)
    {
        _transport = transport;
        _currentVersion = currentVersion;
        _relaunchExeName = relaunchExeName;
        // An injected verifier takes precedence. Otherwise every instance shares one delegate that
        // wraps UpdateManifestVerifier.Verify.
        _verifySignature = verifySignature ?? (DefaultVerifier.Instance ??= UpdateManifestVerifier.Verify);
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        UpdateManifestDto? manifest;
        try
        {
            manifest = await _transport.FetchManifestAsync(ct);
        }
        catch
        {
            // Network/parse failure is not surfaced as Failed: it simply means no update.
            return UpdateCheckResult.None;
        }

        // The transport returns null on a non-success status, and also when the JSON body is the
        // literal null.
        if (manifest is null) return UpdateCheckResult.None;

        // Hard gates BEFORE any version comparison. Primitive reasons only: no sha256,
        // payload, or raw exception crosses into the result.
        if (!UpdateVersion.IsValid(manifest.Version))
        {
            return UpdateCheckResult.Failed("Update manifest version invalid");
        }
        // This is checked again in DownloadAndStageAsync, so a manifest that never went through
        // CheckAsync is still gated.
        if (!_verifySignature(manifest))
        {
            return UpdateCheckResult.Failed("Update manifest signature verification failed");
        }

        // An update is offered only when the installed version is valid (an invalid one never
        // reaches UpdateVersion.Compare) and the manifest version sorts above it.
        return new UpdateCheckResult(
            IsUpdateAvailable: UpdateVersion.IsValid(_currentVersion) && UpdateVersion.Compare(manifest.Version, _currentVersion) > 0,
            Manifest: manifest,
            Error: null);
    }

    public async Task<StagedUpdate> DownloadAndStageAsync(
        UpdateManifestDto manifest,
        string stagingRoot,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (!UpdateVersion.IsValid(manifest.Version)) throw new InvalidOperationException("Manifest version invalid");
        if (!_verifySignature(manifest))
        {
            throw new InvalidOperationException("Manifest signature verification failed");
        }

        progress?.Report(new UpdateProgress(UpdatePhase.Downloading, 0));

        // The transport reports fractions from 0 to 1. They are rewrapped as Downloading progress,
        // so the caller sees only UpdateProgress.
        byte[] zipBytes = await _transport.DownloadAsync(
            progress is null ? null : new Progress<double>(c => progress.Report(
                new UpdateProgress(UpdatePhase.Downloading, c))),
            ct);

        // NaN marks an indeterminate phase that has no fraction to report.
        progress?.Report(new UpdateProgress(UpdatePhase.Verifying, double.NaN));

        // The pinned size and sha256 are checked before anything is written to disk.
        if (zipBytes.Length != manifest.SizeBytes)
            throw new InvalidOperationException($"Size mismatch: {zipBytes.Length} != {manifest.SizeBytes}");
        // Both digests are lowercased, so a pin of "AB12..." matches a computed "ab12...".
        string actual = Convert.ToHexString(SHA256.HashData(zipBytes)).ToLowerInvariant();
        // When the pin's length differs from 64 hex characters, FixedTimeEquals returns false
        // instead of throwing.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual),
            Encoding.ASCII.GetBytes(manifest.Sha256.ToLowerInvariant())))
        {
            throw new InvalidOperationException("sha256 mismatch - TamperedDll");
        }

        progress?.Report(new UpdateProgress(UpdatePhase.Extracting, double.NaN));

        // Containment guard: the extraction target must sit under the normalized staging root,
        // checked with a separator-bounded StartsWith so a sibling-prefixed path
        // ("...staging-evil") is rejected.
        string targetDir = Path.GetFullPath(Path.Combine(stagingRoot, manifest.Version));
        // The trailing separator means the root itself fails the check, so an empty version is
        // rejected. A sibling such as "C:\s-x" also fails against root "C:\s".
        if (!targetDir.StartsWith(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot)) + Path.DirectorySeparatorChar,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Staging target escapes staging root");
        }

        // A pre-existing <version> dir is replaced; the app binary stays inside the staged dir.
        if (Directory.Exists(targetDir)) Directory.Delete(targetDir, recursive: true);
        Directory.CreateDirectory(targetDir);

        // The temp archive sits beside targetDir, not inside it, so it never ends up among the
        // extracted files or in the directory hash.
        string tempZip = Path.Combine(stagingRoot, $"{manifest.Version}.zip.tmp");
        await File.WriteAllBytesAsync(tempZip, zipBytes, ct);
        try
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, targetDir, overwriteFiles: true);
        }
        finally
        {
            // This runs whether extraction succeeded or threw.
            try { File.Delete(tempZip); } catch { /* leftover .zip.tmp is inert */ }
        }

        // Checked after extraction. When it fails, the extracted directory is left in place.
        if (!File.Exists(Path.Combine(targetDir, _relaunchExeName)))
        {
            throw new InvalidOperationException($"Manifest invalid: release asset has no {_relaunchExeName} at its root");
        }

        // The hash is taken only after the binary check, over exactly the files that were
        // extracted.
        return new StagedUpdate(targetDir, manifest.Version, _relaunchExeName,
            UpdateStagedBuildIntegrity.ComputeDirectoryHash(targetDir));
    }
}
