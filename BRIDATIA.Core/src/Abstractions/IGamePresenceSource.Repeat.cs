/*
 * Exposes the game's current presence state and an event raised on change.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

public interface IGamePresenceSource
{
    GamePresence Current { get; }
    event EventHandler<PresenceChangedEventArgs>? PresenceChanged;
}
