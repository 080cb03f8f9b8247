using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.Games.PokemonTcg;

/// <summary>Pokémon TCG Live data backend: disabled until the player opts in; only the two
/// public in-game exports — deck lists and battle logs — are ever read, and only the copied
/// text (clipboard) is sent. Copied text is handed to OfferClipboardText; anything that is not
/// one of those exports is dropped after the markup check (PtcgClipboardParser).</summary>
public sealed class PtcgSyncService : DataSyncGameService
{
    private readonly object _pendingLock = new();
    /// <summary>
    /// The queue is keyed by record name, so an export copied again replaces its queued entry
    /// instead of adding a second one.
    /// </summary>
    private readonly Dictionary<string, (string Collection, SyncRecord Record)> _pending =
        new(StringComparer.Ordinal);

    public const string ReaderName = "ptcgl-clipboard";

    // 0.2.0: battle logs may carry the recorder's side ("me") and the first active Pokémon per
    // side when exactly one of the two players drew a named card during the match.
    public const string ReaderVersion = "0.2.0";
    /// <summary>
    /// The schema is sent with every snapshot, together with the reader name and version.
    /// </summary>
    public const int Schema = 2;

    public PtcgSyncService(
        IKeyValueSettings settings,
        RecordSync sync,
        IDataBatchUploader uploader,
        Func<bool> canUpload,
        Func<SyncClientInfo> client)
        : base(GameId.PokemonTcg, settings, sync, uploader, canUpload, client)
    {
    }

    public override DataSyncConsent Consent { get; } = new()
    {
        Title = "Share your Pokémon TCG Live exports with Tablehive?",
        Message =
            "Pokémon TCG Live has no logs or files to read — but it lets you copy deck lists and " +
            "battle logs. With this on, the companion watches the clipboard while the game is " +
            "running and sends those two exports to tablehive.example.",
        Details = new[]
        {
            "Deck lists you copy with the game's own Copy button",
            "Battle logs you export from the match results screen: both players' screen names, " +
                "who won, the turn count, and the first Pokémon each side played"
        },
        Footnote =
            "Only while Pokémon TCG Live is running, and only text that is clearly one of those " +
            "two exports — anything else you copy is ignored on the spot and never stored or " +
            "sent. You can turn this off at any time."
    };

    public override string SetupHint =>
        "In the game, use Copy on a deck or the export button on the match results screen — " +
        "the companion picks those up from the clipboard.";

    /// <summary>Classifies copied text and queues recognized exports. A deck or match copied
    /// twice queues once — content-hashed names make the same copy the same record.</summary>
    public PtcgTextKind OfferClipboardText(string text)
    {
        // While sharing is off, copied text is neither classified nor parsed.
        if (!SharingEnabled)
        {
            return PtcgTextKind.NotOurs;
        }

        var kind = PtcgClipboardParser.Classify(text);
        var record = kind switch
        {
            PtcgTextKind.DeckList => PtcgClipboardParser.ParseDeck(text),
            PtcgTextKind.BattleLog => PtcgClipboardParser.ParseBattleLog(text),
            _ => null
        };
        // Text that passes classification can still fail parsing, for example a deck totalling
        // over 100 cards. Such text is reported as NotOurs and nothing is queued.
        if (record is null)
        {
            return PtcgTextKind.NotOurs;
        }

        var collection = kind == PtcgTextKind.DeckList ? "decks" : "matches";
        lock (_pendingLock)
        {
            _pending[record.Name] = (collection, record);
        }

        // The sync is triggered outside the lock, after the record is queued.
        TriggerSync();
        return kind;
    }

    protected override Task OnInitializedAsync(CancellationToken ct)
    {
        // Flush anything queued before initialization finished.
        if (SharingEnabled)
        {
            TriggerSync();
        }

        return Task.CompletedTask;
    }

    protected override Task<IReadOnlyList<SyncSnapshot>> ReadSnapshotsAsync(CancellationToken ct)
    {
        List<(string Collection, SyncRecord Record)> drained;
        lock (_pendingLock)
        {
            // With nothing queued, no snapshot is returned at all.
            if (_pending.Count == 0)
            {
                return Task.FromResult<IReadOnlyList<SyncSnapshot>>(Array.Empty<SyncSnapshot>());
            }

            // The queue is copied and cleared under one lock. Records offered after this point
            // wait for the next sync.
            drained = _pending.Values.ToList();
            _pending.Clear();
        }

        // Groups are sorted by ordinal key, so "decks" always comes before "matches" in the
        // snapshot.
        var collections = drained
            .GroupBy(v => v.Collection, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new SyncCollection(g.Key, g.Select(v => v.Record).ToList()))
            .ToList();

        return Task.FromResult<IReadOnlyList<SyncSnapshot>>(new[]
        {
            new SyncSnapshot
            {
                Game = GameId.PokemonTcg,
                ReaderName = ReaderName,
                ReaderVersion = ReaderVersion,
                Schema = Schema,
                Collections = collections
            }
        });
    }
}
