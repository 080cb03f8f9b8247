using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Delivers one rotated data batch to BRIDATIA's ingest endpoint. Infrastructure
/// details are the uploader's business; callers get the split that tells
/// them whether the batch retires or waits.
/// </summary>
public interface IDataBatchUploader
{
    /// <summary>
    /// The outcome decides whether the caller retires the batch or keeps it.
    /// </summary>
    Task<BatchUploadOutcome> UploadAsync(DataBatch batch, CancellationToken ct = default);
}
