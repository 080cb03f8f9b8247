using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Fetches the server-side news feed (`GET /news`).
/// Split out from <see cref="IIxneLorApi"/> for testability.
/// </summary>
public interface INewsFeedClient
{
    /// <summary>Returns up to <paramref name="take"/> news items, optionally for a single
    /// <paramref name="game"/>.</summary>
    Task<IReadOnlyList<NewsItem>> GetAsync(GameId? game, int take = 20, CancellationToken ct = default);
}
