namespace BRIDATIA.Core.Models;

/// <summary>
/// Immutable zip container produced by a recorder. Mainframe extracts every
/// batch in the source folder, transforms entries into relational rows, and
/// records the source path here so subsequent imports are idempotent.
/// </summary>
public sealed record DataBatch
{
    /// <summary>Stable identifier of the batch.</summary>
    public required string BatchId { get; init; }
    public required GameId Game { get; init; }
    /// <summary>
    /// Recorded so a later import can tell this batch was already processed.
    /// </summary>
    public required string FilePath { get; init; }
    public required string Sha256 { get; init; }
    public long SizeBytes { get; init; }
    public int EntryCount { get; init; }
    /// <summary>
    /// Unlike Deck, no timestamp is stamped, so an unset value stays default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
}
