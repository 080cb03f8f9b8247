using System.Text.Json;
using System.Text.Json.Serialization;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>
/// File-backed queue: each item is one JSON file in the outbox, sent oldest-first by file name;
/// refused or unreadable items go to the rejected folder.
/// </summary>
public sealed class UploadQueue : IDisposable
{
    readonly string                      _dir;
    readonly string                      _rejectedDir;
    readonly IIxneLorApi              _api;
    readonly IMatchStore                 _matches;
    readonly Func<bool>                  _canUpload;
    readonly SemaphoreSlim               _flushGate = new(1, 1);
    readonly Timer                       _timer;
    readonly SemaphoreSlim               _writeGate = new(1, 1);
    long                                 _seq;

    /// <summary>
    /// Web defaults give camelCase names; the string converter stores Kind by name, so an unknown
    /// name fails to read and the file is set aside.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public event Action? Uploaded;

    public UploadQueue(IIxneLorApi api, IMatchStore matches, Func<bool> canUpload)
    {
        _api        = api;
        _matches    = matches;
        _canUpload  = canUpload;
        _dir        = Path.Combine(AppPaths.Root, "hearthstone", "outbox");
        _rejectedDir = Path.Combine(AppPaths.Root, "hearthstone", "rejected");
        Directory.CreateDirectory(_dir);
        Directory.CreateDirectory(_rejectedDir);

        // First pass runs five minutes after construction, then every five minutes; the flush task
        // is not awaited.
        _timer = new Timer(_ => TriggerFlush(),
                           null,
                           TimeSpan.FromMinutes(5),
                           TimeSpan.FromMinutes(5));
    }

    enum Kind { Collection, Match, DeckPublish, DeckDelete, DeckStats, DeckVisibility, Packs }

    sealed record Envelope
    {
        public required Kind     Kind      { get; init; }
        public required string   Game      { get; init; }
        public string?           EntityId  { get; init; }          // match id or local deck id
        public string?           OpId      { get; init; }
        public required string   Payload   { get; init; }
        /// <summary>
        /// Not used for ordering; send order comes from the file name only.
        /// </summary>
        public          DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    }

    static string NewOpId() => Guid.NewGuid().ToString("N");

    public Task EnqueueCollectionAsync(CollectionSnapshot snapshot) =>
        WriteAsync(new Envelope
        {
            Kind    = Kind.Collection,
            Game    = snapshot.Game.Value,
            Payload = JsonSerializer.Serialize(snapshot, Json),
        }, replaceSameKind: true);

    public Task EnqueueMatchAsync(Match match) =>
        WriteAsync(new Envelope
        {
            Kind     = Kind.Match,
            Game     = match.Game.Value,
            EntityId = match.LocalId,
            Payload  = JsonSerializer.Serialize(match, Json),
        }, skipIfQueued: true);

    public Task EnqueueDeckPublishAsync(Deck deck, DeckStats stats) =>
        WriteAsync(new Envelope
        {
            Kind     = Kind.DeckPublish,
            Game     = deck.Game.Value,
            EntityId = deck.LocalId,
            OpId     = NewOpId(),
            Payload  = JsonSerializer.Serialize(new DeckPublishPayload(deck, stats), Json),
        });

    public Task EnqueueDeckDeleteAsync(GameId game, string deckLocalId) =>
        WriteAsync(new Envelope
        {
            Kind     = Kind.DeckDelete,
            Game     = game.Value,
            EntityId = deckLocalId,
            OpId     = NewOpId(),
            Payload  = "{}",
        });

    public Task EnqueueDeckStatsAsync(GameId game, string deckLocalId, DeckStats stats) =>
        WriteAsync(new Envelope
        {
            Kind     = Kind.DeckStats,
            Game     = game.Value,
            EntityId = deckLocalId,
            OpId     = NewOpId(),
            Payload  = JsonSerializer.Serialize(stats, Json),
        });

    public Task EnqueueDeckVisibilityAsync(GameId game, string deckLocalId, bool isPublic) =>
        WriteAsync(new Envelope
        {
            Kind     = Kind.DeckVisibility,
            Game     = game.Value,
            EntityId = deckLocalId,
            OpId     = NewOpId(),
            Payload  = isPublic ? "true" : "false",
        });

    public Task EnqueuePacksAsync(GameId game, IReadOnlyList<PackStack> stacks) =>
        WriteAsync(new Envelope
        {
            Kind    = Kind.Packs,
            Game    = game.Value,
            Payload = JsonSerializer.Serialize(stacks, Json),
        }, replaceSameKind: true);

