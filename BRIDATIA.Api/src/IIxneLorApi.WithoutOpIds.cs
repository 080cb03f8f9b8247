/*
 * Declares the calls the companion makes against its backend: a device-code sign-in (begin, poll,
 * refresh), the current account, uploads of collection, matches and decks, deck stat updates and
 * news. IxneLorApiClient implements it over HTTP with JSON bodies.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

public interface IIxneLorApi
{
    Task<DeviceLogin> BeginLoginAsync(CancellationToken ct = default);

    /// <summary>Polls the token endpoint. Returns null while authorization is pending.</summary>
    Task<AuthTokens?> PollLoginAsync(string deviceCode, CancellationToken ct = default);

    Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default);

    Task<UserAccount> GetMeAsync(CancellationToken ct = default);

    Task<UploadResult> UploadCollectionAsync(CollectionSnapshot snapshot, CancellationToken ct = default);
    Task<UploadResult> UploadMatchAsync(Match match, CancellationToken ct = default);
    /// <summary>
    /// Returns a count instead of an UploadResult; the HTTP implementation returns either the whole
    /// list's size or zero, never a partial count.
    /// </summary>
    Task<int> UploadMatchesAsync(IReadOnlyList<Match> matches, CancellationToken ct = default);

    /// <summary>Publishes a deck on the site.</summary>
    Task<UploadResult> PublishDeckAsync(Deck deck, DeckStats stats, CancellationToken ct = default);
    /// <summary>Removes a deck from the site.</summary>
    Task UnpublishDeckAsync(string remoteId, CancellationToken ct = default);
    Task UpdateDeckStatsAsync(string remoteId, DeckStats stats, CancellationToken ct = default);
    Task<IReadOnlyList<NewsItem>> GetNewsAsync(GameId game, int take = 20, CancellationToken ct = default);
}
