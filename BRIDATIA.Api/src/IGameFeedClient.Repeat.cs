namespace BRIDATIA.Api;

/// <summary>
/// Gamestats feed intake.
/// </summary>
public interface IGameFeedClient
{
    /// <summary>
    /// Submits one entry; the interface defines no result or batching.
    /// </summary>
    Task SubmitAsync(GameFeedEntry entry, CancellationToken ct = default);
}
