using System.Net.WebSockets;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Client surface for the realtime half of the platform ('live namespace').
/// Implementations are pure client surface — they don't hold any data of their own;
/// consumers wire the events to their own handlers.
///
/// <see cref="MockRealtimeClient"/> is the in-process emulator: it fires a small fixed
/// stream of synthetic `gameFeedEntry` messages 12 seconds apart; powers `--mock`
/// and end-to-end UI demos that don't depend on a live backend.
/// </summary>
public interface IRealtimeClient
{
    bool IsConnected { get; }
    event Action<bool> ConnectionChanged;        // raised on connect/disconnect transitions
    event Action<RealtimeMessage> MessageReceived; // every message regardless of type — caller routes by .EventName

    /// <summary>
    /// Attach handlers before starting. MockRealtimeClient raises ConnectionChanged inside
    /// StartAsync and delivers messages later on another thread.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    /// <summary>
    /// For MockRealtimeClient this also raises ConnectionChanged(false) and cancels any pending
    /// emission.
    /// </summary>
    Task StopAsync();
}
