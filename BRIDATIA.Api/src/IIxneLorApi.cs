using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// The client surface of the api-dualwield backend — auth, encrypted data writes, deck mirror
/// operations and news.
/// </summary>
public interface IIxneLorApi
{
    // --- auth ---

    Task<DeviceLogin> BeginLoginAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes a device code. The nullable result means callers must handle getting no tokens back.
    /// </summary>
    Task<AuthTokens?> PollLoginAsync(string deviceCode, CancellationToken ct = default);
    /// <summary>
    /// Null when no tokens come back, so callers cannot assume a refresh always yields new tokens.
    /// </summary>
    Task<AuthTokens?> RefreshAsync(string refreshToken, CancellationToken ct = default);
    /// <summary>
    /// Nullable result, so callers must handle having no account.
    /// </summary>
    Task<UserAccount?> GetMeAsync(CancellationToken ct = default);

    // --- collection ---

    /// <summary>
    /// Encrypt-then-POST the collection snapshot.
    /// </summary>
    Task<UploadResult> UploadCollectionAsync(CollectionSnapshot snapshot, CancellationToken ct = default);

    // --- match history ---

    Task<UploadResult> UploadMatchAsync(Match match, CancellationToken ct = default);

    /// <summary>
    /// Batched variant for the backfill path.
    /// </summary>
    Task<UploadResult> UploadMatchesAsync(IReadOnlyList<Match> matches, CancellationToken ct = default);

    // --- deck mirror (`POST /decks` + ops) ---

    /// <summary>Publish a deck mirror (encrypted small-metadata payload — no PII).</summary>
    Task<UploadResult> PublishDeckAsync(Deck deck, DeckStats stats, string opId, CancellationToken ct = default);
    /// <summary>Delete a deck mirror. Idempotent via op_id replay.</summary>
    Task<UploadResult> DeleteDeckAsync(string localId, string opId, CancellationToken ct = default);
    /// <summary>Update cached aggregate stats on the mirror row.</summary>
    Task<UploadResult> UpdateDeckStatsAsync(string localId, DeckStats stats, string opId, CancellationToken ct = default);
    /// <summary>Toggle the per-deck public-sharing flag (per-deck, not per-account).</summary>
    Task<UploadResult> SetDeckVisibilityAsync(string localId, bool isPublic, string opId, CancellationToken ct = default);
    /// <summary>Fetch a deck mirror, or <c>null</c> when it doesn't exist / 404.</summary>
    Task<DeckRemoteInfo?> GetDeckInfoAsync(string localId, CancellationToken ct = default);

    // --- pack history ---

    Task<UploadResult> UploadPacksAsync(GameId game, IReadOnlyList<PackStack> stacks, CancellationToken ct = default);

    // --- services primitives ---

    /// <summary>Encrypt-then-POST a batch of heterogeneous overlay-read items as
    /// <c>POST /data/batch</c>, newest-wins per key server-side.</summary>
    Task<BatchUploadOutcome> UploadDataBatchAsync(DataBatch batch, CancellationToken ct = default);

    /// <summary>Fetch the server news feed (<c>GET /news</c> — read-only side-channel,
    /// no encryption/signing).</summary>
    Task<IReadOnlyList<NewsItem>> GetNewsAsync(GameId game, int take = 20, CancellationToken ct = default);
}
