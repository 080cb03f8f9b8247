namespace BRIDATIA.Core.Sync;

/// <summary>Summary of one record flush cycle.</summary>
public sealed record RecordFlushResult(int Uploaded, int Rejected, int Remaining, bool Stalled);
