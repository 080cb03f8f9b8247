using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Reads a full collection snapshot from a game's local data. Used for the
/// baseline at run start and the end-of-run diff.
/// </summary>
public interface ICollectionSource
{
    /// <summary>
    /// Full snapshot each call; run-start and run-end reads give the diff.
    /// </summary>
    Task<CollectionSnapshot?> ReadAsync(CancellationToken ct = default);
}
