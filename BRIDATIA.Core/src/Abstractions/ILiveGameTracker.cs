using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Live in-game state for the decks overlay. Null from a game module where a
/// game doesn't expose it.
/// </summary>
public interface ILiveGameTracker
{
    /// <summary>
    /// Current state; StateChanged hands subscribers a LiveGameState directly rather than an
    /// EventArgs subclass.
    /// </summary>
    LiveGameState Current { get; }

    /// <summary>The deck the player is holding, so the overlay can find it.</summary>
    string? ActiveDeckSourceId { get; }

    /// <summary>Raised whenever <see cref="Current"/> changes.</summary>
    event EventHandler<LiveGameState>? StateChanged;
}
