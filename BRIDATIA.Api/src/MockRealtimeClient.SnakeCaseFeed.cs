/*
 * Plays the part of the realtime connection without a network: starting marks it connected and
 * launches a background task that raises three canned "gameFeedEntry" messages, twelve seconds
 * apart. Payloads use snake_case keys and are built as JsonElement, the same shape MessageReceived
 * consumers get from the live client. Stopping cancels the pending delay and reports the
 * disconnect.
 */
using System.Text.Json;

namespace BRIDATIA.Api;

/// <summary>Simulated Valrefen feed for UI development without a live event.</summary>
public sealed class MockRealtimeClient : IRealtimeClient
{
    private CancellationTokenSource? _cts;

    public bool IsConnected { get; private set; }

    public event Action<bool>? ConnectionChanged;
    public event Action<RealtimeMessage>? MessageReceived;

    public Task StartAsync(CancellationToken ct = default)
    {
        // A second StartAsync while a run is active does nothing.
        if (_cts is not null) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        // The loop keeps this run's token: StopAsync clears the field and a restart replaces it.
        var token = _cts.Token;
        IsConnected = true;
        ConnectionChanged?.Invoke(true);

        // Fire-and-forget: after the third entry (about 36 seconds in) no more messages arrive,
        // yet IsConnected stays true until StopAsync.
        _ = Task.Run(async () =>
        {
            // Trickle a few fake "decks used" events over time.
            var decks = new[]
            {
                (player: "SampleStreamer", mine: "PALADIN", theirs: "DEATHKNIGHT", who: "player"),
                (player: (string?)null, mine: "HUNTER", theirs: "ROGUE", who: "opponent"),
                (player: "SampleCaster", mine: "MAGE", theirs: "WARRIOR", who: "player"),
            };
            try
            {
                foreach (var d in decks)
                {
                    // Cancellation during the delay throws OperationCanceledException, which the
                    // catch below swallows, so the remaining entries are never sent.
                    await Task.Delay(TimeSpan.FromSeconds(12), token);
                    // The null player in the second entry is written as a JSON null username,
                    // standing for an anonymous share.
                    var dt = JsonSerializer.SerializeToElement(new
                    {
                        game = "hearthstone",
                        username = d.player,
                        deck_class = d.mine,
                        opponent_class = d.theirs,
                        who = d.who,
                        played_at = DateTimeOffset.UtcNow.ToString("o"),
                    });
                    MessageReceived?.Invoke(new RealtimeMessage("gameFeedEntry", dt));
                }
            }
            catch (OperationCanceledException) { }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises ConnectionChanged(false) even when StartAsync was never called.
    /// </summary>
    public Task StopAsync()
    {
        _cts?.Cancel();
        _cts = null;
        IsConnected = false;
        ConnectionChanged?.Invoke(false);
        return Task.CompletedTask;
    }
}
