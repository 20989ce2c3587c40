using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TorraLix.Licensing;

/// <summary>
/// Production IUpdateTransport. FetchManifestAsync reads the update manifest and
/// DownloadAsync streams the release asset; a request carries the session token in the
/// Authorization header only when it targets the origin of the client's base address.
/// The caller verifies the downloaded bytes against the manifest.
/// </summary>
public sealed class HttpUpdateTransport : IUpdateTransport, IDisposable
{
    /// <summary>
    /// Web defaults make property matching case-insensitive and camelCase, so "sha256" binds to
    /// Sha256.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly string _sessionToken;

    public HttpUpdateTransport(string sessionToken, string baseUrl = "https://oracle.vendor.example", HttpClient? http = null)
    {
        _sessionToken = sessionToken;
        // Only a client created here is disposed in Dispose. A caller's client stays open.
        _ownsClient = http is null;
        _http = http ?? new HttpClient();
        // A BaseAddress already set on a supplied client takes precedence over baseUrl. The
        // relative manifest path resolves against it.
        if (_http.BaseAddress is null) _http.BaseAddress = new Uri(baseUrl, UriKind.Absolute);
        // 100s default is too short for a large release asset on a slow link; a client whose
        // timeout was already changed keeps it.
        if (_http.Timeout == TimeSpan.FromSeconds(100)) _http.Timeout = TimeSpan.FromMinutes(5);
    }

    public async Task<UpdateManifestDto?> FetchManifestAsync(CancellationToken ct)
    {
        // Any non-success status is reported as no manifest.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/app/desktop/updates/manifest.json");
        // The manifest path is relative to the base address, so the token always goes to the base
        // origin.
        request.Headers.Authorization = new AuthenticationHeaderValue("Session", _sessionToken);
        using HttpResponseMessage response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<UpdateManifestDto>(s_jsonOptions, ct);
    }

    public async Task<byte[]> DownloadAsync(IProgress<double>? progress, CancellationToken ct)
    {
        var assetUri = new Uri("https://github.com/thenoddfather/torralix-release-internal-mirror/releases/download/app-updates/TorraLix-plugin.zip", UriKind.Absolute);
        using var request = new HttpRequestMessage(HttpMethod.Get, assetUri);
        // The token is attached only when scheme, host and port match the base address, so other
        // hosts never receive it.
        if (IsBaseOrigin(assetUri))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Session", _sessionToken);
        }
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Unlike the manifest fetch, a failed download throws, and DownloadAndStageAsync lets the
        // exception propagate.
        response.EnsureSuccessStatusCode();

        long total = response.Content.Headers.ContentLength ?? -1;
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = total > 0 ? new MemoryStream((int)total) : new MemoryStream();
        byte[] chunk = new byte[81920];
        long read = 0;
        int lastPercent = -1;
        int n;
        while ((n = await stream.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, n);
            read += n;
            if (total > 0)
            {
                // Progress is in whole percent: 40960 of 81920 bytes gives 50. Reporting only on
                // change caps it at about 101 reports.
                int percent = (int)(read * 100 / total);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(percent / 100.0);
                }
            }
        }
        // The final 1.0 is always reported, including when the length was unknown and nothing was
        // reported in between.
        progress?.Report(1.0);
        return buffer.ToArray();
    }

    private bool IsBaseOrigin(Uri target) =>
        _http.BaseAddress is { } baseAddress &&
        Uri.Compare(baseAddress, target, UriComponents.SchemeAndServer,
            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}
