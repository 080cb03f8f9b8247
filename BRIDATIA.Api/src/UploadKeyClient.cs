using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BRIDATIA.Api;

/// <summary>A device-bound upload key plus its expiry, for the rotation gate.</summary>
public sealed record UploadKey(string Key, DateTimeOffset ExpiresAt)
{
    /// <summary>True once <see cref="ExpiresAt"/> has passed — the 410 rotate-and-retry case.</summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt;

    /// <summary>True when inside the 1-hour pre-expiry refresh window — rotate ahead so an
    /// upload on the last minute doesn't 410.</summary>
    public bool NeedsRefresh => DateTimeOffset.UtcNow >= ExpiresAt - TimeSpan.FromHours(1);
}

/// <summary>Calls api-dualwield <c>POST /key</c> (with a token) and <c>POST /key/anonymous</c>
/// (opt-in anonymous mode). Both take the device hash + public key (base64) and return
/// the key and its expiry.</summary>
public sealed class UploadKeyClient
{
    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    public UploadKeyClient(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>Authenticated key request — the normal path even for a player with no
    /// Blizzard/AWS credentials (the key request is authenticated, not AWS-gated).</summary>
    public Task<UploadKey?> RequestAsync(string accessToken, string deviceHash, string publicKeyBase64, CancellationToken ct = default) =>
        RequestCoreAsync("key", accessToken, deviceHash, publicKeyBase64, ct);

    /// <summary>Anonymous key request for the opt-in anonymous mode — no token, same key/expiry
    /// behaviour as the authenticated path.</summary>
    public Task<UploadKey?> RequestAnonymousAsync(string deviceHash, string publicKeyBase64, CancellationToken ct = default) =>
        RequestCoreAsync("key/anonymous", accessToken: null, deviceHash, publicKeyBase64, ct);

    private async Task<UploadKey?> RequestCoreAsync(string path, string? accessToken, string deviceHash, string publicKeyBase64, CancellationToken ct)
    {
        try
        {
            // TrimEnd stops a doubled slash, e.g. a BaseUrl ending in "/api/" gives "/api/key",
            // not "/api//key".
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl.TrimEnd('/') + "/" + path);
            // The anonymous path sends no Authorization header at all.
            if (accessToken is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The property names are written as snake_case, and the Web defaults leave these names
            // as written.
            req.Content = JsonContent.Create(new { device_hash = deviceHash, public_key = publicKeyBase64 }, options: Json);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Any non-success status, including 410 or 401, yields null rather than an exception.
            if (!res.IsSuccessStatusCode) return null;
            // Web defaults make property-name matching case-insensitive when binding the response.
            var dto = await res.Content.ReadFromJsonAsync<KeyDto>(Json, ct).ConfigureAwait(false);
            // A missing or empty key counts as failure, so a non-null result always carries a
            // non-empty key.
            return dto is { Key.Length: > 0 } ? new UploadKey(dto.Key, dto.ExpiresAt) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; } // a key request failing or timing out is non-fatal; callers retry
    }

    /// <summary>
    /// A single shared options instance is reused for every request and response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private sealed record KeyDto(string Key, DateTimeOffset ExpiresAt);
}
