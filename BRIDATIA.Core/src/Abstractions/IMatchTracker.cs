using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Carries the completed match through the standard EventHandler&lt;T&gt; event pattern.
/// </summary>
public sealed class MatchCompletedEventArgs(Match match) : EventArgs
{
    public Match Match { get; } = match;
}

/// <summary>
/// Emits a completed match whenever one is detected — e.g. by tailing the
/// game's logs (Hearthstone) or reading protocol events (MTG Arena/MTGO).
/// </summary>
public interface IMatchTracker
{
    event EventHandler<MatchCompletedEventArgs>? MatchCompleted;

    Task StartAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes no token, unlike StartAsync.
    /// </summary>
    Task StopAsync();
}
