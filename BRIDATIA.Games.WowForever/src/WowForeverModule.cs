/*
 * Plugs the WoW Forever service into the host as a game module that offers only a presence source,
 * with addons and feed flagged as capabilities; every other source and card lookup returns null.
 * Initialization awaits the service's own setup before starting presence and then the service, and
 * shutdown stops the service before disposing presence.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.WowForever;

public sealed class WowForeverModule(WowForeverService service) : IGameModule
{
    public GameDescriptor Descriptor { get; } = new()
    {
        Id = GameId.WowForever,
        Name = "WoW Forever",
        Publisher = "Blizzard Entertainment",
        AccentColor = "#F8B700",
        IconPath = "Assets/Games/wow-forever.png",
        IsAvailable = true,
        Capabilities = GameCapabilities.Addons | GameCapabilities.Feed,
    };

    /// <summary>
    /// Built over the same injected service instance that this module starts and stops.
    /// </summary>
    private readonly WowForeverPresence _presence = new(service);

    public IGamePresenceSource Presence => _presence;
    public ICollectionSource? Collection => null;
    public IMatchTracker? Matches => null;
    public IMatchCatchUpSource? MatchCatchUp => null;
    public IDeckService? Decks => null;
    public IPackSource? Packs => null;
    public ILiveGameTracker? LiveTracker => null;

    public Card? ResolveCard(string cardId) => null;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The ct argument is not passed on to the service.
        await service.InitializeAsync().ConfigureAwait(false);
        _presence.Start();
        service.Start();
    }

    public Task ShutdownAsync()
    {
        service.Stop();
        _presence.Dispose();
        return Task.CompletedTask;
    }
}
