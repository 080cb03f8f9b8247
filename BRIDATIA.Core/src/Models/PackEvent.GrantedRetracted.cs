namespace BRIDATIA.Core.Models;

/// <summary>Which way a pack has moved since the session's baseline was captured.</summary>
public enum PackEventKind
{
    /// <summary>
    /// Opened is the zero value, so a default PackEventKind reads as Opened.
    /// </summary>
    Opened,
    Granted,
    Retracted,
}

/// <summary>
/// One per-product movement away from a session's capture-time baseline.
/// </summary>
public sealed record PackEvent
{
    /// <inheritdoc cref="Match.Game"/>
    public required GameId Game { init; get; }

    public required int BoosterId { init; get; }

    public required string Name { init; get; }

    public required PackEventKind Kind { init; get; }

    public required int Delta { init; get; }

    /// <summary>
    /// Defaults to when the record is built, which is detection time rather than when the pack
    /// actually moved.
    /// </summary>
    public DateTimeOffset OccurredAt { init; get; } = DateTimeOffset.UtcNow;
}
