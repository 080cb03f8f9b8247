namespace BRIDATIA.Core.Models;

/// <summary>How a data batch upload ended.</summary>
public enum BatchUploadOutcome
{
    Accepted,
    /// <summary>
    /// The batch waits for another attempt rather than retiring.
    /// </summary>
    RetryLater,
    Rejected,
}
