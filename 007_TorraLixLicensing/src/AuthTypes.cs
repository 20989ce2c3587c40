/*
 * Declares the session, authentication-failure and update-phase enums, plus a transport interface
 * that fetches an optional update manifest and downloads the update as raw bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorraLix.Licensing;

public enum SessionState { Inactive, Activating, Active, Lost }

public enum AuthFailure
{
    /// <summary>
    /// None is zero, so a default AuthFailure value means no failure.
    /// </summary>
    None = 0,
    InvalidKey,
    InvalidCredentials,
    Revoked,
    Expired,
    HwidMismatch,
    SessionInvalid,
    Network,
    Unexpected,
}

public enum UpdatePhase { Downloading, Verifying, Extracting, Launching }

public interface IUpdateTransport
{
    Task<UpdateManifestDto?> FetchManifestAsync(CancellationToken ct);
    Task<byte[]> DownloadAsync(IProgress<double>? progress, CancellationToken ct);
}