    async Task WriteAsync(Envelope env, bool replaceSameKind = false,
                          bool skipIfQueued = false)
    {
        // Serialises the scan and the write, so two enqueues cannot both pass the duplicate check
        // or both survive a replace.
        await _writeGate.WaitAsync();
        try
        {
            if (replaceSameKind || skipIfQueued)
            {
                // Reading the outbox here can also move corrupt files to the rejected folder.
                foreach (var (file, existing) in ReadAll())
                {
                    if (existing.Kind != env.Kind || existing.Game != env.Game) continue;
                    if (skipIfQueued && existing.EntityId == env.EntityId) return;       // duplicate match
                    // Keeps only the newest collection or pack snapshot per game: every older one
                    // of that kind and game is deleted.
                    if (replaceSameKind) TryDelete(file);
                }
            }

            // The 14-digit zero-padded millisecond time makes ordinal order match time order; the
            // counter breaks ties within one millisecond.
            var name = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():D14}-" +
                       $"{Interlocked.Increment(ref _seq):D4}-{env.Kind}.json";
            // Written under a .tmp name and then renamed, so a flush (which reads only *.json) never
            // sees a half-written item.
            var path = Path.Combine(_dir, name.ToLowerInvariant());
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(env, Json));
            File.Move(path + ".tmp", path);
        }
        finally { _writeGate.Release(); }
    }

    public void TriggerFlush() => _ = FlushAsync();

    public async Task FlushAsync(CancellationToken ct = default)
    {
        if (!_canUpload()) return;
        // Zero timeout: a second caller returns at once instead of waiting for the running pass.
        if (!await _flushGate.WaitAsync(0, ct)) return;     // already flushing

        var uploadedAny = false;
        try
        {
            foreach (var (file, env) in ReadAll())
            {
                ct.ThrowIfCancellationRequested();
                // Returning here still runs the finally, so the gate is released and Uploaded can
                // fire.
                if (!_canUpload()) return;

                UploadResult result;
                // A payload that does not read back is Rejected; any other failure other than
                // cancellation counts as RetryLater and ends the pass.
                try { result = await DispatchAsync(env, ct); }
                catch (OperationCanceledException) { throw; }
                catch (JsonException) { result = new UploadResult(BatchUploadOutcome.Rejected, null, "Unreadable payload."); }
                catch { result = new UploadResult(BatchUploadOutcome.RetryLater, null, null); }

                switch (result.Outcome)
                {
                    case BatchUploadOutcome.Accepted:
                        if (env.Kind == Kind.Match && env.EntityId is { } matchLocalId)
                        {
                            // Failure to mark the match is ignored and the file is still deleted,
                            // so the match is not sent again.
                            try { await _matches.MarkUploadedAsync(matchLocalId, result.RemoteId ?? matchLocalId); }
                            catch { }
                        }
                        TryDelete(file);
                        uploadedAny = true;
                        break;

                    case BatchUploadOutcome.Rejected:
                        TryMoveToRejected(file);
                        break;

                    // Stopping at the first RetryLater keeps order: nothing queued after this item is
                    // sent ahead of it.
                    default:
                        return;     // stop, retry next pass
                }
            }
        }
        finally
        {
            _flushGate.Release();
            // Raised at most once per pass, after the gate is released, even when the pass ended
            // early.
            if (uploadedAny) Uploaded?.Invoke();
        }
    }

    async Task<UploadResult> DispatchAsync(Envelope env, CancellationToken ct)
    {
        // Only the Packs call uses this.
        var game = new GameId(env.Game);
        return env.Kind switch
        {
            Kind.Collection      => await _api.UploadCollectionAsync(
                                        Payload<CollectionSnapshot>(env), ct),
            Kind.Match           => await _api.UploadMatchAsync(
                                        Payload<Match>(env), ct),
            Kind.DeckPublish     => await PublishAsync(env, ct),
            Kind.DeckDelete      => await _api.DeleteDeckAsync(env.EntityId!, env.OpId!, ct),
            Kind.DeckStats       => await _api.UpdateDeckStatsAsync(env.EntityId!,
                                        Payload<DeckStats>(env), env.OpId!, ct),
            Kind.DeckVisibility  => await _api.SetDeckVisibilityAsync(env.EntityId!, env.Payload == "true",
                                        env.OpId!, ct),
            Kind.Packs           => await _api.UploadPacksAsync(game,
                                        Payload<List<PackStack>>(env), ct),
            _                    => new UploadResult(BatchUploadOutcome.Rejected, null, "Unknown upload kind.")
        };
    }

    /// <summary>The item's payload; one that does not read back throws JsonException, so the item is Rejected.</summary>
    static T Payload<T>(Envelope env) =>
        JsonSerializer.Deserialize<T>(env.Payload, Json) ?? throw new JsonException("Empty payload.");

    async Task<UploadResult> PublishAsync(Envelope env, CancellationToken ct)
    {
        var (deck, stats) = Payload<DeckPublishPayload>(env);
        return await _api.PublishDeckAsync(deck, stats, env.OpId!, ct);
    }

    IEnumerable<(string file, Envelope env)> ReadAll()
    {
        // The list is taken up front, so deleting or moving files during the loop does not disturb
        // it.
        var files = Directory.EnumerateFiles(_dir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
        foreach (var file in files)
        {
            Envelope? env = null;
            try { env = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(file), Json); }
            catch { /* corrupt → treated as rejected below */ }

            // Unreadable or null envelopes are moved aside and skipped, never yielded.
            if (env is null) { TryMoveToRejected(file); continue; }
            yield return (file, env);
        }
    }

    static void TryDelete(string file) { try { File.Delete(file); } catch { } }

    void TryMoveToRejected(string file)
    {
        // A same-named file already set aside is overwritten; if the move fails the item is
        // deleted.
        try { File.Move(file, Path.Combine(_rejectedDir, Path.GetFileName(file)), overwrite: true); }
        catch { TryDelete(file); }
    }

    public void Dispose() => _timer.Dispose();

    // ── Payload helpers ────────────────────────────────────────────────────
    sealed record DeckPublishPayload(Deck Deck, DeckStats Stats);
}
