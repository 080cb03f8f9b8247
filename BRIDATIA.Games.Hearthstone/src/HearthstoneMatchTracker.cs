using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Turns power log lines into finished Match records and keeps presence in step with match
/// start and end.
/// </summary>
public sealed class HearthstoneMatchTracker : IMatchTracker
{
    private readonly PowerLogFeed              _feed;
    private readonly CardDatabase              _cards;
    private readonly IHearthstoneMemoryReader  _memory;
    private readonly HearthstonePresence       _presence;
    private readonly PowerLogParser _parser = new();
    private bool _listening;

    public event EventHandler<MatchCompletedEventArgs>? MatchCompleted;

    public HearthstoneMatchTracker(
        CardDatabase cards,
        IHearthstoneMemoryReader memory,
        HearthstonePresence presence,
        PowerLogFeed feed)
    {
        _cards     = cards;
        _memory    = memory;
        _presence  = presence;
        _feed      = feed;
        _parser.GameCompleted += OnGameCompleted;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // The flag keeps repeated starts from subscribing twice, which would feed each line to the
        // parser twice.
        if( !_listening )
        {
            _feed.LineReceived  += OnLine;
            _listening           = true;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if( _listening )
        {
            _feed.LineReceived -= OnLine;
            _listening          = false;
        }
        return Task.CompletedTask;
    }

    private void OnLine(string line)
    {
        // Fast-path: only CREATE_GAME marks a real-game start.
        if( line.Contains("CREATE_GAME") )
            _presence.SetInGame(true);

        _parser.Consume(line);
    }

    private void OnGameCompleted(ParsedGame game)
    {
        // Presence is cleared before the match is built, so it updates even if Create throws.
        _presence.SetInGame(false);
        var match = HearthstoneMatchFactory.Create(game, _cards, _memory.LocalPlayerName);
        MatchCompleted?.Invoke(this, new MatchCompletedEventArgs(match));
    }
}

public static class HearthstoneMatchFactory
{
    /// <summary>
    /// Assumes the game has at least two players. First throws if no other player can be found.
    /// </summary>
    public static Match Create(ParsedGame game, CardDatabase cards, string? localPlayerName)
    {
        var local    = ResolveLocal(game, localPlayerName);
        var opponent = game.Players.First(p => !ReferenceEquals(p, local));

        // Unsigned here: the App's MatchAttestor signs the record when it is saved.
        return new Match
        {
            LocalId     = Guid.NewGuid().ToString("N"),
            Game        = GameId.Hearthstone,
            Outcome     = local.Outcome,
            Mode        = game.Mode,
            Format      = game.Format,
            Source      = MatchSource.Client,
            WentFirst   = local.FirstPlayer,
            Turns       = (game.Turns + 1) / 2,   // Hearthstone "turns" counter increments per player
            Duration    = game.EndedAt > game.StartedAt ? game.EndedAt - game.StartedAt : TimeSpan.Zero,
            Player      = new MatchPlayer
            {
                Name        = DisplayName(local.Name),
                ClassId     = ClassOf(local, cards),
                HeroCardId  = local.HeroCardId,
                IsLocalPlayer = true,
            },
            Opponent    = new MatchPlayer
            {
                Name        = DisplayName(opponent.Name),
                ClassId     = ClassOf(opponent, cards),
                HeroCardId  = opponent.HeroCardId,
            },
            StartedAt   = new DateTimeOffset(game.StartedAt),
            EndedAt     = new DateTimeOffset(game.EndedAt),
        };
    }

    /// <summary>
    /// battleTag comes through as "Name#1234". The card game shows just the name.
    /// </summary>
    private static string DisplayName(string name)
    {
        var i = name.IndexOf('#');
        // Only a '#' after the first character is cut. For example, "Ann#1234" gives "Ann", and
        // "#1" stays as is.
        return i > 0 ? name[..i] : name;
    }

    /// <summary>
    /// Prefers the single player with the log's IsLocalHint, then the single player with a
    /// revealed hand, then a player whose name equals the live local name, else the first player.
    /// </summary>
    private static ParsedPlayer ResolveLocal(ParsedGame game, string? localPlayerName)
    {
        // Each check is used only when exactly one player matches it, so an unclear hint moves on
        // to the next test.
        var hinted = game.Players.Where(p => p.IsLocalHint).ToList();
        if( hinted.Count == 1 ) return hinted[0];

        var revealed = game.Players.Where(p => p.RevealedHand).ToList();
        if( revealed.Count == 1 ) return revealed[0];

        if( localPlayerName is { Length: > 0 } me )
        {
            var byName = game.Players.FirstOrDefault(p =>
                string.Equals(p.Name, me, StringComparison.Ordinal));
            if( byName is not null ) return byName;
        }

        return game.Players[0];
    }

    private static string ClassOf(ParsedPlayer p, CardDatabase cards)
    {
        // The database class comes first. The id-number mapping covers heroes the database does
        // not know.
        if( p.HeroCardId is null ) return "neutral";
        return cards.Resolve(p.HeroCardId)?.ClassId
            ?? HeroClassMap.FromHeroCardId(p.HeroCardId);
    }
}
