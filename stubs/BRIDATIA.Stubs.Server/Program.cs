// Stand-in for the outside services the companion talks to, which can't be had on this machine:
// the sign-in provider (OAuth authorize + token), the profile endpoint (me), the news content API,
// the game-feed submit endpoint, the realtime websocket, the companion API (upload keys,
// uploads, deck mirror, data-batch ingest) and the Hearthstone card API. It serves the path of every
// default URL in BRIDATIA.Api/src/IxneLorApiOptions.cs and CardDatabase's endpoint on one
// origin (http for REST, ws for realtime at "/").
// Everything is kept in memory for the life of the process.
//
//   dotnet run --project stubs/BRIDATIA.Stubs.Server -- --port 5099 --news stubs/news.json --cards stubs/cards.json [--user Name] [--token-lifetime 3600]
//
// Extra paths for a person: POST /api/v2/content/news (add an article, pushed live as news.published),
// POST /stub/notify (a server notice { title, body }, pushed live as notify),
// GET /stub/received (what was uploaded, fed and connected), GET /stub/batches/{id} (a batch's body).

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5099"}");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var log = app.Logger;

var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var snake = new JsonSerializerOptions
{
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
};

// The one account every sign-in approves: not a supporter. Its id is a number in a string, as the
// app's MatchAttestor signs matches over the user id as a long.
var userName = app.Configuration["user"] ?? "LocalPlayer";
var account = new
{
    id = "1001",
    username = userName,
    displayName = userName,
    avatarUrl = (string?)null,
    profileUrl = (string?)null,
    isSupporter = false,
    communityTitle = (string?)null,
};
var tokenLifetime = TimeSpan.FromSeconds(int.Parse(app.Configuration["token-lifetime"] ?? "3600"));

var codes = new ConcurrentDictionary<string, AuthCode>();
var accessTokens = new ConcurrentDictionary<string, DateTimeOffset>(); // token -> expiry
var refreshTokens = new ConcurrentDictionary<string, string>();        // token -> scope
var uploadKeys = new ConcurrentDictionary<string, UploadKeyRec>();
var ops = new ConcurrentDictionary<string, byte>();
var matches = new ConcurrentDictionary<string, string>();             // game/localId -> remote id
var decks = new ConcurrentDictionary<string, DeckRec>();               // localId -> deck
var visibility = new ConcurrentDictionary<string, bool>();             // localId -> public
var deckStats = new ConcurrentDictionary<string, JsonNode?>();         // localId -> stats
var batches = new ConcurrentDictionary<string, BatchRec>();
var uploads = new ConcurrentQueue<object>();
var feed = new ConcurrentQueue<JsonNode>();
var sockets = new ConcurrentDictionary<Conn, byte>();
var articles = new List<Article>();
var remoteIds = 0;

if (app.Configuration["news"] is { } newsPath)
{
    // {"articles": [...]} as in stubs/news.json, or a bare array in the API's own shape.
    var file = JsonNode.Parse(File.ReadAllText(newsPath));
    foreach (var a in (file as JsonArray ?? file!["articles"])!.Deserialize<List<Article>>(snake)!) AddArticle(a);
    log.LogInformation("Loaded {Count} articles from {Path}", articles.Count, newsPath);
}

// {"cards": [...]} as in stubs/cards.json: the whole catalogue, in the card API's shape.
var cards = app.Configuration["cards"] is { } cardsPath
    ? JsonNode.Parse(File.ReadAllText(cardsPath))!["cards"]!.AsArray()
    : new JsonArray();

// ------------------------------------------------------------------ sign-in provider

app.MapGet("/oauth/authorize", (HttpRequest r) =>
{
    string redirect = r.Query["redirect_uri"].ToString(), state = r.Query["state"].ToString();
    if (r.Query["response_type"] != "code" || !Uri.TryCreate(redirect, UriKind.Absolute, out var uri)
        || uri.Scheme != "http" || !uri.IsLoopback)
        return Results.BadRequest(new { error = "invalid_request", error_description = "response_type=code and a loopback http redirect_uri are needed" });
    // Approved at once: the code is bound to the redirect_uri and client_id it was asked for.
    var code = Secret();
    codes[code] = new AuthCode(redirect, r.Query["client_id"].ToString(), r.Query["scope"].ToString(), DateTimeOffset.UtcNow.AddMinutes(5),
        r.Query["code_challenge"].ToString());
    var target = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
    if (state.Length > 0) target += "&state=" + Uri.EscapeDataString(state);
    log.LogInformation("authorize: approved {User}, redirecting to {Redirect}", userName, redirect);
    return Results.Redirect(target);
});

