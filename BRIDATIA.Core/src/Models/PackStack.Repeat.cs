namespace BRIDATIA.Core.Models;

/// <summary>
/// One pack product currently being opened, with its unopened and granted counters.
/// </summary>
public sealed record PackStack
{
    /// <inheritdoc cref="Match.Game"/>
    public required GameId Game { init; get; }

    /// <summary>The booster/pack product id.</summary>
    public required int BoosterId { init; get; }

    /// <summary>Display name for the product.</summary>
    public required string Name { init; get; }

    /// <summary>Booster rows on this product not yet opened.</summary>
    public int Unopened { init; get; }

    /// <summary>
    /// Lifetime grants of this product as recorded on player data — a lower
    /// bound, so <see cref="Opened"/> cannot be derived exactly from these two
    /// numbers in general.
    /// </summary>
    public int EverGranted { init; get; }

    /// <summary>
    /// A derived estimate, never an exact count — clamped at zero because rows
    /// can sit in <see cref="Unopened"/> without ever incrementing
    /// <see cref="EverGranted"/>.
    /// </summary>
    public int Opened => Math.Max(0, EverGranted - Unopened);
}
