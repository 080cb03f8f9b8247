namespace BRIDATIA.Core.Models;

/// <summary>
/// A user-owned deck, normalized across the supported games. Card identity is
/// publisher-side <see cref="DeckCard.CardId"/> so decks are portable
/// across players and shareable as vendor codes.
/// </summary>
public sealed record Deck
{
    public required string LocalId { get; init; }
    /// <summary>The server's id once the deck has been published; null for local-only decks.</summary>
    public string? RemoteId { get; init; }
    public string?         SourceId { get; init; }
    public required GameId Game { get; init; }
    public required string Name { get; init; }
    public string ClassId { get; init; } = "neutral";
    public DeckFormat Format { get; init; } = DeckFormat.Standard;

    /// <summary>Vendor deck code. Null when never synced.</summary>
    public string? Code { get; init; }

    /// <summary>Card list of the deck.</summary>
    public IReadOnlyList<DeckCard> Cards { get; init; } = Array.Empty<DeckCard>();

    /// <summary>True after this user has published locally; not server-truth.</summary>
    public bool Published { get; init; } = false;
    public bool IsPublic { get; init; } = false;

    /// <summary>True after this user has explicitly published the deck publicly.</summary>
    public bool IsPublished => Published;

    /// <summary>Aggregated winrate stats are user-shareable (default false; user opts in).</summary>
    public bool ShareWinrate { get; init; } = false;

    /// <summary>
    /// Both stamps are taken when the instance is built; a `with` copy keeps the old values, so
    /// UpdatedAt must be set explicitly to change.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Counts copies rather than distinct cards: entries with Count 2 and 1 give 3, and an empty
    /// list gives 0.
    /// </summary>
    public int CardCount => Cards.Sum(c => c.Count);
}

/// <summary>
/// Aggregate over completed matches for a deck. Includes verified-only counts
/// because uploaded games may exist with Unverified result source; the UI can
/// decide whether to surface them.
/// </summary>
public sealed record DeckStats
{
    /// <summary>Internal-only deck identifier this stat row aggregates.</summary>
    public required string DeckLocalId { get; init; }

    public int Wins { get; init; }
    public int Losses { get; init; }
    public int VerifiedWins { get; init; }
    public int VerifiedLosses { get; init; }

    public int Games          => Wins + Losses;
    public int VerifiedGames  => VerifiedWins + VerifiedLosses;

    /// <summary>
    /// With no games this returns 0.0 instead of dividing by zero; 13 wins and 7 losses give 0.65.
    /// </summary>
    public double Winrate => Games != 0 ? (double)Wins / Games : 0.0;
    public double VerifiedWinrate => VerifiedGames != 0 ? (double)VerifiedWins / VerifiedGames : 0.0;

    /// <summary>Minimum sample size before winrate numbers are surfaced.</summary>
    public const int VerifiedThreshold = 20;
    /// <summary>
    /// Only verified games count here: 19 verified games stays false however many unverified games
    /// exist.
    /// </summary>
    public bool IsVerified => VerifiedGames >= VerifiedThreshold;
}
