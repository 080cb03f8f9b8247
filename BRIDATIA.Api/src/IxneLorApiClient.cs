/*
 * Wraps an HttpClient for the companion backend. Sign-in, refresh, profile, deck-info and news
 * calls go through SiteRequest, which attaches the user's current access token. Most of those
 * calls throw on a non-success status, while GetDeckInfoAsync returns null instead. Uploads go
 * through SendUploadAsync instead, which attaches a key from IUploadKeyProvider and turns the HTTP
 * status into an Accepted, Rejected or RetryLater outcome. Request paths are joined onto the
 * configured base URL, except the profile call, which uses MeUrl as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api
{
    /// <summary>
    /// Talks to the companion backend: device sign-in and token refresh, uploads
    /// (collection, matches, decks, packs, data batches), deck info and news.
    /// Realtime events are handled separately by <see cref="ValrefenRealtimeClient"/>.
    /// </summary>
    public sealed class IxneLorApiClient : IIxneLorApi
    {
        /// <summary>
        /// The same settings serve every request body and response read here. Web defaults give
        /// camelCase names and case-insensitive reads, and the converter writes and reads enums by
        /// name rather than number.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly HttpClient _http;
        private readonly IAuthProvider _auth;
        private readonly IUploadKeyProvider _uploadKeys;
        private readonly IxneLorApiOptions _options;

        public IxneLorApiClient(HttpClient http, IAuthProvider auth, IUploadKeyProvider uploadKeys, IxneLorApiOptions options)
        {
            _http = http;
            _auth = auth;
            _uploadKeys = uploadKeys;
            _options = options;
        }

        /// <summary>
        /// Slashes are trimmed on both sides of the join so exactly one separates base and path:
        /// base ".../companion/" and path "/decks/7" give ".../companion/decks/7".
        /// </summary>
        private string Url(string path) => _options.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

        /// <summary>
        /// The bearer header carries the user's access token and is simply omitted when there is
        /// none, as before sign-in.
        /// </summary>
        private HttpRequestMessage SiteRequest(HttpMethod method, string url, object? body = null)
        {
            var req = new HttpRequestMessage(method, url);
            var token = _auth.CurrentAccessToken;
            if (token is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null)
                req.Content = JsonContent.Create(body, options: Json);
            return req;
        }

        /// <summary>
        /// Sends an upload authorised by the upload key. A 401/403 on the first attempt
        /// invalidates the cached key and retries once with a fresh one.
        /// </summary>
        private async Task<UploadResult> SendUploadAsync(Func<HttpRequestMessage> makeRequest, CancellationToken ct)
        {
            try
            {
                // The loop runs at most twice, because only a 401 or 403 on attempt 0 continues
                // and every other status returns.
                for (var attempt = 0; ; attempt++)
                {
                    // The key is fetched on every pass, so after Invalidate the second pass asks
                    // the provider again. A null key returns RetryLater without sending anything.
                    var key = await _uploadKeys.GetKeyAsync(ct).ConfigureAwait(false);
                    if (key is null)
                        return new UploadResult(BatchUploadOutcome.RetryLater, null, "No upload key (signed out or site unreachable).");

                    // makeRequest is called per attempt because an HttpRequestMessage can't be
                    // sent twice. The using disposes the request and its content after each pass.
                    using var req = makeRequest();
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);

                    var status = (int)res.StatusCode;
                    if (status is >= 200 and < 300)
                    {
                        // A body that fails to parse leaves the outcome Accepted, with RemoteId
                        // and Message both null.
                        var body = await TryReadBody(res, ct).ConfigureAwait(false);
                        return new UploadResult(BatchUploadOutcome.Accepted, body?.RemoteId, body?.Message);
                    }
                    switch (status)
                    {
                        case 401 or 403 when attempt == 0:
                            // the key may have expired — invalidate it and retry once
                            _uploadKeys.Invalidate();
                            continue;
                        case 409: // already stored
                            return new UploadResult(BatchUploadOutcome.Accepted, null, "Already stored.");
                        case 400 or 413 or 415 or 422: // the server explicitly refused the payload
                            return new UploadResult(BatchUploadOutcome.Rejected, null, $"Rejected by the server (HTTP {status}).");
                        default: // 401/403 after the retry, 429, 5xx, ...
                            return new UploadResult(BatchUploadOutcome.RetryLater, null, $"HTTP {status}.");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's cancellation reaches the caller instead of being turned into
                // RetryLater; an HttpClient timeout falls through to RetryLater below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one thrown by makeRequest or the key provider,
                // becomes RetryLater carrying the exception message.
                return new UploadResult(BatchUploadOutcome.RetryLater, null, ex.Message);
            }
        }

        /// <summary>Best-effort parse of the upload response body.</summary>
        private static async Task<UploadBodyDto?> TryReadBody(HttpResponseMessage res, CancellationToken ct)
        {
            try
            {
                // An empty or non-JSON body, or a cancellation during the read, is caught below
                // and yields null.
                return await res.Content.ReadFromJsonAsync<UploadBodyDto>(Json, ct).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        // mutations carry the sender's operation id as a header
        private static HttpRequestMessage WithOpId(HttpRequestMessage req, string opId) { req.Headers.Add("X-BRIDATIA-Op-Id", opId); return req; }

        /// <summary>Builds an upload request with an optional JSON body.</summary>
        private HttpRequestMessage UploadRequest(HttpMethod method, string path, object? body = null)
        {
            // No Authorization header is set here, because SendUploadAsync adds the upload key on
            // each attempt.
            HttpRequestMessage req = new(method, Url(path));
            if (body is not null) req.Content = JsonContent.Create(body, options: Json);
            return req;
        }

        // ============================================================ Auth
        public async Task<DeviceLogin> BeginLoginAsync(CancellationToken ct = default)
        {
            // Starts device login and throws HttpRequestException on any non-success status.
            using var res = await _http.SendAsync(SiteRequest(HttpMethod.Post, Url("auth/device"), new { client_id = _options.ClientId }), ct);
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<DeviceLogin>(Json, ct))!;
        }

        /// <summary>
        /// Returns null on 202 so the caller polls again, tokens on any other 2xx, and throws on an
        /// error status.
        /// </summary>
        public async Task<AuthTokens?> PollLoginAsync(string deviceCode, CancellationToken ct = default)
        {
            using var res = await _http.SendAsync(SiteRequest(HttpMethod.Post, Url("auth/device/token"), new
            {
                client_id = _options.ClientId,
                device_code = deviceCode,
            }), ct);

            if (res.StatusCode == System.Net.HttpStatusCode.Accepted)
                return null; // user hasn't approved yet — keep polling
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<AuthTokens>(Json, ct);
        }

        public async Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
        {
            // SiteRequest still attaches the current access token, if one is held, alongside the
            // refresh token in the body.
            using var res = await _http.SendAsync(SiteRequest(HttpMethod.Post, Url("auth/refresh"), new { refresh_token = refreshToken }), ct);
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<AuthTokens>(Json, ct))!;
        }

        public async Task<UserAccount> GetMeAsync(CancellationToken ct = default)
        {
            // MeUrl is used as a full URL, not as a path under BaseUrl.
            using var res = await _http.SendAsync(SiteRequest(HttpMethod.Get, _options.MeUrl), ct);
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<UserAccount>(Json, ct))!;
        }

        // ======================================================= Client uploads
        public Task<UploadResult> UploadCollectionAsync(CollectionSnapshot snapshot, CancellationToken ct = default)
            => SendUploadAsync(() => UploadRequest(HttpMethod.Put, $"games/{snapshot.Game}/collection", snapshot), ct);

        public Task<UploadResult> UploadMatchAsync(Match match, CancellationToken ct = default)
            => SendUploadAsync(() => UploadRequest(HttpMethod.Post, $"games/{match.Game}/matches", match), ct);

        public Task<UploadResult> UploadMatchesAsync(IReadOnlyList<Match> matches, CancellationToken ct = default)
        {
            // An empty list returns Accepted with no key lookup and no request.
            if (matches.Count == 0) return Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted, null, "Nothing to send."));
            // The URL takes the game of the first match only, and the whole list goes in one body
            // as { matches }.
            var game = matches[0].Game;
            return SendUploadAsync(() => UploadRequest(HttpMethod.Post, $"games/{game}/matches/batch", new { matches }), ct);
        }

        public Task<UploadResult> PublishDeckAsync(Deck deck, DeckStats stats, string opId, CancellationToken ct = default)
            => SendUploadAsync(() => WithOpId(UploadRequest(HttpMethod.Post, $"games/{deck.Game}/decks", new { deck, stats }), opId), ct);

        public Task<UploadResult> DeleteDeckAsync(string localId, string opId, CancellationToken ct = default)
            => SendUploadAsync(() => WithOpId(UploadRequest(HttpMethod.Delete, "decks/" + localId), opId), ct);

        public Task<UploadResult> UpdateDeckStatsAsync(string localId, DeckStats stats, string opId, CancellationToken ct = default)
            => SendUploadAsync(() => WithOpId(UploadRequest(HttpMethod.Put, "decks/" + localId + "/stats", stats), opId), ct);

        public Task<UploadResult> SetDeckVisibilityAsync(string localId, bool isPublic, string opId, CancellationToken ct = default)
            => SendUploadAsync(() => WithOpId(UploadRequest(HttpMethod.Put, "decks/" + localId + "/visibility", new { isPublic }), opId), ct);

        /// <summary>
        /// Null when signed out, when the site answers with a non-success status,
        /// or on a transport error.
        /// </summary>
        public async Task<DeckRemoteInfo?> GetDeckInfoAsync(string localId, CancellationToken ct = default)
        {
            // When signed out, null is returned without any request being made.
            if (_auth.CurrentAccessToken is null) return null;
            try
            {
                using var res = await _http.SendAsync(SiteRequest(HttpMethod.Get, Url("decks/" + localId)), ct);
                if (!res.IsSuccessStatusCode) return null;
                return await res.Content.ReadFromJsonAsync<DeckRemoteInfo>(Json, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; } // transport errors and timeouts
        }

        // ====================================================== Pack inventory
        public Task<UploadResult> UploadPacksAsync(GameId game, IReadOnlyList<PackStack> stacks, CancellationToken ct = default)
            => SendUploadAsync(() => UploadRequest(HttpMethod.Put, $"games/{game}/packs",
                new { boosters = stacks.Select(s => new { boosterId = s.BoosterId, name = s.Name, unopened = s.Unopened, everGranted = s.EverGranted }) }), ct);

        // ======================================================= Data batches
        public async Task<BatchUploadOutcome> UploadDataBatchAsync(DataBatch batch, CancellationToken ct = default)
        {
            // Only the Outcome of SendUploadAsync is kept, and its remote id and message are
            // dropped.
            try
            {
                // a batch file missing on disk cannot be retried
                if (!File.Exists(batch.FilePath))
                    return BatchUploadOutcome.Rejected;
                return (await SendUploadAsync(() =>
                {
                    // Each attempt opens the file anew. The StreamContent holds the stream and is
                    // disposed with the request in SendUploadAsync.
                    var fs = new FileStream(batch.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var req = new HttpRequestMessage(HttpMethod.Post, Url($"games/{batch.Game}/ingest"));
                    req.Content = new StreamContent(fs);
                    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    // The declared length is the file size at the moment this attempt opened it.
                    req.Content.Headers.ContentLength = fs.Length;
                    // Batch id, hash and entry count travel as headers because the body is the raw
                    // zip. The count is formatted with the invariant culture so no
                    // culture-specific formatting reaches the header.
                    req.Headers.Add("X-BRIDATIA-Batch-Id", batch.BatchId);
                    req.Headers.Add("X-BRIDATIA-Batch-Sha256", batch.Sha256);
                    req.Headers.Add("X-BRIDATIA-Batch-Entries", batch.EntryCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return req;
                }, ct)).Outcome;
            }
            catch (OperationCanceledException)
            {
                // Any cancellation is rethrown here, whether or not ct fired.
                throw;
            }
            catch (FileNotFoundException)
            {
                return BatchUploadOutcome.Rejected;
            }
            catch
            {
                return BatchUploadOutcome.RetryLater;
            }
        }

        // ============================================================== News
        public async Task<IReadOnlyList<NewsItem>> GetNewsAsync(GameId game, int take = 20, CancellationToken ct = default)
        {
            // take goes straight into the query string, and the default asks for 20 items. A
            // non-success status throws.
            using var res = await _http.SendAsync(SiteRequest(HttpMethod.Get, Url($"games/{game}/news?take={take}")), ct);
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<IReadOnlyList<NewsItem>>(Json, ct))!;
        }

        /// <summary>Upload response body.</summary>
        private sealed record UploadBodyDto(bool Accepted, string? RemoteId, string? Message);
    }
}
