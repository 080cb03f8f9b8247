using System.Collections.Concurrent;
using System.Text.Json;
using BRIDATIA.Core.Models;
namespace BRIDATIA.Api;
/// <summary>
/// An in-process <see cref="IRealtimeClient"/> implementation backing <c>--mock</c> mode. Once
/// started it emits three synthetic <c>gameFeedEntry</c> messages, one every 12 seconds, unless
/// stopped first.
///
/// This is the canonical end-to-end demo of the realtime layer with no server, no Supabase
/// stack, and no network — first-class use, not a "demo mode".
/// </summary>
public sealed class MockRealtimeClient : IRealtimeClient
{
    private CancellationTokenSource? _cts;

    public bool IsConnected { get; private set; }
    public event Action<bool>? ConnectionChanged;
    public event Action<RealtimeMessage>? MessageReceived;

    public Task StartAsync(CancellationToken ct = default)
    {
        // A second StartAsync while running returns without doing anything, so only one emitter
        // loop ever runs per start.
        if (_cts is not null) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        // The loop keeps this run's token: StopAsync clears the field and a restart replaces it.
        var token = _cts.Token;

        // Announce as connected immediately — the mock is ready as soon as StartAsync returns.
        IsConnected = true;
        // Raised synchronously inside StartAsync, so handlers attached after the call miss the
        // connected event.
        ConnectionChanged?.Invoke(true);

        // Fire-and-forget: StartAsync returns at once, and handlers run on a thread-pool thread,
        // not the caller's.
        _ = Task.Run(async () =>
        {
            // The second sample has a null player, so consumers must accept a null
            // player.
            var synthetic = new[]
            {
                ("Emberquill",    "PALADIN", "DEATHKNIGHT", "player"),
                (null,            "HUNTER",  "ROGUE",       "opponent"),
                ("Tidewarden",    "MAGE",    "WARRIOR",     "player"),
            };
            try
            {
                foreach (var s in synthetic)
                {
                    // The delay observes the token, so StopAsync ends the loop mid-wait. With no
                    // stop, the three messages arrive about 12, 24 and 36 seconds after start.
                    await Task.Delay(TimeSpan.FromSeconds(12), token);
                    var entry = s;
                    var payload = JsonSerializer.SerializeToElement(new
                    {
                        // The GameFeedEntry shape the App reads: the winner is "player" or "opponent".
                        game = "hearthstone",
                        player = entry.Item1,
                        playerClass = entry.Item2,
                        opponentClass = entry.Item3,
                        winner = entry.Item4,
                        at = DateTimeOffset.UtcNow,
                    });
                    MessageReceived?.Invoke(new RealtimeMessage("gameFeedEntry", payload));
                }
            }
            catch (OperationCanceledException) { /* expected on stop */ }
        });
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _cts?.Cancel();
        // Clearing the source lets a later StartAsync begin a fresh run.
        _cts = null;
        IsConnected = false;
        ConnectionChanged?.Invoke(false);
        return Task.CompletedTask;
    }
}
