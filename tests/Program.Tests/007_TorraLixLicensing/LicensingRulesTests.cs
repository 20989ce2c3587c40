#pragma warning disable CA1416 // HardwareId is marked Windows-only; off Windows its registry and volume inputs are empty.
using System.Security.Cryptography;
using System.Text;
using TorraLix.Licensing;

namespace Program.Tests.Licensing;

public class LicensingRulesTests
{
    /// <summary>A well-formed manifest whose signature comes from a throwaway key, never the pinned one.</summary>
    internal static UpdateManifestDto ManifestSignedByAnotherKey(string version)
    {
        var sha = Convert.ToHexString(SHA256.HashData("release"u8)).ToLowerInvariant();
        return new UpdateManifestDto(version, sha, 7, SignWithThrowawayKey(UpdateManifestTranscript.Build(version, sha, 7)));
    }

    private static string SignWithThrowawayKey(byte[] transcript)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(other.SignData(transcript, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void HardwareIdIsAStableSha256OfTheDeviceSignals()
    {
        var id = HardwareId.Current();

        Assert.Equal(id, HardwareId.Current());
        Assert.Matches("^[0-9A-F]{64}$", id);
        if (OperatingSystem.IsLinux()) // no registry and no volume serial here: only the machine name is left
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TORRALIX-HWID-v1|" + Environment.MachineName))), id);
    }

    [Fact]
    public async Task DownloadAndStageRefusesAManifestNotSignedByThePinnedKey()
    {
        var transport = new RecordingTransport();
        var staging = Directory.CreateTempSubdirectory("update-staging-");
        try
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateService(transport, "1.0.0")
                .DownloadAndStageAsync(ManifestSignedByAnotherKey("9.9.9"), staging.FullName + Path.DirectorySeparatorChar));

            Assert.Equal("Manifest signature verification failed", ex.Message);
            Assert.False(transport.Downloaded);
            Assert.Empty(staging.EnumerateFileSystemInfos());
        }
        finally
        {
            staging.Delete(recursive: true);
        }
    }

    [Fact]
    public void ActivationAndHeartbeatResponsesNotSignedByThePinnedKeyFailClosed()
    {
        using var exchange = new OffsetKeyExchange();
        var hwid = new string('A', 64);
        var wrapped = new WrappedOffsetKeyDto(exchange.PublicKeyBase64, "AAAAAAAAAAAAAAAA", "AAAA", "AAAAAAAAAAAAAAAAAAAAAA==");
        var activation = new ActivateResponseDto("token", 3600, wrapped, SignWithThrowawayKey(ActivationTranscript.Build(
            exchange.PublicKeyBase64, wrapped.ServerPublicKey, wrapped.Nonce, wrapped.Ciphertext, wrapped.Tag, "token", hwid, 3600)));
        var heartbeat = new HeartbeatResponseDto("token", 3600, SignWithThrowawayKey(HeartbeatTranscript.Build("token", hwid, 3600)));

        Assert.True(ActivationSignatureVerifier.IsEnforced);
        Assert.False(ActivationSignatureVerifier.Verify(exchange.PublicKeyBase64, activation, hwid));
        Assert.False(ActivationSignatureVerifier.Verify(exchange.PublicKeyBase64, activation with { Signature = null }, hwid));
        Assert.False(ActivationSignatureVerifier.VerifyHeartbeat(heartbeat, hwid));
        Assert.False(ActivationSignatureVerifier.VerifyHeartbeat(heartbeat with { Signature = "not base64!" }, hwid));
    }