app.MapPost("/oauth/token", async (HttpRequest r) =>
{
    if (!r.HasFormContentType) return Results.BadRequest(new { error = "invalid_request" });
    var form = await r.ReadFormAsync();
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            // A code is good once, before it expires, with the redirect_uri and client_id it was issued for,
            // and (PKCE, S256) with the verifier of the challenge it was asked with.
            if (!codes.TryRemove(form["code"].ToString(), out var code) || code.Expires < DateTimeOffset.UtcNow
                || code.RedirectUri != form["redirect_uri"] || code.ClientId != form["client_id"]
                || (code.Challenge.Length > 0 && code.Challenge != System.Buffers.Text.Base64Url.EncodeToString(
                    SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                return Results.BadRequest(new { error = "invalid_grant" });
            return Results.Json(IssueTokens(code.Scope));
        case "refresh_token":
            // Refresh tokens rotate: the one used is spent.
            if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var scope))
                return Results.BadRequest(new { error = "invalid_grant" });
            // A scope asked for on refresh is granted as asked, even one wider than the original
            // grant, where an OAuth server refuses any scope the first grant did not hold.
            return Results.Json(IssueTokens(form["scope"].ToString() is { Length: > 0 } asked ? asked : scope));
        default:
            return Results.BadRequest(new { error = "unsupported_grant_type" });
    }
});

// Every valid access token gets the same fixed account here, while a real profile endpoint answers
// with the profile of the user the token was issued to.
app.MapGet("/api/v2/me", (HttpRequest r) => SignedIn(r) ? Results.Json(account) : Results.Unauthorized());

// ------------------------------------------------------------------ news content API

app.MapGet("/api/v2/content/news", (string? game, int? limit) =>
{
    lock (articles)
        return Results.Json(articles.Where(a => game is null || a.Game == game)
            .OrderByDescending(a => a.PublishedAt).Take(Math.Clamp(limit ?? 20, 1, 50)).ToList(), snake);
});

app.MapPost("/api/v2/content/news", async (HttpRequest r) =>
{
    Article? posted;
    try { posted = await JsonSerializer.DeserializeAsync<Article>(r.Body, snake); }
    catch (JsonException) { posted = null; }
    if (posted is null || string.IsNullOrWhiteSpace(posted.Title)) return Results.BadRequest(new { error = "an article needs a title" });
    var stored = AddArticle(posted);
    log.LogInformation("news: article {Id} '{Title}' ({Game}) published", stored.Id, stored.Title, stored.Game ?? "no game");
    // Live news reaches the app as a NewsItem filed under the GameId (not the content slug).
    await Broadcast("news.published", JsonSerializer.SerializeToNode(new
    {
        id = stored.Id.ToString(),
        game = GameIdOf(stored.Game),
        title = stored.Title,
        summary = stored.Excerpt ?? "",
        author = stored.Author ?? "",
        category = "News",
        imageUrl = stored.Image,
        url = stored.Url ?? "",
        publishedAt = stored.PublishedAt,
    }, web), joinedOnly: false);
    return Results.Json(stored, snake, statusCode: 201);
});

// ------------------------------------------------------------------ server notices

app.MapPost("/stub/notify", async (HttpRequest r) =>
{
    if (await JsonBody(r) is not JsonObject notice || Str(notice, "title") is not { } title)
        return Results.BadRequest(new { error = "a notice needs a title" });
    log.LogInformation("notify: '{Title}' to {Count} realtime clients", title, sockets.Count);
    await Broadcast("notify", new JsonObject { ["title"] = title, ["body"] = Str(notice, "body") }, joinedOnly: false);
    return Results.Accepted();
});

// ------------------------------------------------------------------ game feed

app.MapPost("/api/gamestats/feed", async (HttpRequest r) =>
{
    if (await JsonBody(r) is not JsonObject entry || Str(entry, "game") is null)
        return Results.BadRequest(new { error = "a feed entry needs a game" });
    feed.Enqueue(entry.DeepClone());
    log.LogInformation("feed: {Entry}", entry.ToJsonString());
    await Broadcast("gameFeedEntry", entry, joinedOnly: true);
    return Results.Accepted();
});

// ------------------------------------------------------------------ realtime websocket

