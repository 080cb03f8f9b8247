using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Everything app-level depends on for one supported game. The app talks only
/// to this surface — never to a game's internals — so games can disable
/// capabilities without any missing-component checks scattered around.
/// </summary>
public interface IGameModule
{
    GameDescriptor Descriptor { get; }

    /// <summary>
    /// Presence, Collection, Matches and Decks are non-nullable, so every module supplies them even
    /// with capabilities off.
    /// </summary>
    IGamePresenceSource Presence { get; }

    /// <summary>May be capability-less (<see cref="GameCapabilities.None"/>) until backends land.</summary>
    ICollectionSource Collection { get; }

    /// <summary>
    /// Live detection only; restart gaps fall to MatchCatchUp when it isn't null.
    /// </summary>
    IMatchTracker Matches { get; }

    /// <summary>Null where a game's logs can't be caught up after a restart, or not yet.</summary>
    IMatchCatchUpSource? MatchCatchUp { get; }

    IDeckService Decks { get; }

    /// <summary>Pack counts for the pack tracker; null where a game has no countable packs.</summary>
    IPackSource? Packs { get; }

    /// <summary>Live in-game state for the overlay; null where a game doesn't expose it.</summary>
    ILiveGameTracker? LiveTracker { get; }

    /// <summary>A card from the game's own card database; null for unknown ids.</summary>
    Card? ResolveCard(string cardId);

    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes no cancellation token, unlike InitializeAsync.
    /// </summary>
    Task ShutdownAsync();
}
