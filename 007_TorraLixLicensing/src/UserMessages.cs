namespace TorraLix.Licensing;

/// <summary>User-facing text for license client failures that carry no server message.</summary>
internal static class UserMessages
{
    // Server unreachable, or the request timed out.
    public const string NetworkError =
        "Could not reach the TorraLix licensing server. Check your connection and please try again.";
    // A heartbeat answered 2xx with a body that is not a heartbeat response.
    public const string HeartbeatUnexpectedBody =
        "The licensing server sent an unreadable heartbeat response. Please try again.";
    // An activation answered 2xx with an empty (null) body.
    public const string UnexpectedServerBody =
        "The licensing server sent an empty response. Please try again.";
}
