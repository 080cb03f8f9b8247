namespace BRIDATIA.Core.Models;

/// <summary>
/// One finished match, in the shape the dashboard stores and renders. Two
/// producers feed this: an overlay showing the match it was in (verifiable) and
/// a client scanner reading the local match log (legacy, self-reported) — see
/// <see cref="MatchSource"/>. The shared fields (<see cref="Outcome"/>,
/// <see cref="Game"/>, …) are common to both.
/// </summary>
public sealed record Match
{
    /// <summary>The client's own local-processing id for the record.</summary>
    public required string LocalId { init; get; }

    /// <summary>The server-assigned id once the dashboard has accepted this record; <c>null</c> until then.</summary>
    public string RemoteId { init; get; }

    /// <summary>The game this match was played in.</summary>
    public required GameId Game { init; get; }

    /// <summary>The result. When the outcome is genuinely unknown use <see cref="MatchOutcome.Unknown"/>, never guess a loss.</summary>
    public MatchOutcome Outcome { init; get; }

    /// <summary>Standard, Ranked, Casual, Constructed, Limited, Custom — the vocabulary is client-driven, not server-enforced.</summary>
    public GameMode Mode { init; get; }

    /// <summary>Specific format when the game surfaces it (Standard, Alchemy, Pioneer, …).</summary>
    public DeckFormat Format { init; get; }

    /// <summary>Which producer supplied this record — the overlay or a client scanner.</summary>
    public MatchSource Source { init; get; }

    /// <summary>The user's own side of the match (see <see cref="MatchPlayer"/>).</summary>
    public MatchPlayer Player { init; get; } = new();

    /// <summary>
    /// Defaults to an empty MatchPlayer, like Player, so callers can read either side without a
    /// null check unless a producer sets null explicitly.
    /// </summary>
    public MatchPlayer Opponent { init; get; } = new();

    /// <summary>Turn order, which several games log and which shapes stats.</summary>
    public bool WentFirst { init; get; }

    /// <summary>Game turns, when the game's log supplies them.</summary>
    public int Turns { init; get; }

    /// <summary>Wall-clock match length, when the game's log supplies it.</summary>
    public TimeSpan Duration { init; get; }

    /// <summary>The deck the match was played on, by the client's local deck id, when the log names one.</summary>
    public string DeckLocalId { init; get; }

    /// <summary>
    /// Defaults to the moment the record is created, so a producer that omits it records creation
    /// time rather than the real start.
    /// </summary>
    public DateTimeOffset StartedAt { init; get; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Evaluated separately from StartedAt, so two unset timestamps can differ by a few ticks.
    /// EndedAt minus StartedAt is then near zero, not a real length; use Duration for that.
    /// </summary>
    public DateTimeOffset EndedAt { init; get; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The attestation the overlay supplies for its record; <c>null</c> unless
    /// <see cref="Source"/> is <see cref="MatchSource.Overlay"/>.
    /// </summary>
    public string Attestation { init; get; }

    /// <summary>True when this record is an overlay record carrying its own attestation.</summary>
    public bool IsVerifiable => Source == MatchSource.Overlay && Attestation is not null;
}
