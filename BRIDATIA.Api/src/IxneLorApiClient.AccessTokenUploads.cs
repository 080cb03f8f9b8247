/*
 * Implements the backend calls as JSON over HTTP. Each public method builds a request through
 * Request, which joins the path to BaseUrl and attaches the current bearer token, and then either
 * deserializes the reply through SendAsync or, for the delete and stats calls, checks only the
 * status. Any non-2xx status surfaces as an HttpRequestException, except in PollLoginAsync, where
 * 202 means "keep waiting".
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

public sealed class IxneLorApiClient : IIxneLorApi
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so C# records map to
    /// and from lowercase JSON keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly IAuthProvider _auth;
    private readonly IxneLorApiOptions _options;

    public IxneLorApiClient(HttpClient http, IAuthProvider auth, IxneLorApiOptions options)
    {
        _http = http;
        _auth = auth;
        _options = options;
    }

    /// <summary>
    /// Trimming both sides leaves exactly one slash at the join, e.g. "…/v1/" plus "/me" gives
    /// "…/v1/me". The token is read for every request, so a token refreshed by the auth provider
    /// applies to the next call without rebuilding the client.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, _options.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
        var token = _auth.CurrentAccessToken;
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        return request;
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws before any body is read; a literal JSON null body gets past
    /// the null-forgiving operator and returns null.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))!;
    }

    public async Task<DeviceLogin> BeginLoginAsync(CancellationToken ct = default)
        => await SendAsync<DeviceLogin>(
            Request(HttpMethod.Post, "auth/device", new { _options.ClientId }), ct);

    public async Task<AuthTokens?> PollLoginAsync(string deviceCode, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(
            Request(HttpMethod.Post, "auth/device/token",
                new { _options.ClientId, deviceCode }), ct);
        // 202 Accepted means the user has not yet approved the device code, so the caller should
        // poll again after IntervalSeconds; any other non-success status throws.
        if (res.StatusCode == HttpStatusCode.Accepted) return null; // authorization_pending
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<AuthTokens>(Json, ct);
    }

    public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => SendAsync<AuthTokens>(Request(HttpMethod.Post, "auth/refresh", new { refreshToken }), ct);

    public Task<UserAccount> GetMeAsync(CancellationToken ct = default)
        => SendAsync<UserAccount>(Request(HttpMethod.Get, "me"), ct);

    public Task<UploadResult> UploadCollectionAsync(CollectionSnapshot snapshot, CancellationToken ct = default)
        => SendAsync<UploadResult>(
            Request(HttpMethod.Put, $"games/{snapshot.Game}/collection", snapshot), ct);

    public Task<UploadResult> UploadMatchAsync(Match match, CancellationToken ct = default)
        => SendAsync<UploadResult>(
            Request(HttpMethod.Post, $"games/{match.Game}/matches", match), ct);

    public async Task<int> UploadMatchesAsync(IReadOnlyList<Match> matches, CancellationToken ct = default)
    {
        // An empty list sends no request.
        if (matches.Count == 0) return 0;
        // The first match's game sets the route for the whole batch.
        var game = matches[0].Game;
        var result = await SendAsync<UploadResult>(
            Request(HttpMethod.Post, $"games/{game}/matches/batch", new { matches }), ct);
        // The server's verdict covers the whole batch, so this is all or nothing: 5 matches
        // accepted gives 5, rejected gives 0.
        return result.Accepted ? matches.Count : 0;
    }

    public Task<UploadResult> PublishDeckAsync(Deck deck, DeckStats stats, CancellationToken ct = default)
        => SendAsync<UploadResult>(
            Request(HttpMethod.Post, $"games/{deck.Game}/decks", new { deck, stats }), ct);

    /// <summary>
    /// The response body is ignored; only the status code decides success.
    /// </summary>
    public async Task UnpublishDeckAsync(string remoteId, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(
            Request(HttpMethod.Delete, $"decks/{remoteId}"), ct);
        res.EnsureSuccessStatusCode();
    }

    public async Task UpdateDeckStatsAsync(string remoteId, DeckStats stats, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(
            Request(HttpMethod.Put, $"decks/{remoteId}/stats", stats), ct);
        res.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// take goes into the query string as a plain integer, e.g. take 20 gives "…/news?take=20".
    /// </summary>
    public Task<IReadOnlyList<NewsItem>> GetNewsAsync(GameId game, int take = 20, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<NewsItem>>(
            Request(HttpMethod.Get, $"games/{game}/news?take={take}"), ct);
}
