using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// One game's bundle of data sources; check Descriptor capability flags before relying on a source.
/// </summary>
public interface IGameModule
{
    /// <summary>
    /// Identity, title and capability flags.
    /// </summary>
    GameDescriptor Descriptor { get; }

    IGamePresenceSource Presence { get; }
    ICollectionSource Collection { get; }
    IMatchTracker Matches { get; }
    IMatchCatchUpSource MatchCatchUp { get; }
    IDeckService Decks { get; }
    IPackSource Packs { get; }
    ILiveGameTracker LiveTracker { get; }

    /// <summary>Resolves a card id to the game's own card record. Returns null when not found.</summary>
    Card? ResolveCard(string cardId);

    /// <summary>
    /// Called before the sources are used; ShutdownAsync is its counterpart.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);
    Task ShutdownAsync();
}
