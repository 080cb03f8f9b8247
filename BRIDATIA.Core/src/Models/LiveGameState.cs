using System.Collections.Generic;

namespace BRIDATIA.Core.Models;

/// <summary>A known card in a <see cref="LiveGameState"/>'s deck or seen list, with copy counts.</summary>
public sealed record LiveCardLine
{
    /// <summary>Card id.</summary>
    public required string CardId { get; init; }

    /// <summary>Display name.</summary>
    public required string Name { get; init; }

    /// <summary>Mana cost.</summary>
    public int Cost { get; init; }

    /// <summary>Rarity.</summary>
    public CardRarity Rarity { get; init; }

    /// <summary>Whether this entry concerns <see cref="LiveGameState.MyDeck"/> or
    /// <see cref="LiveGameState.OpponentSeen"/>.</summary>
    public LiveCardOrigin Origin { get; init; }

    /// <summary>Total copies of this card.</summary>
    public int Total { get; init; }

    /// <summary>Copies still in the library.</summary>
    public int Remaining { get; init; }

    /// <summary>Copies observed so far.</summary>
    public int Count { get; init; }
}

/// <summary>A live snapshot of the running game: your own decklist, the opponent's cards seen so far, and both
/// sides' hand and library counts.</summary>
public sealed record LiveGameState
{
    /// <summary>The "no game running / between games" fallback, so callers need not null-check when there is
    /// nothing to show yet.</summary>
    public static readonly LiveGameState Empty = new();

    /// <summary>True while a match is in progress.</summary>
    public bool InMatch { get; init; }

    /// <summary>Current turn number.</summary>
    public int Turn { get; init; }

    /// <summary>The player's own deck name; <c>null</c> when none is known.</summary>
    public string? MyDeckName { get; init; }

    /// <summary>The player's own hero class id.</summary>
    public string MyClassId { get; init; } = "neutral";

    /// <summary>The player's own decklist.</summary>
    public IReadOnlyList<LiveCardLine> MyDeck { get; init; } = [];

    /// <summary>Number of cards in the player's own hand.</summary>
    public int MyHandCount { get; init; }

    /// <summary>Number of cards left in the player's own library.</summary>
    public int MyDeckCount { get; init; }

    /// <summary>The opponent's hero class id.</summary>
    public string OpponentClassId { get; init; } = "neutral";

    /// <summary>The opponent's player name; <c>null</c> when none is known.</summary>
    public string? OpponentName { get; init; }

    /// <summary>The opponent's cards seen so far this match.</summary>
    public IReadOnlyList<LiveCardLine> OpponentSeen { get; init; } = [];

    /// <summary>Number of cards in the opponent's hand.</summary>
    public int OpponentHandCount { get; init; }

    /// <summary>Number of cards left in the opponent's library.</summary>
    public int OpponentDeckCount { get; init; }
}
