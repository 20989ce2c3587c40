#pragma warning disable CA1416 // LicenseSession and HardwareId are marked Windows-only; off Windows the HWID inputs fall back.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TorraLix.Licensing;

namespace Program.Tests.Licensing;

/// <summary>Starts stubs/licence-server/server.py (the always-refusing stand-in) on a free loopback port.</summary>
public sealed class LicenceServerFixture : IDisposable
{
    private readonly Process _server;

    public string BaseUrl { get; }
    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("licence-updates-").FullName;

    public LicenceServerFixture()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "TorraLix.sln"))) root = root.Parent!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "licence-server", "server.py"));
        start.ArgumentList.Add("0");
        start.ArgumentList.Add(UpdatesDir);
        _server = Process.Start(start)!;
        _server.BeginErrorReadLine(); // the request log is not needed
        var ready = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("licence stand-in did not start");
        BaseUrl = ready[ready.IndexOf("http://", StringComparison.Ordinal)..];
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        _server.Dispose();
        Directory.Delete(UpdatesDir, recursive: true);
    }
}

public class LicenceServerTests(LicenceServerFixture server) : IClassFixture<LicenceServerFixture>
{
    [Theory]
    [InlineData("", false, AuthFailure.InvalidKey, "Licence key not recognised.")]
    [InlineData("", true, AuthFailure.InvalidCredentials, "E-mail or password not recognised.")]
    [InlineData("revoked/", false, AuthFailure.Revoked, "This licence has been revoked.")]
    [InlineData("hwid-mismatch/", true, AuthFailure.HwidMismatch, "This licence is bound to another device.")]
    [InlineData("expired/", false, AuthFailure.Expired, "This licence has expired.")]
    public async Task ActivationIsRefusedAndHandsNothingOut(string variant, bool account, AuthFailure failure, string message)
    {
        using var client = new AuthClient($"{server.BaseUrl}/{variant}");
        using var session = new LicenseSession(client);

        var result = account
            ? await session.ActivateWithAccountAsync(" user@example.com ", "password")
            : await session.ActivateAsync(" AAAA-BBBB-CCCC ");

        // The stand-in answers 400 when the body lacks the client's fields, so these also prove the wire shape.
        Assert.False(result.Ok);
        Assert.Equal((failure, message), (result.Failure, result.Message));
        AssertNothingHandedOut(session);
    }

    [Fact]
    public async Task ActivationWithNoServerListeningIsANetworkFailure()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var client = new AuthClient($"http://127.0.0.1:{port}");
        using var session = new LicenseSession(client);

        var result = await session.ActivateAsync("AAAA-BBBB-CCCC");

        Assert.Equal((false, AuthFailure.Network, UserMessages.NetworkError), (result.Ok, result.Failure, result.Message));
        AssertNothingHandedOut(session);
    }

    [Fact]
    public async Task HeartbeatAndSessionHandOffAreRefused()
    {
        using var client = new AuthClient(server.BaseUrl);
        var beat = await client.HeartbeatAsync("handed-off-token");
        Assert.Equal((false, AuthFailure.SessionInvalid), (beat.Ok, beat.Failure));

        using var session = new LicenseSession(client);
        Assert.False(await session.AdoptHandedOffSessionAsync(" ", [1, 2, 3]));
        Assert.False(await session.AdoptHandedOffSessionAsync("handed-off-token", []));
        Assert.False(await session.AdoptHandedOffSessionAsync("handed-off-token", [1, 2, 3]));
        AssertNothingHandedOut(session);
    }

    [Theory]
    [InlineData(null, null)] // no manifest.json: 404
    [InlineData("not json", null)]
    [InlineData("9.9.9", "Update manifest signature verification failed")]
    [InlineData("9.9", "Update manifest version invalid")]
    public async Task UpdateCheckAgainstTheStandIn(string? served, string? error)
    {
        var path = Path.Combine(server.UpdatesDir, "manifest.json");
        if (served is null) File.Delete(path);
        else File.WriteAllText(path, char.IsDigit(served[0])
            ? JsonSerializer.Serialize(LicensingRulesTests.ManifestSignedByAnotherKey(served), JsonSerializerOptions.Web)
            : served);
        // A session that is not Active has no token, as in the example.
        using var transport = new HttpUpdateTransport(null!, server.BaseUrl);

        var result = await new UpdateService(transport, "1.0.0").CheckAsync();

        Assert.Equal(error is null ? UpdateCheckResult.None : UpdateCheckResult.Failed(error), result);
    }

    private static void AssertNothingHandedOut(LicenseSession session)
    {
        Assert.Equal(SessionState.Inactive, session.State);
        Assert.False(session.IsActive);
        Assert.False(session.TryGetOffsetsKey(out var key));
        Assert.Empty(key);
        Assert.Null(session.CurrentSessionToken);
        Assert.Null(session.LastContactUtc);
    }
}
