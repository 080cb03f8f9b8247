using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>Raised when a detector's verdict changes for one game.</summary>
public sealed class PresenceChangedEventArgs(GameId game, GamePresence presence) : EventArgs
{
    /// <summary>
    /// Both values are fixed at construction, so handlers see the verdict as it was when the event
    /// was raised.
    /// </summary>
    public GameId Game { get; } = game;

    public GamePresence Presence { get; } = presence;
}
