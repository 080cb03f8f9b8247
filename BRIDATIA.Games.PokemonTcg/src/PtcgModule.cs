/*
 * Registers the game with the host as a module whose only working parts are presence tracking and
 * the injected sync service. All other sources return null. InitializeAsync awaits the service
 * before starting presence, and ShutdownAsync disposes presence before the service.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.Games.PokemonTcg;

/// <summary>Pokémon TCG Live: the companion reads its two public exports from the clipboard
/// while the game runs and sends what it read — matches and deck lists only.</summary>
public sealed class PtcgModule(PtcgSyncService service) : IGameModule
{
    /// <summary>
    /// Presence is driven by the locator's installed and running checks.
    /// </summary>
    private readonly DataSyncPresence _presence = new(
        GameId.PokemonTcg, PtcgLocator.IsInstalled, PtcgLocator.IsRunning);

    public GameDescriptor Descriptor { get; } = new()
    {
        Id = GameId.PokemonTcg,
        Name = "Pokémon TCG Live",
        Publisher = "The Pokémon Company",
        AccentColor = "#F5C518",
        IconPath = "Assets/Games/pokemon-tcg-live.png",
        IsAvailable = true,
        Capabilities = GameCapabilities.DataSync | GameCapabilities.Feed
    };

    public IGamePresenceSource Presence => _presence;

    public ICollectionSource? Collection => null;

    public IMatchTracker? Matches => null;

    public IMatchCatchUpSource? MatchCatchUp => null;

    public IDeckService? Decks => null;

    public IPackSource? Packs => null;

    public ILiveGameTracker? LiveTracker => null;

    /// <summary>
    /// No card lookup exists here, so every id resolves to null.
    /// </summary>
    public Card? ResolveCard(string cardId) => null;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await service.InitializeAsync(ct).ConfigureAwait(false);
        // Runs only after service initialization completes, so presence is never started if that
        // initialization throws.
        _presence.Start();
    }

    public Task ShutdownAsync()
    {
        _presence.Dispose();
        service.Dispose();
        return Task.CompletedTask;
    }
}
