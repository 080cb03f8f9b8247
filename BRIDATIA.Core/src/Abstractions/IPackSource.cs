using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Reads the current pack counts: what you're holding (a snapshot) plus the
/// current totals of packs opened. Mechanical only — turning two reads into
/// pack events is the application's job, since it owns the baseline.
/// </summary>
public interface IPackSource
{
    /// <summary>
    /// Each call is a fresh snapshot; events come from diffing two reads.
    /// </summary>
    Task<IReadOnlyList<PackStack>?> ReadAsync(CancellationToken ct = default);
}
