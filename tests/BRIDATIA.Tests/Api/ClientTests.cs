using System.Net;
using System.Text.Json;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using Xunit;

namespace BRIDATIA.Tests.Api;

public class ClientTests
{
    // Every URL on 127.0.0.1: the fake handlers answer, nothing leaves the machine.
    private static readonly IxneLorApiOptions Options = new IxneLorApiOptions().WithOrigin("http://127.0.0.1:9");

    [Fact]
    public async Task MeClient_returns_account_and_null_on_401()
    {
        using var http = FakeHandler.Client(req => Task.FromResult(
            req.RequestUri!.AbsoluteUri == Options.MeUrl && req.Headers.Authorization?.ToString() == "Bearer good"
                ? FakeHandler.Json("""{"id":"u1","username":"Ann","displayName":"Ann A","isSupporter":false}""")
                : new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        var me = new MeClient(http, Options);

        var account = await me.GetAsync("good");
        Assert.Equal(("u1", "Ann", "Ann A"), (account!.Id, account.Username, account.DisplayName));
        Assert.Null(await me.GetAsync("expired"));
    }

    [Fact]
    public async Task News_asks_for_slug_and_clamped_limit_and_maps_articles()
    {
        Uri? asked = null;
        using var http = FakeHandler.Client(req =>
        {
            asked = req.RequestUri;
            return Task.FromResult(FakeHandler.Json("""
                [{"id":7,"title":"Patch","url":"https://x.test/7","image":"","excerpt":"Short","published_at":"2024-05-01T10:00:00Z"}]
                """));
        });

        var items = await new ContentNewsFeedClient(http, Options).GetAsync(GameId.PokemonTcg, take: 200);

        Assert.Equal("/api/v2/content/news?limit=50&game=pokemon-tcg", asked!.PathAndQuery);
        var n = Assert.Single(items);
        Assert.Equal(("7", GameId.PokemonTcg, "Patch", "Short", "https://x.test/7"), (n.Id, n.Game, n.Title, n.Summary, n.Url));
        Assert.Null(n.ImageUrl);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), n.PublishedAt);
    }

    [Fact]
    public async Task GameFeed_posts_entry_as_camelCase_and_stays_quiet_on_failure()
    {
        JsonElement? body = null;
        using var http = FakeHandler.Client(async req =>
        {
            Assert.Equal(HttpMethod.Post, req.Method);
            Assert.Equal(Options.FeedSubmitUrl, req.RequestUri!.AbsoluteUri);
            body = JsonDocument.Parse(await req.Content!.ReadAsStringAsync()).RootElement.Clone();
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        });
        var at = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
        await new HttpGameFeedClient(http, Options).SubmitAsync(new GameFeedEntry
            { Game = "hearthstone", Player = "Ann", PlayerClass = "MAGE", OpponentClass = "ROGUE", Winner = "player", At = at });

        Assert.Equal("MAGE", body!.Value.GetProperty("playerClass").GetString());
        Assert.Equal("player", body.Value.GetProperty("winner").GetString());
        Assert.Equal(at, body.Value.GetProperty("at").GetDateTimeOffset());

        using var down = FakeHandler.Client(_ => throw new HttpRequestException("connection refused"));
        await new HttpGameFeedClient(down, Options).SubmitAsync(new GameFeedEntry { Game = "hearthstone" });
    }

    private sealed class SignedIn : IAuthProvider { public string? CurrentAccessToken => "token"; }

    /// <summary>Caches the key UploadKeyClient gets, as the App's provider does.</summary>
    private sealed class KeyCache(UploadKeyClient keys) : IUploadKeyProvider
    {
        private string? _key;
        public async ValueTask<string?> GetKeyAsync(CancellationToken ct = default) =>
            _key ??= (await keys.RequestAsync("token", "device", "pub", ct))?.Key;
        public void Invalidate() => _key = null;
    }

