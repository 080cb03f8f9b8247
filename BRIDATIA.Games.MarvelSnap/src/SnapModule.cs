using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.Games.MarvelSnap;

/// <summary>
/// Marvel Snap's <see cref="IGameModule"/>: presence on this machine, plus the
/// collection, decks and profile the client last wrote to its state files.
///
/// This module does not parse those files itself: <see cref="SnapSyncService"/> reads
/// the state directory and ships it on. The <see cref="Presence"/> below reports whether
/// the game is installed and running.
/// </summary>
public sealed class SnapModule : IGameModule
{
    private readonly SnapSyncService _service;
    private readonly DataSyncPresence _presence;

    public SnapModule(SnapSyncService service)
    {
        _service = service;
        // The checks are passed as method groups, so they run whenever presence asks, not once
        // here.
        _presence = new DataSyncPresence(
            GameId.MarvelSnap, SnapLocator.IsInstalled, SnapLocator.IsRunning);
    }

    public GameDescriptor Descriptor { get; } = new()
    {
        Id = GameId.MarvelSnap,
        Name = "Marvel Snap",
        Publisher = "Second Dinner",
        AccentColor = "#8A46E8",
        IconPath = "Assets/Games/marvel-snap.png",
        IsAvailable = true,
        Capabilities = GameCapabilities.DataSync | GameCapabilities.Feed,
    };

    public IGamePresenceSource Presence => _presence;

    // Not provided: the collection, decks and profile come from the client's state files
    // through SnapSyncService.
    public ICollectionSource? Collection => null;
    public IMatchTracker? Matches => null;
    public IMatchCatchUpSource? MatchCatchUp => null;
    public IDeckService? Decks => null;
    public IPackSource? Packs => null;
    public ILiveGameTracker? LiveTracker => null;

    // There is no catalogue resolver here.
    public Card? ResolveCard(string cardId) => null;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // If the service fails to initialize, the exception propagates and presence is never
        // started.
        await _service.InitializeAsync(ct).ConfigureAwait(false);
        _presence.Start();
    }

    public Task ShutdownAsync()
    {
        // Teardown runs in the reverse order of InitializeAsync.
        _presence.Dispose();
        _service.Dispose();
        return Task.CompletedTask;
    }
}
