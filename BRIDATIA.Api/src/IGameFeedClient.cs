using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Submits a <see cref="GameFeedEntry"/> to the backend.
/// </summary>
public interface IGameFeedClient
{
    /// <summary>
    /// Returns no result, so a caller learns only of completion or a thrown exception.
    /// </summary>
    Task SubmitAsync(GameFeedEntry entry, CancellationToken ct = default);
}

/// <summary>
/// Posts each entry as camelCase JSON to <see cref="IxneLorApiOptions.FeedSubmitUrl"/>.
/// Callers fire and forget, so failures stay quiet.
/// </summary>
public sealed class HttpGameFeedClient : IGameFeedClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    public HttpGameFeedClient(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task SubmitAsync(GameFeedEntry entry, CancellationToken ct = default)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(_options.FeedSubmitUrl, entry, Json, ct).ConfigureAwait(false);
        }
        catch
        {
            // a lost feed entry is cosmetic
        }
    }
}
