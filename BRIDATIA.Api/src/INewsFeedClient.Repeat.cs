using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>Live platform news (v2 Content).</summary>
public interface INewsFeedClient
{
    /// <summary>
    /// A null game is allowed here, unlike the per-game news call.
    /// </summary>
    Task<IReadOnlyList<NewsItem>> GetAsync(GameId? game, int take = 20, CancellationToken ct = default);
}
