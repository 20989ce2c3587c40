namespace TorraLix.Licensing;

/// <summary>
/// Reason carries the heartbeat failure; Message is the user-facing text.
/// </summary>
public sealed record SessionLostEventArgs(AuthFailure Reason, string Message);
