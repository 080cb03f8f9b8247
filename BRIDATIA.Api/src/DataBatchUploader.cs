using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Adapter that lets <c>BRIDATIA.Core.SyncEngine</c> upload a <see cref="DataBatch"/> through <see cref="IIxneLorApi"/>.
/// </summary>
public sealed class DataBatchUploader : IDataBatchUploader
{
    private IIxneLorApi _api;
    public DataBatchUploader(IIxneLorApi api)
    {
        _api = api;
    }

    /// <summary>
    /// Outcome, cancellation and exceptions pass straight through from UploadDataBatchAsync, with
    /// no wrapping or retry here.
    /// </summary>
    public Task<BatchUploadOutcome> UploadAsync(DataBatch batch, CancellationToken ct = default)
        => _api.UploadDataBatchAsync(batch, ct);
}
