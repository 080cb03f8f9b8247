using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Carries the game alongside presence, so one handler can serve several games' sources.
/// </summary>
public sealed class PresenceChangedEventArgs(GameId game, GamePresence presence) : EventArgs
{
    public GameId Game { get; } = game;

    public GamePresence Presence { get; } = presence;
}

/// <summary>
/// Per-game install/run/in-game monitoring. Drives the launch button, the
/// overlay, and the collection-sync window visibility.
/// </summary>
public interface IGamePresenceSource
{
    GamePresence Current { get; }

    event EventHandler<PresenceChangedEventArgs>? PresenceChanged;
}
