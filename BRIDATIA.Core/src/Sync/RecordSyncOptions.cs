using System;

namespace BRIDATIA.Core.Sync;

/// <summary>
/// Tuning for the background record-sync flush.
/// </summary>
public sealed class RecordSyncOptions
{
    /// <summary>
    /// Records per batch POSTed to the server.
    /// </summary>
    public int MaxRecordsPerBatch { get; init; } = 5000;

    /// <summary>
    /// Re-submit a record once it is this stale even if it hasn't changed.
    /// </summary>
    public TimeSpan RefreshAfter { get; init; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Cap on on-disk outbox batches per game.
    /// </summary>
    public int MaxOutboxBatches { get; init; } = 64;
}
