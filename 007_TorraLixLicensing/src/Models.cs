namespace TorraLix.Licensing;

// Wrapped offset key envelope returned by the backend on activation.
public sealed record WrappedOffsetKeyDto(string ServerPublicKey, string Nonce, string Ciphertext, string Tag);

// Request to activate a license key bound to a device.
public sealed record ActivateRequestDto(string LicenseKey, string Hwid, string EphPublicKey, string? ClientVersion = null);

// Request to activate through account e-mail and password, bound to a device.
public sealed record AccountActivateRequestDto(
    string Email,
    string Password,
    string Hwid,
    string EphPublicKey,
    string? ClientVersion = null);

// Backend response on successful activation.
public sealed record ActivateResponseDto(
    string SessionToken,
    int ExpiresInSeconds,
    WrappedOffsetKeyDto WrappedOffsetKey,
    string? Signature = null);

// Backend response on successful heartbeat refresh.
public sealed record HeartbeatResponseDto(
    string SessionToken,
    int ExpiresInSeconds,
    string? Signature = null);

// Error envelope for 4xx/5xx responses.
public sealed record ErrorResponseDto(string Error, string Message);
