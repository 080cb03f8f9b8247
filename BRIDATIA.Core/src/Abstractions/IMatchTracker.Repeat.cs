/*
 * Exposes a MatchCompleted event plus asynchronous start and stop operations for tracking.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

public interface IMatchTracker
{
    event EventHandler<MatchCompletedEventArgs>? MatchCompleted;
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
}
