using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// A game's news feed — patch notes, news archives. Optional per game, since
/// some games have no public feed at all.
/// </summary>
public interface INewsSource
{
    /// <summary>Up to <paramref name="take"/> items, newest first.</summary>
    Task<IReadOnlyList<NewsItem>> GetLatestAsync(int take = 20, CancellationToken ct = default);
}
