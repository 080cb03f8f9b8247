namespace BRIDATIA.Api;

/// <summary>
/// Remote-side metadata for a deck — present when it's synced on the server.
/// </summary>
public sealed record DeckRemoteInfo
{
    /// <summary>The deck's <c>localId</c> (= our <c>deck_id</c>).</summary>
    public required string LocalId { get; init; }
    /// <summary>
    /// Whether the deck is public on the server. Like the other non-required members, it keeps its
    /// default (false, zero or null) when not initialized.
    /// </summary>
    public bool Public { get; init; }
    /// <summary>The deck's source URL, if it was set.</summary>
    public string? Url { get; init; }
    /// <summary>Wins counted toward the deck's aggregate that were logged against this deck's verified <see cref="Url"/>.</summary>
    public int VerifiedWins { get; init; }
    /// <summary>Losses counted toward the deck's aggregate that were logged against this deck's verified <see cref="Url"/>.</summary>
    public int VerifiedLosses { get; init; }
    /// <summary>Whether this deck's origin is verified.</summary>
    public bool Verified { get; init; }
}
