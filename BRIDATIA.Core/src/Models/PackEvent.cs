namespace BRIDATIA.Core.Models;

/// <summary>
/// One outward pack event, for logging in the pack tracker.
/// </summary>
public sealed record PackEvent
{
    public required GameId Game { get; init; }

    /// <summary>Which pack/product: the Arena booster id == the Arena set id.</summary>
    public required int BoosterId { get; init; }

    public required string Name { get; init; }
    public required PackEventKind Kind { get; init; }

    /// <summary>+n acquired, -n opened.</summary>
    public required int Delta { get; init; }

    /// <summary>
    /// Defaults to the moment the record is built, in UTC; set it explicitly for events detected
    /// later.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}
