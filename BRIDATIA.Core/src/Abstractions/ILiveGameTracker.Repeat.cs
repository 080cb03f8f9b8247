using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Watches the one game in progress.
/// </summary>
public interface ILiveGameTracker
{
    /// <summary>
    /// Snapshot of the game in progress; StateChanged carries the new value.
    /// </summary>
    LiveGameState Current { get; }

    /// <summary>
    /// The source id of the deck in play, if any.
    /// </summary>
    string? ActiveDeckSourceId { get; }

    /// <summary>
    /// Subscribers receive the whole state, not a delta.
    /// </summary>
    event EventHandler<LiveGameState>? StateChanged;
}
