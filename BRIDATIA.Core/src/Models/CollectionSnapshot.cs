namespace BRIDATIA.Core.Models;

/// <summary>How many copies of one card the player owns, per finish.</summary>
public sealed record CollectionCard
{
    public required string CardId { get; init; }
    public int Normal { get; init; }
    public int Golden { get; init; }
    public int Diamond { get; init; }
    public int Signature { get; init; }

    public bool OwnsAny => Normal + Golden + Diamond + Signature > 0;
}

/// <summary>
/// The player's collection as read at one moment. The upload queue stores it as JSON, so it
/// round-trips through System.Text.Json.
/// </summary>
public sealed record CollectionSnapshot
{
    public required GameId Game { get; init; }
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>Hash of the card counts, so an unchanged collection is not uploaded again.</summary>
    public string ContentHash { get; init; } = string.Empty;
    public IReadOnlyList<CollectionCard> Cards { get; init; } = Array.Empty<CollectionCard>();

    public int UniqueCardsOwned => Cards.Count(c => c.OwnsAny);
    public int TotalCards => Cards.Sum(c => c.Normal + c.Golden + c.Diamond + c.Signature);
}
