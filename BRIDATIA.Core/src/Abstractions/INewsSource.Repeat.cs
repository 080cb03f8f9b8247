using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// The news feed, kept separate from the collection reader so the
/// <see cref="ICollectionSource.ReadAsync"/> contract stays untouched.
/// </summary>
public interface INewsSource
{
    /// <summary>
    /// Returns at most take items, newest first by the method name; 20 unless given.
    /// </summary>
    Task<IReadOnlyList<NewsItem>> GetLatestAsync(int take = 20, CancellationToken ct = default);
}