app.Map("/", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsync("Realtime websocket endpoint.");
        return;
    }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var conn = new Conn(ws);
    sockets[conn] = 0;
    try
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            JsonNode? frame;
            try { frame = JsonNode.Parse(message.ToArray()); }
            catch (JsonException) { frame = null; }
            message.SetLength(0);
            switch (Str(frame, "evt"))
            {
                case "appClientHello":
                    conn.User = Str(frame!["dt"], "username");
                    conn.App = Str(frame!["dt"], "currentApp");
                    conn.Version = Str(frame!["dt"], "version");
                    log.LogInformation("realtime: hello from {App} {Version} ({User})", conn.App, conn.Version, conn.User ?? "signed out");
                    break;
                case "joinGameFeed":
                    conn.Joined = true;
                    break;
                case "ping":
                    await conn.SendAsync("pong", new JsonObject(), web);
                    break;
            }
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { /* client went away */ }
    finally { sockets.TryRemove(conn, out _); }
});

// ------------------------------------------------------------------ card API

// One class pool per request: the cards whose class, as a slug ("Demon Hunter" -> demon-hunter), is hsclass.
app.MapGet("/realms/hearthstone/deckbuilder/api/cards/", (string? hsclass) =>
    Results.Json(new JsonArray(cards.Where(c => Str(c, "hsclass_name")?.ToLowerInvariant().Replace(' ', '-') == hsclass)
        .Select(c => c!.DeepClone()).ToArray())));

// ------------------------------------------------------------------ companion API

var api = app.MapGroup("/api/v2/companion");

api.MapPost("/key", async (HttpRequest r) => SignedIn(r) ? await IssueKey(r, anonymous: false) : Results.Unauthorized());
api.MapPost("/key/anonymous", (HttpRequest r) => IssueKey(r, anonymous: true));

api.MapPut("/games/{game}/collection", (string game, HttpContext ctx) => Upload(ctx, (key, body) =>
    body is JsonObject ? Stored(ctx, key, body, null, "Collection stored.") : Results.BadRequest()));

api.MapPost("/games/{game}/matches", (string game, HttpContext ctx) => Upload(ctx, (key, body) =>
{
    if (Str(body, "localId") is not { } localId) return Results.BadRequest();
    var remote = "m" + Interlocked.Increment(ref remoteIds);
    return matches.TryAdd(game + "/" + localId, remote)
        ? Stored(ctx, key, body, remote, "Match stored.")
        : Results.Conflict(new { accepted = true, message = "Already stored." });
}));

api.MapPost("/games/{game}/matches/batch", (string game, HttpContext ctx) => Upload(ctx, (key, body) =>
{
    if (body?["matches"] is not JsonArray list || list.Any(m => Str(m, "localId") is null)) return Results.BadRequest();
    var added = list.Count(m => matches.TryAdd(game + "/" + Str(m, "localId"), "m" + Interlocked.Increment(ref remoteIds)));
    return Stored(ctx, key, body, null, $"{added} of {list.Count} matches stored.");
}));

api.MapPut("/games/{game}/packs", (string game, HttpContext ctx) => Upload(ctx, (key, body) =>
    body?["boosters"] is JsonArray ? Stored(ctx, key, body, null, "Packs stored.") : Results.BadRequest()));

api.MapPost("/games/{game}/decks", (string game, HttpContext ctx) => Upload(ctx, (key, body) =>
{
    if (Str(body?["deck"], "localId") is not { } localId) return Results.BadRequest();
    // Publishing again replaces the deck and keeps its remote id and visibility.
    var deck = decks.AddOrUpdate(localId,
        _ => new DeckRec(game, "d" + Interlocked.Increment(ref remoteIds), body!["deck"]!.DeepClone()),
        (_, old) => old with { Deck = body!["deck"]!.DeepClone() });
    deckStats[localId] = body!["stats"]?.DeepClone();
    return Stored(ctx, key, body, deck.RemoteId, "Deck stored (private until made public).");
}));

api.MapDelete("/decks/{localId}", (string localId, HttpContext ctx) => Upload(ctx, (key, body) =>
{
    decks.TryRemove(localId, out _);
    visibility.TryRemove(localId, out _);
    deckStats.TryRemove(localId, out _);
    return Stored(ctx, key, null, null, "Deck deleted.");
}));

api.MapPut("/decks/{localId}/stats", (string localId, HttpContext ctx) => Upload(ctx, (key, body) =>
{
    if (body is not JsonObject) return Results.BadRequest();
    deckStats[localId] = body.DeepClone();
    return Stored(ctx, key, body, null, "Deck stats stored.");
}));

api.MapPut("/decks/{localId}/visibility", (string localId, HttpContext ctx) => Upload(ctx, (key, body) =>
{
    if (body?["isPublic"] is not JsonValue v || !v.TryGetValue<bool>(out var isPublic)) return Results.BadRequest();
    visibility[localId] = isPublic;
    return Stored(ctx, key, body, null, isPublic ? "Deck is public." : "Deck is private.");
}));

