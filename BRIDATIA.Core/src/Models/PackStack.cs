using System;

namespace BRIDATIA.Core.Models;

/// <summary>
/// One booster type's holdings for a player.
/// </summary>
public sealed record PackStack
{
    public required GameId Game      { get; init; }
    /// <summary>
    /// The booster's id.
    /// </summary>
    public required int    BoosterId { get; init; }
    /// <summary>
    /// The counts are not checked against each other. For example, EverGranted 10 with Unopened 3
    /// gives Opened 7, and Unopened 12 gives 0.
    /// </summary>
    public required string Name      { get; init; }

    /// <summary>Packs still unopened.</summary>
    public int Unopened { get; init; }

    /// <summary>Packs ever granted (lifetime).</summary>
    public int EverGranted { get; init; }

    /// <summary>Derived: <see cref="EverGranted"/> − <see cref="Unopened"/>, floored at 0.</summary>
    public int Opened => Math.Max(0, EverGranted - Unopened);
}
