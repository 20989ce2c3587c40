namespace TorraLix.Licensing;

/// <summary>
/// License server endpoints and the heartbeat auth scheme. The paths are relative (no leading '/'),
/// so they resolve under the base address given to <see cref="AuthClient"/>, path part included.
/// </summary>
internal static class BuildConstants
{
    public const string ActivatePath = "v1/activate";
    public const string ActivateAccountPath = "v1/activate/account";
    public const string HeartbeatUrl = "v1/heartbeat";
    // The same scheme carries the session token to the update server (HttpUpdateTransport).
    public const string HeartbeatAuthScheme = "Session";
}
