using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace TorraLix.Licensing;

/// <summary>Client for the license server API: key or account activation and the session heartbeat.</summary>
public sealed class AuthClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Sent in every activation request body as `client_version`. Read from the entry assembly's
    // AssemblyInformationalVersionAttribute, minus any "+metadata" suffix; falls back to the assembly
    // version, then null.
    private static readonly string? VersionCode = ReadVersionCode();

    private static string? ReadVersionCode()
    {
        try
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return info?.Split('+')[0] ?? asm.GetName().Version?.ToString(3);
        }
        catch
        {
            // A version lookup failure only omits client_version; it never stops the client from
            // being built.
            return null;
        }
    }
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public AuthClient(string baseUrl = "https://license-server.example", HttpClient? http = null)
    {
        // Disposal is tied to whether the client was created here; a caller's HttpClient is left
        // open.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient();
        // BaseAddress and Timeout are set even on a supplied HttpClient, and HttpClient throws if
        // these are changed after its first request.
        _http.BaseAddress = new Uri(baseUrl, UriKind.Absolute);
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Key activation: presents the user-entered license key, HWID and the session's client-side ephemeral
    /// P-256 public key (X.509 SubjectPublicKeyInfo DER, base64). The response signature is checked by
    /// <see cref="ActivationSignatureVerifier"/>.
    /// </summary>
    public Task<AuthCallResult<ActivateResponseDto>> ActivateAsync(
        string licenseKey, string hwid, string ephPublicKey, CancellationToken ct = default)
    {
        return PostAsync(BuildConstants.ActivatePath,
            new ActivateRequestDto(licenseKey, hwid, ephPublicKey, VersionCode), ct);
    }

    /// <summary>
    /// Account-based activation: presents email + password + HWID + client-side ephemeral P-256 public key
    /// (X.509 SPKI DER, base64) and receives the same response shape as key activation.
    /// </summary>
    public Task<AuthCallResult<ActivateResponseDto>> ActivateAccountAsync(
        string email, string password, string hwid, string ephPublicKey, CancellationToken ct = default)
    {
        return PostAsync(BuildConstants.ActivateAccountPath,
            new AccountActivateRequestDto(email, password, hwid, ephPublicKey, VersionCode), ct);
    }

    /// <summary>
    /// Session heartbeat, authenticated by the current session token.
    /// </summary>
    public async Task<AuthCallResult<HeartbeatResponseDto>> HeartbeatAsync(
        string sessionToken, CancellationToken ct = default)
    {
        try
        {
            // POST with the token in an Authorization header.
            using var req = new HttpRequestMessage(HttpMethod.Post, BuildConstants.HeartbeatUrl);
            // The token is sent under the configured scheme, not always "Bearer".
            req.Headers.Authorization = new AuthenticationHeaderValue(BuildConstants.HeartbeatAuthScheme, sessionToken);
            using var response = await _http.SendAsync(req, ct);
            if (response.IsSuccessStatusCode)
            {
                HeartbeatResponseDto? dto;
                try { dto = await response.Content.ReadFromJsonAsync<HeartbeatResponseDto>(Json, ct); }
                catch (JsonException) { dto = null; }   // malformed body (e.g. an HTML page) → treated as a network failure
                return dto is null
                    ? AuthCallResult<HeartbeatResponseDto>.Fail(AuthFailure.Network, UserMessages.HeartbeatUnexpectedBody)
                    : AuthCallResult<HeartbeatResponseDto>.Success(dto);
            }
            var (failure, message) = await MapFailureAsync(response, ct);
            return AuthCallResult<HeartbeatResponseDto>.Fail(failure, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return AuthCallResult<HeartbeatResponseDto>.Fail(AuthFailure.Network, UserMessages.NetworkError);
        }
    }

    private async Task<AuthCallResult<ActivateResponseDto>> PostAsync<T>(
        string path, T body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, Json, ct);
            if (response.IsSuccessStatusCode)
            {
                // Unlike the heartbeat, a JsonException here is not caught in this method and
                // propagates to the caller.
                var dto = await response.Content.ReadFromJsonAsync<ActivateResponseDto>(Json, ct);
                // A literal JSON null body gives Unexpected rather than Network.
                return dto is null
                    ? AuthCallResult<ActivateResponseDto>.Fail(
                        AuthFailure.Unexpected, UserMessages.UnexpectedServerBody)
                    : AuthCallResult<ActivateResponseDto>.Success(dto);
            }
            var (failure, message) = await MapFailureAsync(response, ct);
            return AuthCallResult<ActivateResponseDto>.Fail(failure, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return AuthCallResult<ActivateResponseDto>.Fail(AuthFailure.Network, UserMessages.NetworkError);
        }
    }

    private static async Task<(AuthFailure, string)> MapFailureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string? code = null;
        string? messageFromServer = null;
        // The error body is read only to refine the category; any parse failure leaves code null
        // and falls back to status-code mapping.
        try
        {
            var err = await response.Content.ReadFromJsonAsync<ErrorResponseDto>(Json, ct);
            if (err is not null)
            {
                code = err.Error;
                messageFromServer = err.Message;
            }
        }
        catch { /* non-JSON body — fall through to status-code mapping */ }

        // Guarded arms must stay above the plain status arm; otherwise a 401 with invalid_key
        // would map to SessionInvalid.
        var failure = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized when code == ErrorCodes.InvalidKey => AuthFailure.InvalidKey,
            HttpStatusCode.Unauthorized when code == ErrorCodes.InvalidCredentials => AuthFailure.InvalidCredentials,
            HttpStatusCode.Unauthorized => AuthFailure.SessionInvalid,
            HttpStatusCode.Forbidden when code == ErrorCodes.LicenseRevoked => AuthFailure.Revoked,
            HttpStatusCode.Forbidden when code == ErrorCodes.HwidMismatch => AuthFailure.HwidMismatch,
            HttpStatusCode.Forbidden => AuthFailure.SessionInvalid,
            HttpStatusCode.Gone => AuthFailure.Expired,
            HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => AuthFailure.Network,
            _ => AuthFailure.Unexpected,
        };

        // When the server sends no message, the enum name such as "SessionInvalid" becomes the
        // message, so Message is never null on this path.
        if (string.IsNullOrEmpty(messageFromServer)) messageFromServer = failure.ToString();
        return (failure, messageFromServer);
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}

/// <summary>Handler outcome. On failure, <see cref="Failure"/> is the category the UI keys off;
/// <see cref="Message"/> is the accompanying text.</summary>
public sealed record AuthCallResult<T>
{
    public bool Ok { get; }
    public T? Value { get; }
    public AuthFailure Failure { get; }
    public string? Message { get; }

    private AuthCallResult(bool ok, T? value, AuthFailure failure, string? message)
    {
        Ok = ok; Value = value; Failure = failure; Message = message;
    }

    public static AuthCallResult<T> Success(T value)
        => new(true, value, AuthFailure.None, null);

    public static AuthCallResult<T> Fail(AuthFailure failure, string? message)
        => new(false, default, failure, message);
}
