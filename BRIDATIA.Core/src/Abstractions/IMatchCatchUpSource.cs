using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// A completed match recovered from a game's log history after the tracker
/// restarted: the match itself, plus the id of the deck the player held at
/// the time (null when the log doesn't say).
/// </summary>
public sealed record RecoveredMatch(Match Match, string? DeckSourceId);

/// <summary>
/// Recovers matches played since a timestamp from a game's log history, so
/// matches the live tracker missed while it wasn't running can be written.
/// </summary>
public interface IMatchCatchUpSource
{
    /// <summary>
    /// The caller chooses since; a value earlier than the last write re-reads matches already
    /// recorded.
    /// </summary>
    Task<IReadOnlyList<RecoveredMatch>> ScanAsync(DateTimeOffset since, CancellationToken ct = default);
}
