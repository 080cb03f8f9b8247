using System;

namespace BRIDATIA.Core.Models;

/// <summary>
/// A single completed game.
/// </summary>
public sealed record Match
{
    /// <summary>
    /// Stable local identifier for this match.
    /// </summary>
    public required string LocalId { get; init; }

    /// <summary>
    /// The server's identifier for this match, set once it has been uploaded; null until then.
    /// </summary>
    public string? RemoteId { get; init; }

    /// <summary>
    /// Game, Source, RemoteId, Duration and DeckLocalId are not in the signed bytes. Changing any
    /// field that MatchSigning reads after signing means the Attestation no longer matches.
    /// </summary>
    public required GameId              Game       { get; init; }
    public          MatchOutcome        Outcome    { get; init; }
    public          GameMode            Mode       { get; init; }
    public          DeckFormat          Format     { get; init; }
    public          MatchSource         Source     { get; init; }
    public          MatchPlayer         Player     { get; init; } = new();
    public          MatchPlayer         Opponent   { get; init; } = new();
    public          bool                WentFirst  { get; init; }
    public          int                 Turns      { get; init; }
    /// <summary>
    /// Duration is stored on its own and is never computed from StartedAt and EndedAt.
    /// </summary>
    public          TimeSpan            Duration   { get; init; } = TimeSpan.Zero;
    public          string?             DeckLocalId{ get; init; }
    public          string?             DeckCode   { get; init; }
    /// <summary>
    /// Each default reads the clock separately, so leaving both unset can give slightly different
    /// instants.
    /// </summary>
    public          DateTimeOffset      StartedAt  { get; init; } = DateTimeOffset.UtcNow;
    public          DateTimeOffset      EndedAt    { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The device's signature over this game's immutable fields; null when the game is unsigned.
    /// </summary>
    public MatchAttestation? Attestation { get; init; }

    /// <summary>
    /// Only games captured by the client are verifiable.
    /// </summary>
    public bool IsVerifiable => Source == MatchSource.Client;
}
