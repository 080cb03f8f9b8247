using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Reads the signed-in user's profile from <see cref="IxneLorApiOptions.MeUrl"/> with a given
/// access token. Sign-in calls it before the token is stored, so it takes the token itself.
/// </summary>
public sealed class MeClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    public MeClient(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>Null on a non-success status or a transport error.</summary>
    public async Task<UserAccount?> GetAsync(string accessToken, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _options.MeUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadFromJsonAsync<UserAccount>(Json, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; } // transport errors and timeouts
    }
}
