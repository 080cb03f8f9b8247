/*
 * Wires the Hearthstone services around one card database, presence probe and power log feed. The
 * match tracker and the live tracker share that feed. The memory reader backs the collection,
 * match, deck and pack sources. InitializeAsync loads cards first and starts the feed last, after
 * the match tracker has subscribed to it. ShutdownAsync stops the trackers before the feed and
 * disposes presence at the end.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

public sealed class HearthstoneModule : IGameModule
{
    private readonly CardDatabase              _cards;
    private readonly HearthstonePresence       _presence;
    private readonly PowerLogFeed              _feed;
    private readonly HearthstoneLiveTracker    _liveTracker;

    /// <summary>
    /// Capabilities declares which features this module offers.
    /// </summary>
    public GameDescriptor Descriptor { get; } = new()
    {
        Id                = GameId.Hearthstone,
        Name              = "Hearthstone",
        Publisher         = "Blizzard Entertainment",
        AccentColor       = "#F2A93B",
        IconPath          = "Assets/Games/hearthstone.png",
        IsAvailable       = true,
        Capabilities      = GameCapabilities.Collection | GameCapabilities.Matches
                          | GameCapabilities.Decks      | GameCapabilities.Packs
                          | GameCapabilities.LiveTracking | GameCapabilities.Feed,
    };

    public IGamePresenceSource  Presence   => _presence;
    public ICollectionSource?   Collection { get; }
    public IMatchTracker?       Matches    { get; }
    public IMatchCatchUpSource? MatchCatchUp { get; }
    public IDeckService?        Decks      { get; }
    public IPackSource?         Packs      { get; }

    public ILiveGameTracker? LiveTracker => _liveTracker;

    public HearthstoneModule(
        CardDatabase cards,
        IHearthstoneMemoryReader memory,
        string? logDirOverride = null)
    {
        _cards        = cards;
        _presence     = new HearthstonePresence();
        _feed         = new PowerLogFeed(logDirOverride);
        Collection    = new HearthstoneCollectionSource(memory);
        Matches       = new HearthstoneMatchTracker(cards, memory, _presence, _feed);
        MatchCatchUp  = new HearthstoneCatchUpScanner(cards, logDirOverride);
        Decks         = new HearthstoneDeckService(cards, memory);
        Packs         = new HearthstonePackSource(memory);

        // Decks.log is resolved each time it is needed. It comes from the directory the feed
        // currently reads, otherwise from an install search that honours the override.
        _liveTracker = new HearthstoneLiveTracker(
            cards,
            _feed,
            () =>
            {
                var dir = _feed.CurrentLogDirectory;
                return dir is not null
                    ? Path.Combine(dir, "Decks.log")
                    : HearthstoneInstall.FindLog("Decks.log", logDirOverride);
            });
    }

    public Card? ResolveCard(string cardId) => _cards.Resolve(cardId);

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Cards load before anything starts, because the trackers resolve card ids as lines
        // arrive.
        await _cards.LoadAsync(ct);
        _presence.Start();
        if( Matches is not null ) await Matches.StartAsync(ct);
        _liveTracker.Start();
        _feed.Start();
    }

    public async Task ShutdownAsync()
    {
        // Consumers stop before the feed. Disposing presence last stops its polling timer.
        if( Matches is not null ) await Matches.StopAsync();
        await _liveTracker.StopAsync();
        await _feed.StopAsync();
        _presence.Dispose();
    }
}
