/*
 * Keeps a live snapshot of the running match from power log lines. The feed's lines go to
 * PowerEntityTracker under _sync. Its game-start, turn, move and game-end events update the local
 * deck's remaining counts and the opponent's revealed cards. After each change, Publish rebuilds a
 * LiveGameState and raises StateChanged. The deck to follow comes from ActiveDeckWatcher: it is
 * loaded when a deck is queued and again at every game start. HeroClassMap turns hero card ids
 * into class names.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

public sealed class HearthstoneLiveTracker : ILiveGameTracker
{
    private readonly CardDatabase _cards;
    private readonly PowerEntityTracker _tracker = new();
    private readonly ActiveDeckWatcher _deckWatcher;
    private readonly object _sync = new();

    /// <summary>
    /// Maps card id to a two-slot array: [0] is the copies in the decklist and [1] the copies still
    /// in the deck. The arrays are changed in place.
    /// </summary>
    private readonly Dictionary<string, int[]> _myDeck     = new(StringComparer.Ordinal);
    private          string?                   _myDeckName;
    /// <summary>
    /// Opponent entity ids already counted, so an entity passing through several revealing zones is
    /// counted once.
    /// </summary>
    private readonly HashSet<int>              _seenOpponentEntities = new();
    /// <summary>
    /// Created is true when any counted copy was created during the match rather than coming from
    /// the deck.
    /// </summary>
    private readonly Dictionary<string, (int Count, bool Created)> _opponentSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Raw turn counter from the tracker; Publish turns it into a per-player turn.
    /// </summary>
    private          int                       _turn;

    /// <summary>
    /// The decks.log-correlated source id of the deck currently loaded into the tracker, if any.
    /// </summary>
    public string? ActiveDeckSourceId => _deckWatcher.Current?.DeckId;

    public LiveGameState Current { get; private set; } = LiveGameState.Empty;
    public event EventHandler<LiveGameState>? StateChanged;

    /// <summary>
    /// The decks.log watcher itself.
    /// </summary>
    public ActiveDeckWatcher DeckWatcher => _deckWatcher;

    public HearthstoneLiveTracker(CardDatabase cards, PowerLogFeed feed, Func<string?> decksLogResolver)
    {
        _cards       = cards;
        _deckWatcher = new ActiveDeckWatcher(decksLogResolver);

        // Both handlers take _sync, so reloading the deck and consuming a log line never
        // interleave.
        _deckWatcher.DeckQueued += _ =>
        {
            lock( _sync )
            {
                LoadQueuedDeck();
            }
        };

        feed.LineReceived += line =>
        {
            lock( _sync )
            {
                _tracker.Consume(line);
            }
        };

        // The deck reloads first so the first Publish of the match shows the fresh deck. Opponent
        // records are per match.
        _tracker.GameStarted += () =>
        {
            LoadQueuedDeck();
            _seenOpponentEntities.Clear();
            _opponentSeen.Clear();
            _turn = 1;
            Publish();
        };

        // The Empty state is raised directly rather than through Publish.
        _tracker.GameEnded += () =>
        {
            Current = LiveGameState.Empty;
            StateChanged?.Invoke(this, Current);
        };

        _tracker.TurnChanged += t =>
        {
            _turn = t;
            Publish();
        };

        _tracker.Moved += OnMoved;
    }

    public void Start()      => _deckWatcher.Start();
    public async Task StopAsync() => await _deckWatcher.StopAsync();

    // -------------------------------------------------------------------------
    // Deck loading
    // -------------------------------------------------------------------------

    private void LoadQueuedDeck()
    {
        // Cleared first, so a missing queued deck leaves no deck carried over from before.
        _myDeck.Clear();
        _myDeckName = null;

        var queued = _deckWatcher.Current;
        if( queued is null ) return;

        _myDeckName = queued.Name;

        foreach( var (dbf, count) in queued.Deck.Cards )
        {
            // An unresolved numeric id becomes a "dbf:<n>" key, which Publish names as a pending
            // new card. Repeated entries for one card add up.
            var cardId = _cards.ResolveByDbf(dbf)?.Id ?? $"dbf:{dbf}";
            if( _myDeck.TryGetValue(cardId, out var ex) )
                ex[0] += count;
            else
                _myDeck[cardId] = [count, 0];

            // Remaining is reset to the total on every entry. For example, two entries of one card
            // with count 1 each end as [2,2].
            _myDeck[cardId][1] = _myDeck[cardId][0];
        }
    }

    // -------------------------------------------------------------------------
    // Move handling — opponent decklist + remaining-draw adjustments
    // -------------------------------------------------------------------------

    private void OnMoved(EntityMoved move)
    {
        var e     = move.Entity;
        var local = _tracker.LocalPlayerId;

        // Until the local player is known, moves can't be attributed, so only a republish happens.
        if( local == 0 )
        {
            Publish();
            return;
        }

        var isMe = e.Controller == local;

        // Created cards are skipped because they never belonged to the decklist. Leaving the deck
        // removes one copy from remaining, and returning to it adds one back.
        if( isMe && !e.Created && e.CardId is { Length: > 0 } )
        {
            if( move.From == HsZone.Deck && move.To != HsZone.Deck )
                AdjustRemaining(e.CardId, -1);
            else if( move.From != HsZone.Deck && move.To == HsZone.Deck )
                AdjustRemaining(e.CardId, 1);
        }

        if( !isMe && e.Controller != 0 && e.CardId is { Length: > 0 } )
        {
            // An opponent card counts as shown once it reaches play, the graveyard or
            // removed-from-game, or whenever it leaves the hand.
            var shown = move.To is HsZone.Play or HsZone.Graveyard or HsZone.RemovedFromGame
                        || move.From == HsZone.Hand;

            if( shown )
            {
                var card = _cards.Resolve(e.CardId);
                // Heroes are excluded. Add returns false for an entity already counted.
                if( card is not null && card.Type != CardType.Hero && _seenOpponentEntities.Add(e.Id) )
                {
                    // Created is sticky: once any copy was created, the line stays Created even if
                    // later copies come from the deck.
                    var prev = _opponentSeen.TryGetValue(e.CardId, out var p) ? p : (0, e.Created);
                    _opponentSeen[e.CardId] = (prev.Item1 + 1, prev.Item2 || e.Created);
                }
            }
        }

        Publish();
    }

    private void AdjustRemaining(string cardId, int delta)
    {
        // Clamp keeps remaining between 0 and the total; at 0 remaining, a further -1 stays 0.
        // Cards not in the decklist are ignored.
        if( _myDeck.TryGetValue(cardId, out var v) )
            v[1] = Math.Clamp(v[1] + delta, 0, v[0]);
    }

    // -------------------------------------------------------------------------
    // Publish
    // -------------------------------------------------------------------------

    private void Publish()
    {
        // Outside a game there is nothing to publish, and no event is raised.
        if( !_tracker.InGame ) return;

        var local = _tracker.LocalPlayerId;

        var myHand = 0;
        var myDeck = 0;
        var opHand = 0;
        var opDeck = 0;
        var myClassId = "neutral";
        var opClassId = "neutral";

        foreach( var e in _tracker.Entities.Values )
        {
            // While the local id is 0, no entity counts as mine or the opponent's, so all counts
            // stay 0.
            var mine = local != 0 && e.Controller == local;
            var opp  = local != 0 && e.Controller != 0 && e.Controller != local;

            switch( e.Zone )
            {
            case HsZone.Hand:
                if( mine )      myHand++;
                else if( opp )  opHand++;
                break;
            case HsZone.Deck:
                if( mine )      myDeck++;
                else if( opp )  opDeck++;
                break;
            }

            // Class comes from a HERO_ entity in play. If several match, the last one enumerated
            // wins.
            if( e.CardId is { Length: > 3 } cid && cid.StartsWith("HERO_") && e.Zone == HsZone.Play )
            {
                var cls = HeroClassMap.FromHeroCardId(cid);
                if( mine )                 myClassId = cls;
                else if( e.Controller != 0 ) opClassId = cls;
            }
        }

        // Both lists are sorted by cost, then by name.
        var myDeckLines = _myDeck
            .Select(kv =>
            {
                var c = _cards.Resolve(kv.Key);
                return new LiveCardLine
                {
                    CardId    = kv.Key,
                    Name      = c?.Name ?? (kv.Key.StartsWith("dbf:") ? "New card (update pending)" : kv.Key),
                    Cost      = c?.ManaCost ?? 0,
                    Rarity    = c?.Rarity ?? CardRarity.Free,
                    Total     = kv.Value[0],
                    Remaining = kv.Value[1],
                };
            })
            .OrderBy( l => l.Cost )
            .ThenBy( l => l.Name )
            .ToList();

        var seen = _opponentSeen
            .Select(kv =>
            {
                var c = _cards.Resolve(kv.Key);
                return new LiveCardLine
                {
                    CardId = kv.Key,
                    Name   = c?.Name   ?? kv.Key,
                    Cost   = c?.ManaCost ?? 0,
                    Rarity = c?.Rarity  ?? CardRarity.Free,
                    Count  = kv.Value.Count,
                    Origin = kv.Value.Created ? LiveCardOrigin.Created : LiveCardOrigin.Deck,
                };
            })
            .OrderBy( l => l.Cost )
            .ThenBy( l => l.Name )
            .ToList();

        // The tracker counts each player's turn, so raw turns 1 and 2 show as turn 1, and 3 and 4
        // as turn 2.
        Current = new LiveGameState
        {
            InMatch       = true,
            Turn          = ( _turn + 1 ) / 2,
            MyDeckName    = _myDeckName,
            MyClassId     = myClassId,
            MyDeck        = myDeckLines,
            MyHandCount   = myHand,
            MyDeckCount   = myDeck,
            OpponentClassId  = opClassId,
            OpponentSeen     = seen,
            OpponentHandCount = opHand,
            OpponentDeckCount = opDeck,
        };

        StateChanged?.Invoke(this, Current);
    }
}

public static class HeroClassMap
{
    /// <summary>
    /// Hearthstone's hero card ids are a stable convention: HERO_01 Warrior, HERO_02
    /// Shaman, HERO_03 Rogue, HERO_04 Paladin, HERO_05 Hunter, HERO_06 Druid, HERO_07
    /// Warlock, HERO_08 Mage, HERO_09 Priest, HERO_10 Demon Hunter, HERO_11 Death Knight.
    /// The class is taken from the digits after the prefix; anything else is neutral.
    /// </summary>
    public static string FromHeroCardId(string heroCardId)
    {
        // Only the exact digit strings "01" to "11" map to a class. "HERO_1" or "HERO_012" give
        // neutral, while text after the digits, as in "HERO_08b", is ignored.
        var m = System.Text.RegularExpressions.Regex.Match(heroCardId, @"^HERO_(\d+)");
        if( !m.Success ) return "neutral";

        return m.Groups[1].Value switch
        {
            "01" => "warrior",
            "02" => "shaman",
            "03" => "rogue",
            "04" => "paladin",
            "05" => "hunter",
            "06" => "druid",
            "07" => "warlock",
            "08" => "mage",
            "09" => "priest",
            "10" => "demonhunter",
            "11" => "deathknight",
            _    => "neutral",
        };
    }
}
