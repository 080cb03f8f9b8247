using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Fetches the server-side news feed (`GET /news`, Cards 30 + 49 handled).
/// Split out from <see cref="IIxneLorApi"/> per plan doc §3.9.6 for testability.
/// </summary>
public interface INewsFeedClient
{
    /// <summary>Returns up to <paramref name="take"/> news items, optionally for a single
    /// <paramref name="game"/>.</summary>
    Task<IReadOnlyList<NewsItem>> GetAsync(GameId? game, int take = 20, CancellationToken ct = default);
}
