using System.Text.RegularExpressions;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>The deck the player queued with: the game's deck id, its name and its cards.</summary>
public sealed record QueuedDeck(string DeckId, string Name, DecodedDeck Deck);

/// <summary>
/// Follows Decks.log for the block the game writes when the player queues:
/// "Finding Game With Deck:", "### name", "# Deck ID: n", then the deckstring.
/// </summary>
public sealed partial class ActiveDeckWatcher
{
    private readonly LogFileTailer _tailer;
    private bool _inBlock;
    private string? _name, _deckId;

    /// <summary>The last deck queued; null until one is seen.</summary>
    public QueuedDeck? Current { get; private set; }

    public event Action<QueuedDeck>? DeckQueued;

    public ActiveDeckWatcher(Func<string?> decksLogResolver)
        => _tailer = new LogFileTailer(decksLogResolver, Consume);

    public void Start() => _tailer.Start();
    public Task StopAsync() => _tailer.StopAsync();

    // Strips the "I 12:34:56.1234567 " prefix and, in older clients, "DeckManager.FindGame() - ".
    [GeneratedRegex(@"^(?:[DWEI] \d{2}:\d{2}:\d{2}\.\d+ )?(?:[\w.]+\(\) - )?(.*)$")]
    private static partial Regex BodyRx();

    /// <summary>Handles one Decks.log line; the catch-up scanner replays whole files through it.</summary>
    public void Consume(string line)
    {
        var body = BodyRx().Match(line.TrimEnd()).Groups[1].Value.Trim();
        if (body == "Finding Game With Deck:")
        {
            (_inBlock, _name, _deckId) = (true, null, null);
            return;
        }
        if (!_inBlock) return;

        if (body.StartsWith("### ")) _name = body[4..];
        else if (body.StartsWith("# Deck ID: ")) _deckId = body["# Deck ID: ".Length..].Trim();
        else if (!body.StartsWith('#'))
        {
            // The first line that is not a comment ends the block: a deckstring, or something else.
            _inBlock = false;
            if (_deckId is null || !Deckstring.TryDecode(body, out var deck)) return;
            var queued = new QueuedDeck(_deckId, _name ?? "", deck);
            Current = queued;
            DeckQueued?.Invoke(queued);
        }
    }
}