    [Fact]
    public async Task ApiClient_uploads_with_upload_key_and_maps_statuses()
    {
        var keysIssued = 0;
        var statuses = new Queue<int>();
        var sent = new List<string>();
        byte[]? zip = null;
        using var http = FakeHandler.Client(async req =>
        {
            if (req.RequestUri!.AbsolutePath == "/api/v2/companion/key")
                return FakeHandler.Json($$"""{"key":"k{{++keysIssued}}","expiresAt":"2099-01-01T00:00:00Z"}""");
            var h = req.Headers;
            sent.Add($"{req.Method} {req.RequestUri.AbsolutePath} {h.Authorization}" +
                     (h.TryGetValues("X-BRIDATIA-Op-Id", out var op) ? " op=" + op.Single() : "") +
                     (h.TryGetValues("X-BRIDATIA-Batch-Id", out var id)
                         ? $" batch={id.Single()},{h.GetValues("X-BRIDATIA-Batch-Sha256").Single()},{h.GetValues("X-BRIDATIA-Batch-Entries").Single()},{req.Content!.Headers.ContentType}"
                         : ""));
            if (req.Content is StreamContent) zip = await req.Content.ReadAsByteArrayAsync();
            var status = statuses.Dequeue();
            // 0: the server answers slower than HttpClient.Timeout, which HttpClient reports this way.
            if (status == 0) throw new TaskCanceledException("HttpClient.Timeout elapsed", new TimeoutException());
            return status == 200 ? FakeHandler.Json("""{"remoteId":"r1"}""") : new HttpResponseMessage((HttpStatusCode)status);
        });
        var api = new IxneLorApiClient(http, new SignedIn(), new KeyCache(new UploadKeyClient(http, Options)), Options);

        async Task<UploadResult> Send(params int[] answers)
        {
            foreach (var a in answers) statuses.Enqueue(a);
            return await api.SetDeckVisibilityAsync("d1", true, "op-1");
        }

        var ok = await Send(200);
        Assert.Equal((BatchUploadOutcome.Accepted, "r1"), (ok.Outcome, ok.RemoteId));
        Assert.Equal("PUT /api/v2/companion/decks/d1/visibility Bearer k1 op=op-1", sent[0]);
        Assert.True((await Send(409)).Accepted);
        Assert.Equal(BatchUploadOutcome.Rejected, (await Send(422)).Outcome);
        Assert.Equal(BatchUploadOutcome.RetryLater, (await Send(503)).Outcome);
        Assert.Equal(BatchUploadOutcome.RetryLater, (await Send(0)).Outcome);
        // 401: the key is dropped, a fresh one fetched and the upload sent once more.
        Assert.Equal(BatchUploadOutcome.Accepted, (await Send(401, 200)).Outcome);
        Assert.EndsWith("Bearer k2 op=op-1", sent[^1]);
        Assert.Equal(BatchUploadOutcome.RetryLater, (await Send(401, 401)).Outcome);
        Assert.Equal(3, keysIssued);

        var file = Path.Combine(TestEnvironment.NewDir(), "b1.zip");
        await File.WriteAllBytesAsync(file, [0x50, 0x4B, 3, 4, 42]);
        var batch = new DataBatch { BatchId = "b1", Game = GameId.WowForever, FilePath = file, Sha256 = "abc", EntryCount = 12 };
        statuses.Enqueue(200);
        Assert.Equal(BatchUploadOutcome.Accepted, await api.UploadDataBatchAsync(batch));
        Assert.Equal("POST /api/v2/companion/games/wow-forever/ingest Bearer k3 batch=b1,abc,12,application/zip", sent[^1]);
        Assert.Equal(await File.ReadAllBytesAsync(file), zip);
        Assert.Equal(BatchUploadOutcome.Rejected, await api.UploadDataBatchAsync(batch with { FilePath = file + ".gone" }));
    }

    [Fact]
    public async Task MockApi_keeps_published_decks_visibility_and_batches()
    {
        var api = new MockIxneLorApi();
        var deck = new Deck { LocalId = "d1", Game = GameId.Hearthstone, Name = "Aggro" };

        Assert.True((await api.PublishDeckAsync(deck, new DeckStats { DeckLocalId = "d1" }, "op")).Accepted);
        Assert.Equal((false, (string?)null), ((await api.GetDeckInfoAsync("d1"))!.Public, (await api.GetDeckInfoAsync("d1"))!.Url));
        await api.SetDeckVisibilityAsync("d1", true, "op");
        Assert.True((await api.GetDeckInfoAsync("d1"))!.Public);
        await api.DeleteDeckAsync("d1", "op");
        Assert.Null(await api.GetDeckInfoAsync("d1"));

        var file = Path.Combine(TestEnvironment.NewDir(), "b.zip");
        await File.WriteAllBytesAsync(file, [1]);
        var batch = new DataBatch { BatchId = "b7", Game = GameId.MarvelSnap, FilePath = file, Sha256 = "x", EntryCount = 5 };
        Assert.Equal(BatchUploadOutcome.Accepted, await api.UploadDataBatchAsync(batch));
        Assert.Equal(5, api.ReceivedBatches["b7"]);
        Assert.Equal(BatchUploadOutcome.Rejected, await api.UploadDataBatchAsync(batch with { BatchId = "b8", FilePath = file + ".gone" }));
        Assert.False(api.ReceivedBatches.ContainsKey("b8"));
    }
}
