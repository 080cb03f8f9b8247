using System.Collections.Concurrent;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>Deterministic in-memory backbone so the app is fully usable without the cloud.</summary>
public sealed class MockIxneLorApi : IIxneLorApi
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pendingLogins = new();

    public Task<DeviceLogin> BeginLoginAsync(CancellationToken ct = default)
    {
        // Format "N" gives 32 hex digits with no hyphens, and the first eight become the code. For
        // example, "3f9a0c1b" is shown as user code "3F9A-0C1B", but the lowercase form is the
        // dictionary key, so polling must pass DeviceCode, not UserCode.
        var code = Guid.NewGuid().ToString("N")[..8];
        _pendingLogins[code] = DateTimeOffset.UtcNow;  // auto-approve after a few polls
        return Task.FromResult(new DeviceLogin(
            VerificationUrl: "https://deckhall.example/link",
            UserCode: code[..4].ToUpperInvariant() + "-" + code[4..].ToUpperInvariant(),
            DeviceCode: code,
            // Pending codes are never dropped here; the expiry only tells the caller how long to poll.
            ExpiresInSeconds: 600,
            IntervalSeconds: 2));
    }

    public Task<AuthTokens?> PollLoginAsync(string deviceCode, CancellationToken ct = default)
    {
        // Unknown codes and codes younger than four seconds both fall through to null. The test is
        // strictly greater than four seconds, so a poll at exactly four seconds still waits.
        if (_pendingLogins.TryGetValue(deviceCode, out var started) &&
            DateTimeOffset.UtcNow - started > TimeSpan.FromSeconds(4))
        {
            // Removing the entry makes success one-shot: a second poll with the same code finds
            // nothing and returns null.
            _pendingLogins.TryRemove(deviceCode, out _);
            return Task.FromResult<AuthTokens?>(new AuthTokens
            {
                AccessToken = "mock." + Guid.NewGuid().ToString("N"),
                RefreshToken = "mockrefresh." + Guid.NewGuid().ToString("N"),
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(12),
            });
        }
        return Task.FromResult<AuthTokens?>(null);  // authorization_pending
    }

    /// <summary>
    /// The given refresh token is not checked and is handed back unchanged, while a new access
    /// token is minted with a fresh 12-hour expiry.
    /// </summary>
    public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default) => Task.FromResult(
        new AuthTokens { AccessToken = "mock." + Guid.NewGuid().ToString("N"), RefreshToken = refreshToken, ExpiresAt = DateTimeOffset.UtcNow.AddHours(12) });

    /// <summary>
    /// Returns the same account on every call, whether or not a login has completed.
    /// </summary>
    public Task<UserAccount?> GetMeAsync(CancellationToken ct = default) => Task.FromResult<UserAccount?>(new UserAccount
    {
        Id = "u_demo",
        Username = "DemoPlayer",
        DisplayName = "DemoPlayer",
        AvatarUrl = null,
        ProfileUrl = "https://deckhall.example/u/demoplayer",
        IsSupporter = true,
    });

    /// <summary>
    /// The snapshot is read only for its unique-card count in the message.
    /// </summary>
    public Task<UploadResult> UploadCollectionAsync(CollectionSnapshot snapshot, CancellationToken ct = default)
        => Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted, null, $"{snapshot.UniqueCardsOwned} unique cards queued."));

    public Task<UploadResult> UploadMatchAsync(Match match, CancellationToken ct = default)
        => Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted, match.LocalId));

    public Task<UploadResult> UploadMatchesAsync(IReadOnlyList<Match> matches, CancellationToken ct = default)
        => Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted));

    // Deck storage: holds published decks and their visibility.
    private readonly ConcurrentDictionary<string, Deck> _publishedDecks = new();
    /// <summary>
    /// An id with no entry here is treated as private by GetDeckInfoAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _publicDecks = new();

    public Task<UploadResult> PublishDeckAsync(Deck deck, DeckStats stats, string opId, CancellationToken ct = default)
    {
        // Republishing the same LocalId overwrites the stored deck but leaves its visibility entry
        // untouched, so a deck that was public stays public.
        _publishedDecks[deck.LocalId] = deck;
        return Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted, deck.LocalId,
            "Deck stored on your Deckhall profile (private until made public)."));
    }

    public Task<UploadResult> DeleteDeckAsync(string localId, string opId, CancellationToken ct = default)
    {
        // Both entries are removed, so a deck published again after deletion starts private.
        _publishedDecks.TryRemove(localId, out _);
        _publicDecks.TryRemove(localId, out _);
        return Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted));
    }

    public Task<UploadResult> UpdateDeckStatsAsync(string localId, DeckStats stats, string opId, CancellationToken ct = default)
        => Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted));

    public Task<UploadResult> SetDeckVisibilityAsync(string localId, bool isPublic, string opId, CancellationToken ct = default)
    {
        // Not checked against _publishedDecks: visibility can be set before publishing and takes
        // effect once the deck is published.
        _publicDecks[localId] = isPublic;
        return Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted));
    }

    public Task<DeckRemoteInfo?> GetDeckInfoAsync(string localId, CancellationToken ct = default)
    {
        // An unpublished id yields null even if a visibility flag was stored for it.
        if (!_publishedDecks.ContainsKey(localId)) return Task.FromResult<DeckRemoteInfo?>(null);
        // True only when an entry exists and is true; the URL is built only in that case.
        var pub = _publicDecks.TryGetValue(localId, out var p) && p;
        return Task.FromResult<DeckRemoteInfo?>(new DeckRemoteInfo
        {
            LocalId = localId, Public = pub, Url = pub ? "https://deckhall.example/decks/" + localId : null,
        });
    }

    public Task<UploadResult> UploadPacksAsync(GameId game, IReadOnlyList<PackStack> stacks, CancellationToken ct = default)
        => Task.FromResult(new UploadResult(BatchUploadOutcome.Accepted));

    /// <summary>
    /// Exposed so callers can inspect what arrived. A repeated BatchId overwrites the earlier entry
    /// count.
    /// </summary>
    public ConcurrentDictionary<string, int> ReceivedBatches { get; } = new();

    public Task<BatchUploadOutcome> UploadDataBatchAsync(DataBatch batch, CancellationToken ct = default)
    {
        // Only the file's existence is checked; its contents are never read.
        if (!File.Exists(batch.FilePath)) return Task.FromResult(BatchUploadOutcome.Rejected);
        ReceivedBatches[batch.BatchId] = batch.EntryCount;
        return Task.FromResult(BatchUploadOutcome.Accepted);
    }

    // News: a small fixed catalog.
    public Task<IReadOnlyList<NewsItem>> GetNewsAsync(GameId game, int take = 20, CancellationToken ct = default)
    {
        // Publish times are relative to each call, so the items always appear between three hours
        // and four days old.
        var now = DateTimeOffset.UtcNow;
        IReadOnlyList<NewsItem> items = new List<NewsItem>
        {
            new() { Id = "n1", Game = game, Title = "Patch 30.4 — Balance changes hit the ladder",
                    Summary = "Several tier-one decks get reined in ahead of the seasonal reset. Full card-by-card breakdown.",
                    Author = "Deckhall", Category = "Patch Notes", Url = "https://deckhall.example/news/patch-30-4", PublishedAt = now.AddHours(-3) },
            new() { Id = "n2", Game = game, Title = "The best decks to climb with this week",
                    Summary = "Data-backed picks from the Deckhall meta report, refreshed with the latest ladder results.",
                    Author = "Meta Team", Category = "Strategy", Url = "https://deckhall.example/news/climb-guide", PublishedAt = now.AddDays(-1) },
            new() { Id = "n3", Game = game, Title = "Mini-set revealed: cards, theorycraft, and craft priorities",
                    Summary = "Everything from the reveal stream plus which legendaries are worth your dust on day one.",
                    Author = "Deckhall", Category = "News", Url = "https://deckhall.example/news/mini-set", PublishedAt = now.AddDays(-2) },
            new() { Id = "n4", Game = game, Title = "Community spotlight: the wildest Wild combo of the month",
                    Summary = "A 30-mana turn that shouldn't be legal. We break down the loop and how to beat it.",
                    Author = "Community", Category = "Community", Url = "https://deckhall.example/news/wild-combo", PublishedAt = now.AddDays(-4) },
        };
        // A take of zero or less returns an empty list, and any take above four returns all four
        // items.
        return Task.FromResult(items.Take(take).ToList() as IReadOnlyList<NewsItem>);
    }
}