// Deck info is asked with the account's access token, not an upload key.
api.MapGet("/decks/{localId}", (string localId, HttpRequest r) =>
{
    if (!SignedIn(r)) return Results.Unauthorized();
    if (!decks.TryGetValue(localId, out var deck)) return Results.NotFound();
    var isPublic = visibility.TryGetValue(localId, out var p) && p;
    deckStats.TryGetValue(localId, out var stats);
    int wins = Int(stats, "verifiedWins"), losses = Int(stats, "verifiedLosses");
    return Results.Json(new
    {
        localId,
        @public = isPublic,
        url = isPublic ? $"{r.Scheme}://{r.Host}/decks/{deck.RemoteId}" : null,
        verifiedWins = wins,
        verifiedLosses = losses,
        verified = wins + losses >= 20, // DeckStats.VerifiedThreshold
    });
});

// The public page a public deck's url points at.
app.MapGet("/decks/{remoteId}", (string remoteId) =>
    decks.FirstOrDefault(d => d.Value.RemoteId == remoteId) is { Value: { } deck, Key: var localId }
    && visibility.TryGetValue(localId, out var p) && p ? Results.Json(deck.Deck) : Results.NotFound());

api.MapPost("/games/{game}/ingest", async (string game, HttpRequest r) =>
{
    if (UploadKeyOf(r) is not { } key) return Results.Unauthorized();
    string id = r.Headers["X-BRIDATIA-Batch-Id"].ToString(), sha = r.Headers["X-BRIDATIA-Batch-Sha256"].ToString();
    if (id.Length == 0 || sha.Length == 0 || !int.TryParse(r.Headers["X-BRIDATIA-Batch-Entries"], out var entries))
        return Results.BadRequest(new { error = "X-BRIDATIA-Batch-Id, -Sha256 and -Entries are needed" });
    using var body = new MemoryStream();
    await r.Body.CopyToAsync(body);
    var bytes = body.ToArray();
    var actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
    if (!actual.Equals(sha, StringComparison.OrdinalIgnoreCase))
        return Results.UnprocessableEntity(new { error = $"sha256 of the body is {actual}" });
    if (!batches.TryAdd(id, new BatchRec(id, game, sha, entries, bytes, KeyKind(key), DateTimeOffset.UtcNow)))
        return Results.Conflict(new { accepted = true, message = "Already stored." });
    log.LogInformation("ingest: batch {Id} for {Game}, {Entries} entries, {Bytes} bytes ({Key})", id, game, entries, bytes.Length, KeyKind(key));
    return Results.Json(new { accepted = true, remoteId = id, message = $"{entries} entries stored." });
});

// ------------------------------------------------------------------ for a person to check

app.MapGet("/stub/received", () => Results.Json(new
{
    uploads,
    batches = batches.Values.OrderBy(b => b.At).Select(b => new { b.Id, b.Game, b.Sha256, b.Entries, bytes = b.Body.Length, b.Key, b.At }),
    decks = decks.Select(d => new { localId = d.Key, d.Value.Game, d.Value.RemoteId, @public = visibility.TryGetValue(d.Key, out var p) && p }),
    feed,
    realtime = sockets.Keys.Select(c => new { c.App, c.Version, c.User, c.Joined }),
}, web));

app.MapGet("/stub/batches/{id}", (string id) =>
    batches.TryGetValue(id, out var b) ? Results.Bytes(b.Body, "application/zip", id + ".zip") : Results.NotFound());

app.Run();

// ------------------------------------------------------------------ helpers

static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

static string? Bearer(HttpRequest r) =>
    r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;

static string? Str(JsonNode? node, string name) =>
    node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static int Int(JsonNode? node, string name) =>
    node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

static async Task<JsonNode?> JsonBody(HttpRequest r)
{
    try { return await JsonNode.ParseAsync(r.Body); }
    catch (JsonException) { return null; }
}

// Content slug -> GameId value: the reverse of ContentNewsFeedClient's map (others are the same).
static string GameIdOf(string? slug) => slug switch
{
    null => "all",
    "magic-arena" => "mtg-arena",
    "pokemon-tcg" => "pokemon-tcg-live",
    "world-of-warcraft-forever" => "wow-forever",
    _ => slug,
};

static string KeyKind(UploadKeyRec key) => key.UserId is null ? "anonymous" : "user " + key.UserId;