    [Fact]
    public void RootAndPackageManifestsNotSignedByThePinnedKeyFailClosed()
    {
        var sha = new string('a', 64);
        RootManifestEntryDto[] entries = [new("core", "1.2.3", sha, 10, "1.0.0")];
        var root = new RootManifestDto("stable", 4, "1.0.0", entries, "2026-01-01T00:00:00Z",
            SignWithThrowawayKey(PackageManifestTranscript.BuildRoot("stable", 4, "1.0.0", entries)));
        var package = new PackageManifestDto("core", "1.2.3", sha, 10, "1.0.0", "2026-01-01T00:00:00Z",
            SignWithThrowawayKey(PackageManifestTranscript.BuildPackage("core", "1.2.3", sha, 10, "1.0.0")));

        var pinned = new PackageManifestVerifier();
        Assert.True(pinned.IsEnforced);
        Assert.False(pinned.VerifyRoot(root));
        Assert.False(pinned.VerifyPackage(package));
        Assert.False(pinned.VerifyRoot(root with { Signature = "not base64!" }));

        // With no pin the verifier is not enforced, and still passes nothing.
        var unpinned = new PackageManifestVerifier("");
        Assert.False(unpinned.IsEnforced);
        Assert.False(unpinned.VerifyRoot(root));
        Assert.False(unpinned.VerifyPackage(package));
    }

    [Fact]
    public void VerifyEngineMatchesOnlyTheExactSizeAndSha256Pin()
    {
        byte[] payload = "release asset"u8.ToArray();
        string pin = Convert.ToHexString(SHA256.HashData(payload)); // uppercase
        string otherPin = Convert.ToHexString(SHA256.HashData("other asset"u8));

        Assert.True(VerifyEngine.VerifyBytes(payload, $" {pin}\n", payload.Length));
        Assert.False(VerifyEngine.VerifyBytes(payload, pin, payload.Length + 1));
        Assert.False(VerifyEngine.VerifyBytes(payload, otherPin, payload.Length));
        Assert.False(VerifyEngine.VerifyBytes(payload, "", payload.Length));

        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, payload);
        Assert.True(VerifyEngine.VerifyFile(file, pin.ToLowerInvariant(), payload.Length));
        Assert.False(VerifyEngine.VerifyFile(file, otherPin, payload.Length));
        File.Delete(file);
        Assert.False(VerifyEngine.VerifyFile(file, pin, payload.Length));
    }

    [Theory]
    [InlineData("1.2.3", true)]
    [InlineData("1.2.3\n", false)]
    [InlineData("1.\u0662.3", false)] // a non-ASCII digit, which Compare cannot parse
    [InlineData("1.2", false)]
    public void UpdateVersionIsStrictlyXyz(string version, bool valid)
        => Assert.Equal(valid, UpdateVersion.IsValid(version));

    [Fact]
    public void UpdateVersionComparesPartsNumerically()
    {
        Assert.Equal(1, UpdateVersion.Compare("1.10.0", "1.9.0"));
        Assert.Equal(0, UpdateVersion.Compare("1.2", "1.2.0"));
    }

    [Theory]
    [InlineData(120, 60)]
    [InlineData(3600, 150)]
    [InlineData(61, 30)]
    public void HeartbeatIntervalIsHalfTheExpiryClampedToTheDeadline(int expiresInSeconds, int seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), LicenseSession.IntervalFromExpiry(expiresInSeconds));

    [Fact]
    public void NetworkFailuresAreToleratedOnlyWithinFiveMinutesOfTheLastContact()
    {
        var last = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(LicenseSession.IsRecentWakeGap(last, last.AddMinutes(5).AddTicks(-1)));
        Assert.False(LicenseSession.IsRecentWakeGap(last, last.AddMinutes(5)));
    }

    private sealed class RecordingTransport : IUpdateTransport
    {
        public bool Downloaded { get; private set; }

        public Task<UpdateManifestDto?> FetchManifestAsync(CancellationToken ct) => Task.FromResult<UpdateManifestDto?>(null);

        public Task<byte[]> DownloadAsync(IProgress<double>? progress, CancellationToken ct)
        {
            Downloaded = true;
            return Task.FromResult(Array.Empty<byte>());
        }
    }
}
