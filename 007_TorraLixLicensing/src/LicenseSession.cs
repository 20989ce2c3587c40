using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace TorraLix.Licensing;

/// <summary>
/// Semi-online session orchestrator (client-license-auth Decisions 2 + 3, CLIENT_CONTRACT §5/§9).
///
/// Lifecycle: ActivateAsync → validate signature → open session + background heartbeat.
///
/// Requirement 5e / CP3: TryGetOffsetsKey hands out no key unless state is Active. Lost state clears the key.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LicenseSession : IDisposable
{
    /// <summary>
    /// Network failures are tolerated until this much time has passed since the last contact. It
    /// also caps the heartbeat interval at half its value, 150 s.
    /// </summary>
    private static readonly TimeSpan HeartbeatFailureDeadline = TimeSpan.FromMinutes(5);

    private readonly AuthClient _client;
    private readonly bool _ownsClient;
    private readonly object _gate = new();

    // State protected by _gate.
    private string? _sessionToken;
    /// <summary>
    /// Heartbeat verification binds to the hardware id captured at activation or adoption. It is
    /// not re-read on each beat.
    /// </summary>
    private string? _activationHardwareId;
    private byte[]? _offsetsKey;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    /// <summary>
    /// default(DateTime) means "never contacted"; LastContactUtc maps it to null.
    /// </summary>
    private DateTime _lastContactUtc;

    private readonly Func<string, ActivateResponseDto, string, bool> _verifyActivation;
    private readonly Func<HeartbeatResponseDto, string, bool> _verifyHeartbeat;

    public SessionState State { get; private set; } = SessionState.Inactive;

    /// <summary>
    /// CP3 — the raw session token, under the session gate (mirrors TryGetOffsetsKey),
    /// for the signed process handoff only (Server with-license-process-handoff).
    /// Not a CLIENT_CONTRACT transport change. Null unless Active.
    /// </summary>
    public string? CurrentSessionToken
    {
        get
        {
            lock (_gate)
            {
                return State == SessionState.Active ? _sessionToken : null;
            }
        }
    }

    /// <summary>
    /// The most recent time (UTC) of a successful contact with the server; null if never contacted.
    /// </summary>
    public DateTime? LastContactUtc
    {
        get
        {
            lock (_gate)
            {
                return _lastContactUtc == default ? null : _lastContactUtc;
            }
        }
    }

    /// <summary>
    /// Fires once when the session transitions Lost. Raised on the heartbeat worker thread — handlers must
    /// marshal to a UI dispatcher themselves if they touch UI (see C1).
    /// </summary>
    public event EventHandler<SessionLostEventArgs>? SessionLost;

    public LicenseSession(AuthClient? client = null,
                          Func<string, ActivateResponseDto, string, bool>? verifyActivation = null,
                          Func<HeartbeatResponseDto, string, bool>? verifyHeartbeat = null)
    {
        // Only a client created here is disposed in Dispose; a caller-supplied client stays the
        // caller's.
        _ownsClient = client is null;
        _client = client ?? new AuthClient();
        _verifyActivation = verifyActivation ?? ActivationSignatureVerifier.Verify;
        _verifyHeartbeat = verifyHeartbeat ?? ActivationSignatureVerifier.VerifyHeartbeat;
    }

    /// <summary>
    /// Activate, start the session, and keep it alive with heartbeats until disposed.
    /// The heartbeat loop runs independently of any Authenticating UI: Authenticating is NOT idle
    /// (an open connect panel must not end the session — Decision 2).
    /// </summary>
    public async Task<AuthCallResult<bool>> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        State = SessionState.Activating;
        var hardwareId = HardwareId.Current();
        // Disposing the exchange discards the ephemeral private key, so unwrapping must finish
        // inside CompleteActivation, before this method returns.
        using var exchange = new OffsetKeyExchange();

        var response = await _client.ActivateAsync(licenseKey.Trim(), hardwareId, exchange.PublicKeyBase64, ct);

        return CompleteActivation(response, exchange, hardwareId);
    }

    /// <summary>
    /// Account Login flow (contract v1.3, Server with-license-account-login): account
    /// email+password in place of the entered license key. The key is server-side account state;
    /// the client learns only success/fail and display metadata. Signature handling, session
    /// start (identical expiresInSeconds loop contract), heartbeat link and the Lost policy are
    /// the same as <see cref="ActivateAsync"/> (§8.3).
    /// </summary>
    public async Task<AuthCallResult<bool>> ActivateWithAccountAsync(string email, string password, CancellationToken ct = default)
    {
        State = SessionState.Activating;
        var hardwareId = HardwareId.Current();
        using var exchange = new OffsetKeyExchange();

        // The email is trimmed but the password is passed as entered, since whitespace in a
        // password is significant.
        var response = await _client.ActivateAccountAsync(email.Trim(), password, hardwareId, exchange.PublicKeyBase64, ct);

        return CompleteActivation(response, exchange, hardwareId);
    }

    private AuthCallResult<bool> CompleteActivation(AuthCallResult<ActivateResponseDto> response, OffsetKeyExchange exchange, string hardwareId)
    {
        // Any failure returns the state to Inactive. Failure is read as set whenever Ok is false.
        if (!response.Ok || response.Value is null)
        {
            State = SessionState.Inactive;
            return AuthCallResult<bool>.Fail(response.Failure!, response.Message);
        }

        // Verification runs before unwrapping, so no key is derived from an unverified response.
        if (!_verifyActivation(exchange.PublicKeyBase64, response.Value, hardwareId))
        {
            State = SessionState.Inactive;
            return AuthCallResult<bool>.Fail(AuthFailure.Unexpected,
                "The server's response could not be verified. Please try again.");
        }

        byte[] key;
        try
        {
            var wrapped = response.Value.WrappedOffsetKey;
            key = exchange.Unwrap(wrapped.ServerPublicKey, wrapped.Nonce, wrapped.Ciphertext, wrapped.Tag);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            State = SessionState.Inactive;
            return AuthCallResult<bool>.Fail(AuthFailure.Unexpected,
                "Secure key exchange failed. Please try again.");
        }

        // Token, key, state and loop start change under one lock, so a reader never sees Active
        // without a key.
        lock (_gate)
        {
            _sessionToken = response.Value.SessionToken;
            _activationHardwareId = hardwareId;
            ReplaceSecret(ref _offsetsKey, key);
            State = SessionState.Active;
            _lastContactUtc = DateTime.UtcNow;
            // First beat example: expiresInSeconds 600 gives 300, clamped to 150 s.
            StartHeartbeatLoop(response.Value.ExpiresInSeconds);
        }

        return AuthCallResult<bool>.Success(true);
    }

    /// <summary>
    /// Lets a detected game take over an auth-window-authenticated session without a second
    /// seat/session (CLIENT_CONTRACT §3.1). Starts the heartbeat loop and the orchestrator-owned
    /// offsets-key lifecycle; the window-side expiry watchdog becomes a no-op afterwards
    /// (NotifyHandedOff). Contract v1.4 / Client game-process-session-handoff: the effective
    /// proof is the SERVER-SIDE first heartbeat — it MUST succeed before authenticated state and
    /// key release (client "heartbeat-before-expose"), never assumed from adoption alone. On any
    /// failure nothing is exposed, the loop never starts, and the result is false; a later
    /// heartbeat failure is genuine revocation and transitions Lost (§6.1).
    /// </summary>
    public async Task<bool> AdoptHandedOffSessionAsync(string sessionToken, byte[] offsetsKey, CancellationToken ct = default)
    {
        // Empty input is rejected before any network call.
        if (string.IsNullOrWhiteSpace(sessionToken) || offsetsKey is null || offsetsKey.Length == 0)
        {
            return false;
        }

        var hardwareId = HardwareId.Current();

        // Heartbeat-before-expose: prove the handed-off session server-side BEFORE
        // exposing it (Session Lifecycle Extension mandatory rule).
        var response = await _client.HeartbeatAsync(sessionToken, ct);
        if (!response.Ok || response.Value is null || !_verifyHeartbeat(response.Value, hardwareId))
        {
            return false;
        }

        lock (_gate)
        {
            // If an activation became Active while the heartbeat was in flight, adoption declines.
            // The live session is not replaced and no second loop starts.
            if (State == SessionState.Active)
            {
                return false;
            }

            // The server-returned token is stored, not the one handed in, in case the server
            // issued a different one.
            _sessionToken = response.Value.SessionToken;
            _activationHardwareId = hardwareId;
            // The stored copy is owned here and zeroed on replacement, so it must not alias the
            // caller's buffer.
            ReplaceSecret(ref _offsetsKey, (byte[])offsetsKey.Clone());
            State = SessionState.Active;
            _lastContactUtc = DateTime.UtcNow;
            StartHeartbeatLoop(response.Value.ExpiresInSeconds);
        }

        return true;
    }

    /// <summary>
    /// The active session's offsets key copy; empty and false unless state is Active (Lost clears it — CP3).
    /// </summary>
    public bool TryGetOffsetsKey(out byte[] key)
    {
        lock (_gate)
        {
            if (State == SessionState.Active && _offsetsKey is not null)
            {
                // A clone is returned so callers cannot alter the stored key, and zeroing it later
                // does not touch the caller's copy.
                key = (byte[])_offsetsKey.Clone();
                return true;
            }
        }

        key = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Injection-time clearing hook: the consumer (Slice 7) calls this after writing the key into the
    /// injected payload's memory (CLIENT_CONTRACT §7) so no long-lived owned copy remains.
    /// Does not end the session.
    /// </summary>
    public void ClearOffsetsKey()
    {
        lock (_gate)
        {
            // The state stays Active, but TryGetOffsetsKey returns false from now on.
            ReplaceSecret(ref _offsetsKey, null);
        }
    }

    private void StartHeartbeatLoop(int firstIntervalSeconds)
    {
        _loopCts = new CancellationTokenSource();
        _loopTask = Task.Run(() => RunHeartbeatLoopAsync(IntervalFromExpiry(firstIntervalSeconds), _loopCts!.Token));
    }

    /// <summary>
    /// Contract v1.3.0: honor the server's expiresInSeconds as "no earlier than seconds from
    /// now" (clamped to matching App Session Bounds at every call site, IDs: client-heartbeat-interval-honored,
    /// client-heartbeat-interval-clamp-double, client-heartbeat-interval-clamp-lower).
    /// </summary>
    internal static TimeSpan IntervalFromExpiry(int expiresInSeconds)
    {
        // upper = 300 / 2 = 150. Examples: 600 → 150, 100 → 50, 20 → 30, 0 → 30.
        var upper = (int)(HeartbeatFailureDeadline.TotalSeconds / 2.0);
        return TimeSpan.FromSeconds(System.Math.Clamp(expiresInSeconds / 2, 30, upper));
    }

    /// <summary>
    /// §11 client-license-laptop-sleep-grace: true while the gap since the last contact is shorter than
    /// HeartbeatFailureDeadline — a network failure inside that window is retried on the next beat.
    /// Pure gate so the policy is CI-verifiable.
    /// </summary>
    internal static bool IsRecentWakeGap(DateTime lastContactUtc, DateTime nowUtc) =>
        nowUtc - lastContactUtc < HeartbeatFailureDeadline;

    private async Task RunHeartbeatLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The interval is fixed when the loop starts; later heartbeat responses do not
                // change it.
                await Task.Delay(interval, ct);
            }
            catch (TaskCanceledException)
            {
                return; // disposed / session ended normally
            }

            string? token;
            lock (_gate)
            {
                token = _sessionToken;
            }

            // A null token means the session was lost or disposed, so the loop ends without a
            // request.
            if (token is null)
            {
                return;
            }

            var response = await _client.HeartbeatAsync(token, ct);

            if (response.Ok && response.Value is not null)
            {
                string? hardwareId;
                lock (_gate)
                {
                    hardwareId = _activationHardwareId;
                }

                // Refresh the timer for the server-returned session token after
                // same-account preempt (CLIENT_CONTRACT §9). Verification still binds to the original
                // activation hardware id in this slice.
                if (!_verifyHeartbeat(response.Value, hardwareId ?? string.Empty))
                {
                    OnSessionLost(AuthFailure.SessionInvalid, "The server's response could not be verified.");
                    return;
                }

                lock (_gate)
                {
                    // The server may return a different token; later beats use it.
                    _sessionToken = response.Value.SessionToken;
                    _lastContactUtc = DateTime.UtcNow;
                }
                continue;
            }

            // Network failures are tolerated until HeartbeatFailureDeadline has passed since the last contact.
            if (response.Failure == AuthFailure.Network)
            {
                DateTime lastContact;
                lock (_gate)
                {
                    lastContact = _lastContactUtc;
                }
                if (IsRecentWakeGap(lastContact, DateTime.UtcNow))
                {
                    // A network failure inside the grace window is retried after another full
                    // interval.
                    continue;
                }
                OnSessionLost(AuthFailure.Network,
                    $"Could not reach the TorraLix licensing server for more than {HeartbeatFailureDeadline.TotalMinutes:0} minutes.");
                return;
            }

            // Any other failure ends the session immediately.
            OnSessionLost(response.Failure!, response.Message!);
            return;
        }
    }

    private void OnSessionLost(AuthFailure failure, string message)
    {
        lock (_gate)
        {
            // Lost is entered and reported at most once.
            if (State == SessionState.Lost)
            {
                return;
            }

            State = SessionState.Lost;
            _sessionToken = null;
            ReplaceSecret(ref _offsetsKey, null);
        }

        // Raised outside the lock, so handlers can read session properties without deadlocking on
        // _gate.
        SessionLost?.Invoke(this, new SessionLostEventArgs(failure, message));
    }

    private static void ReplaceSecret(ref byte[]? target, byte[]? value)
    {
        if (target is not null)
        {
            // Zeroed in place: any other holder of this same array sees zeros too.
            CryptographicOperations.ZeroMemory(target);
        }

        target = value;
    }

    public bool IsActive => State == SessionState.Active;

    public void Dispose()
    {
        try
        {
            _loopCts?.Cancel();
        }
        catch
        {
            // already disposed
        }

        try
        {
            // The wait is bounded so Dispose cannot hang on a heartbeat call that ignores
            // cancellation.
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // best effort
        }

        _loopCts?.Dispose();

        lock (_gate)
        {
            // Disposal ends in Inactive, not Lost, so SessionLost is not raised.
            State = SessionState.Inactive;
            _sessionToken = null;
            ReplaceSecret(ref _offsetsKey, null);
        }

        if (_ownsClient)
        {
            _client.Dispose();
        }
    }
}