bool SignedIn(HttpRequest r) =>
    Bearer(r) is { } token && accessTokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;

object IssueTokens(string scope)
{
    string access = Secret(), refresh = Secret();
    accessTokens[access] = DateTimeOffset.UtcNow + tokenLifetime;
    refreshTokens[refresh] = scope;
    log.LogInformation("token: issued for {User}", userName);
    return new { access_token = access, token_type = "Bearer", expires_in = (long)tokenLifetime.TotalSeconds, refresh_token = refresh, scope };
}

Article AddArticle(Article a)
{
    lock (articles)
    {
        var stored = a with
        {
            Id = a.Id != 0 ? a.Id : articles.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1,
            PublishedAt = a.PublishedAt != default ? a.PublishedAt : DateTimeOffset.UtcNow,
        };
        articles.RemoveAll(x => x.Id == stored.Id);
        articles.Add(stored);
        return stored;
    }
}

async Task<IResult> IssueKey(HttpRequest r, bool anonymous)
{
    var body = await JsonBody(r);
    if (string.IsNullOrEmpty(Str(body, "device_hash")) || string.IsNullOrEmpty(Str(body, "public_key")))
        return Results.BadRequest(new { error = "device_hash and public_key are needed" });
    var key = new UploadKeyRec(Secret(), Str(body, "device_hash")!, anonymous ? null : account.id, DateTimeOffset.UtcNow.AddDays(1));
    uploadKeys[key.Key] = key;
    log.LogInformation("key: issued ({Kind}) for device {Device}", KeyKind(key), key.DeviceHash);
    return Results.Json(new { key = key.Key, expiresAt = key.ExpiresAt });
}

UploadKeyRec? UploadKeyOf(HttpRequest r) =>
    Bearer(r) is { } k && uploadKeys.TryGetValue(k, out var key) && key.ExpiresAt > DateTimeOffset.UtcNow ? key : null;

// Uploads carry an upload key (401 for an unknown or expired one); a repeated X-BRIDATIA-Op-Id is a 409.
async Task<IResult> Upload(HttpContext ctx, Func<UploadKeyRec, JsonNode?, IResult> handle)
{
    if (UploadKeyOf(ctx.Request) is not { } key) return Results.Unauthorized();
    var op = ctx.Request.Headers["X-BRIDATIA-Op-Id"].ToString();
    if (op.Length > 0 && !ops.TryAdd(op, 0)) return Results.Conflict(new { accepted = true, message = "Already applied." });
    return handle(key, await JsonBody(ctx.Request));
}

IResult Stored(HttpContext ctx, UploadKeyRec key, JsonNode? body, string? remoteId, string message)
{
    var r = ctx.Request;
    uploads.Enqueue(new { at = DateTimeOffset.UtcNow, method = r.Method, path = r.Path.Value, key = KeyKind(key), opId = r.Headers["X-BRIDATIA-Op-Id"].ToString(), remoteId, body = body?.DeepClone() });
    log.LogInformation("upload: {Method} {Path} ({Key}) -> {Message}", r.Method, r.Path.Value, KeyKind(key), message);
    return Results.Json(new { accepted = true, remoteId, message });
}

async Task Broadcast(string evt, JsonNode? dt, bool joinedOnly)
{
    foreach (var conn in sockets.Keys.Where(c => c.Joined || !joinedOnly))
        await conn.SendAsync(evt, dt?.DeepClone(), web);
}

record AuthCode(string RedirectUri, string ClientId, string Scope, DateTimeOffset Expires, string Challenge);
record UploadKeyRec(string Key, string DeviceHash, string? UserId, DateTimeOffset ExpiresAt);
record DeckRec(string Game, string RemoteId, JsonNode Deck);
record BatchRec(string Id, string Game, string Sha256, int Entries, byte[] Body, string Key, DateTimeOffset At);

/// <summary>A news article in the content API's shape (snake_case), plus the game slug it is filed under.</summary>
record Article(long Id, string Title, string? Url, string? Image, string? Excerpt, string? Author, DateTimeOffset PublishedAt, string? Game);

/// <summary>One realtime client: what its hello said, whether it joined the game feed.</summary>
sealed class Conn(WebSocket ws)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    public string? User { get; set; }
    public string? App { get; set; }
    public string? Version { get; set; }
    public bool Joined { get; set; }

    public async Task SendAsync(string evt, JsonNode? dt, JsonSerializerOptions json)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { evt, dt }, json);
        await _send.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(frame, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
        catch (WebSocketException) { /* gone; its receive loop removes it */ }
        finally { _send.Release(); }
    }
}
