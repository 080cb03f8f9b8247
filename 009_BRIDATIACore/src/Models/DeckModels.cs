namespace BRIDATIA.Core.Models;

/// <summary>
/// Identifier for a game supported by BRIDATIA. Built-in entries are exposed as
/// static properties; plugins can mint new ones for themselves.
/// </summary>
public readonly record struct GameId(string Value)
{
    /// <summary>
    /// Equality compares Value, so a plugin minting "hearthstone" gets an id equal to this one.
    /// </summary>
    public static readonly GameId Hearthstone = new("hearthstone");

    public override string ToString() => Value;
}

/// <summary>
/// A card inside a deck, identified by its external catalog id (HS dbfId,
/// MtG multiverse id, ...) with copy count.
/// </summary>
public sealed record DeckCard(string CardId, int Count);

/// <summary>
/// A deck the user is tracking. <see cref="LocalId"/> is our stable primary key
/// (hearthsim deckstring-decoded UUID, or imported marker). <see cref="RemoteId"/>
/// is the meta.hsreplay.net id assigned once the deck has been published - null for
/// pure-local decks.
/// </summary>
public sealed record Deck
{
    public required string LocalId { get; init; }
    public string? RemoteId { get; init; }
    public string? SourceId { get; init; }
    public required GameId Game { get; init; }
    public required string Name { get; init; }
    public string ClassId { get; init; } = "neutral";
    public DeckFormat Format { get; init; } = DeckFormat.Standard;
    public string? Code { get; init; }
    public IReadOnlyList<DeckCard> Cards { get; init; } = Array.Empty<DeckCard>();
    /// <summary>
    /// Derived from RemoteId alone, so clearing RemoteId on a copy unpublishes it with no separate
    /// flag to keep in sync.
    /// </summary>
    public bool IsPublished => RemoteId is not null;
    public bool ShareWinrate { get; init; }
    /// <summary>
    /// Each construction stamps its own UTC time, so CreatedAt and UpdatedAt may differ by ticks
    /// unless set explicitly.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Sums copy counts, not entries: two cards at Count 2 give 4; an empty list gives 0.
    /// </summary>
    public int CardCount => Cards.Sum(c => c.Count);
}

/// <summary>
/// Aggregated stats for a deck. <see cref="VerifiedWins"/>/<see cref="VerifiedLosses"/>
/// is the subset of games where meta.hsreplay.net actually saw the played cards (per
/// HSReplay's own metric: at least <see cref="VerifiedThreshold"/> cards known).
/// </summary>
public sealed record DeckStats
{
    public const int VerifiedThreshold = 20;

    public required string DeckLocalId { get; init; }
    public int Wins { get; init; }
    public int Losses { get; init; }
    public int VerifiedWins { get; init; }
    public int VerifiedLosses { get; init; }

    public int Games => Wins + Losses;
    public int VerifiedGames => VerifiedWins + VerifiedLosses;
    /// <summary>
    /// Zero games yields 0 rather than NaN, so an untouched deck reads as 0% instead of failing
    /// formatting; 3 wins of 4 games gives 0.75.
    /// </summary>
    public double Winrate => Games == 0 ? 0 : (double)Wins / Games;
    /// <summary>
    /// Computed only over verified games, so it can differ from Winrate; 0 when none are verified.
    /// </summary>
    public double VerifiedWinrate => VerifiedGames == 0 ? 0 : (double)VerifiedWins / VerifiedGames;
    /// <summary>
    /// Inclusive: exactly 20 verified games (for example 12 wins and 8 losses) counts as verified.
    /// </summary>
    public bool IsVerified => VerifiedGames >= VerifiedThreshold;
}
