// Example for part 007: activation and an update check against the licence and update servers
// at the base URL given as the argument (for example the stand-in in stubs/licence-server).
// Usage: dotnet run --project examples/007_TorraLixLicensing -- <licence base URL> [update base URL]
#pragma warning disable CA1416 // LicenseSession is marked Windows-only; off Windows its HWID inputs fall back (HardwareId).
using TorraLix.Licensing;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <licence base URL> [update base URL]");
    return 2;
}
string licenceUrl = args[0];
string updateUrl = args.Length > 1 ? args[1] : licenceUrl;

using var session = new LicenseSession(new AuthClient(licenceUrl));
session.SessionLost += (_, e) => Console.WriteLine($"session lost: {e.Reason} {e.Message}");

Print("key activation", await session.ActivateAsync("AAAA-BBBB-CCCC-DDDD"));
Print("account activation", await session.ActivateWithAccountAsync("user@example.com", "password"));

// Null unless the session is Active; the update request then carries the scheme alone.
using var transport = new HttpUpdateTransport(session.CurrentSessionToken!, updateUrl);
string currentVersion = typeof(Program).Assembly.GetName().Version!.ToString(3);
var update = await new UpdateService(transport, currentVersion).CheckAsync();
Console.WriteLine($"update check (current {currentVersion}): available={update.IsUpdateAvailable} " +
    $"version={update.Manifest?.Version ?? "-"} error={update.Error ?? "-"}");
return 0;

void Print(string what, AuthCallResult<bool> result)
{
    bool keyHandedOut = session.TryGetOffsetsKey(out var key);
    Console.WriteLine($"{what}: Ok={result.Ok} Failure={result.Failure} Message=\"{result.Message}\"");
    Console.WriteLine($"  State={session.State} offsets key handed out={keyHandedOut} ({key.Length} bytes) " +
        $"session token={(session.CurrentSessionToken is null ? "none" : "present")}");
}
