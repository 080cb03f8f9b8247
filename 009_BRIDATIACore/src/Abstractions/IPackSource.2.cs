using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Where the player's pack openings come from.
/// </summary>
public interface IPackSource
{
    /// <summary>
    /// The full current stack array. Null when the source didn't deliver a usable value
    /// at all — callers should keep the last good snapshot rather than overwriting it with
    /// nothing. An empty list means "the array is there and empty", which is a real answer.
    /// </summary>
    Task<IReadOnlyList<PackStack>?> ReadAsync(CancellationToken ct = default);
}
