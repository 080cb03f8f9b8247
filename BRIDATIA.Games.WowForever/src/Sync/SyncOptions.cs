namespace BRIDATIA.Games.WowForever.Sync;

/// <summary>
/// Resolved policy for buffering and uploading. Kept small so the plugin
/// config surface can map onto it without this library depending on the host.
/// </summary>
public sealed class SyncOptions
{
    public int MaxEntriesPerBatch { get; init; } = 5000;
    /// <summary>
    /// Re-send an unchanged entry once its last_seen moves this far (21600 s).
    /// </summary>
    public TimeSpan RefreshAfter { get; init; } = TimeSpan.FromHours(6);
    public int MaxOutboxBatches { get; init; } = 64;
}
