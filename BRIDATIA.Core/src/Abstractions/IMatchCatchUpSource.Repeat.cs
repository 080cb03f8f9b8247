using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Recovers matches played while live tracking wasn't running.
/// </summary>
public interface IMatchCatchUpSource
{
    /// <param name="since">Only game-time sessions that began at/after this UTC instant are scanned.</param>
    Task<IReadOnlyList<RecoveredMatch>> ScanAsync(DateTimeOffset since, CancellationToken ct = default);
}
