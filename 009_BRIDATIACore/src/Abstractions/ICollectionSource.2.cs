using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Reads the account's collection: what cards are owned and how many copies.
/// </summary>
public interface ICollectionSource
{
    /// <summary>
    /// Returns null when the source has no fresh data to give (or can't be reached); the caller
    /// should simply use its cached snapshot in that case.
    /// </summary>
    Task<CollectionSnapshot?> ReadAsync(CancellationToken ct = default);
}
