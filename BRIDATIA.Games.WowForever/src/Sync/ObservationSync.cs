/*
 * Filters snapshot entries against a dedup ledger kept in sync-state.json, packs the pending ones
 * into zip batches in an outbox directory, and uploads those batches in filename order. QueueAsync
 * loads the ledger through LoadState and writes one batch per chunk via WriteBatch. After each
 * batch it records every entry's hash and last-seen value with Mark and saves the ledger.
 * FlushAsync re-reads each zip's manifest through TryDescribe and hands it to the uploader, then
 * deletes the zip, moves it to the rejected directory, or stops, depending on the outcome. The
 * ledger is cached in _state and shared by the public methods, which all wait on one semaphore
 * except Outbox.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.WowForever.Data;

namespace BRIDATIA.Games.WowForever.Sync;

/// <summary>
/// Remaining is the number of .zip files still in the outbox after the flush. Stalled is true when
/// a batch returned RetryLater or the uploader threw, and the loop stopped at that batch.
/// </summary>
public sealed record FlushResult(int Uploaded, int Rejected, int Remaining, bool Stalled);

/// <summary>
/// Turns parsed wtf.* snapshots into compressed batches in a local outbox and
/// drains that outbox to the plugin runtime. Entries that are unchanged since
/// they were last queued are skipped (dedup ledger).
///
/// Concurrency: the async public methods serialize on a single gate, so a flush
/// cannot race a queue or a reset.
/// </summary>
public sealed class ObservationSync
{
    /// <summary>
    /// Written as the manifest's "format" number in every batch.
    /// </summary>
    public const int FormatVersion = 1;
    /// <summary>
    /// Zip entry holding batch metadata; TryDescribe treats a zip without it as unusable.
    /// </summary>
    private const string ManifestName = "manifest.json";

    private readonly string _outboxDir;
    private readonly string _rejectedDir;
    private readonly string _statePath;
    private readonly SyncOptions _options;
    /// <summary>
    /// One-slot semaphore: at most one of CountPendingAsync, QueueAsync, FlushAsync and ResetAsync
    /// runs at a time, which keeps the plain dictionaries inside _state from being mutated
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until LoadState first runs; after that it is reused for the life of the instance and
    /// replaced by ResetAsync.
    /// </summary>
    private SyncState? _state;

    public ObservationSync(string workDir, SyncOptions? options = null)
    {
        _options = options ?? new SyncOptions();
        _outboxDir = Path.Combine(workDir, "outbox");
        _rejectedDir = Path.Combine(workDir, "rejected");
        _statePath = Path.Combine(workDir, "sync-state.json");
        // Only the outbox is created up front. The rejected directory is created on the first
        // quarantine and the state file on the first save.
        Directory.CreateDirectory(_outboxDir);
    }

    /// <summary>How many entries in this snapshot would be sent.</summary>
    public async Task<int> CountPendingAsync(AddonSnapshot snapshot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = LoadState();
            // Uses the same IsPending test as QueueAsync but ignores the outbox cap, so the count
            // can exceed what a single QueueAsync call writes.
            return snapshot.Collections.Sum(c => c.Entries.Count(e => IsPending(state, c.Name, e)));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Write outbox batches for every pending entry. Honors the hard cap on
    /// outbox files for unreachable platforms, and marks entries handed to the
    /// outbox so a flush failure does not stall collection.
    /// </summary>
    public async Task<IReadOnlyList<DataBatch>> QueueAsync(
        AddonSnapshot snapshot, BatchContext context, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = LoadState();
            var pending = new List<(string Collection, AddonEntry Entry)>();
            foreach (var collection in snapshot.Collections)
            {
                foreach (var entry in collection.Entries)
                {
                    if (IsPending(state, collection.Name, entry))
                        pending.Add((collection.Name, entry));
                }
            }

            var written = new List<DataBatch>();
            // The cap counts batches already waiting plus those written in this call. When the
            // outbox is full, the remaining entries are never marked, so they stay pending for a
            // later call.
            var outboxCount = OutboxFiles().Count;
            // Pending is sliced into chunks: 12000 pending entries with the default 5000 per batch
            // give chunks at offsets 0, 5000 and 10000 holding 5000, 5000 and 2000 entries.
            for (var offset = 0; offset < pending.Count; offset += _options.MaxEntriesPerBatch)
            {
                ct.ThrowIfCancellationRequested();
                if (outboxCount >= _options.MaxOutboxBatches)
                    break;

                var chunk = pending.Skip(offset).Take(_options.MaxEntriesPerBatch).ToList();
                var batch = WriteBatch(chunk, snapshot, context);
                written.Add(batch);
                outboxCount++;

                // Entries are marked only after their batch file exists, and the ledger is saved
                // after each batch. A cancellation between batches therefore leaves written
                // batches recorded and the rest still pending. A missing LastSeen is recorded as
                // 0.
                foreach (var (collection, entry) in chunk)
                    state.Mark(collection, entry.Name, entry.ContentHash, entry.LastSeen ?? 0);
                SaveState(state);
            }

            return written;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Oldest-first queued batches.</summary>
    public IReadOnlyList<DataBatch> Outbox() =>
        OutboxFiles().Select(TryDescribe).Where(b => b is not null).Select(b => b!).ToList();

    /// <summary>
    /// Upload in order. Delete on accept, quarantine hard rejects, and stop on
    /// the first other outcome so later batches cannot be acknowledged past an
    /// unsent one.
    /// </summary>
    public async Task<FlushResult> FlushAsync(IDataBatchUploader uploader, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var uploaded = 0;
            var rejected = 0;
            var stalled = false;

            // Ordinal filename order is oldest first because of WriteBatch's tick prefix. The list
            // is taken once, so files moved or deleted during the loop are not revisited.
            foreach (var path in OutboxFiles())
            {
                ct.ThrowIfCancellationRequested();

                var batch = TryDescribe(path);
                if (batch is null)
                {
                    // Contract: corrupt zips are set aside locally, not uploaded.
                    MoveToRejected(path);
                    rejected++;
                    continue;
                }

                // Any exception other than cancellation becomes RetryLater. A throwing uploader
                // therefore stalls the flush instead of failing it, and the batch stays queued.
                BatchUploadOutcome outcome;
                try
                {
                    outcome = await uploader.UploadAsync(batch, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    outcome = BatchUploadOutcome.RetryLater;
                }

                // Accepted and Rejected both move on to the next file. RetryLater or an unknown
                // value stops the loop, which leaves that batch and every later one in the outbox.
                switch (outcome)
                {
                    case BatchUploadOutcome.Accepted:
                        TryDelete(path);
                        uploaded++;
                        break;

                    case BatchUploadOutcome.Rejected:
                        MoveToRejected(path);
                        rejected++;
                        break;

                    case BatchUploadOutcome.RetryLater:
                    default:
                        stalled = true;
                        break;
                }

                if (stalled)
                    break;
            }

            // Recounted from disk, so the number includes batches left after a stall and excludes
            // those deleted or moved.
            return new FlushResult(uploaded, rejected, OutboxFiles().Count, stalled);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drop everything queued and the dedup ledger.</summary>
    public async Task ResetAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The rejected directory is left alone. Assigning a fresh SyncState instead of null
            // keeps LoadState from rereading a state file that failed to delete.
            foreach (var path in OutboxFiles())
                TryDelete(path);
            TryDelete(_statePath);
            _state = new SyncState();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds the zip at a .tmp path and renames it to .zip only after the archive is disposed, so
    /// OutboxFiles, which lists only *.zip, never sees a partial batch. Each collection becomes a
    /// JSON-lines file with one entry per line, written with includeSighting true, whereas
    /// ContentHash uses false.
    /// </summary>
    private DataBatch WriteBatch(
        List<(string Collection, AddonEntry Entry)> entries,
        AddonSnapshot snapshot,
        BatchContext context)
    {
        var batchId = Guid.NewGuid().ToString("N");
        var created = DateTimeOffset.UtcNow;
        // Entries from "quests", "items", "quests" group as items (1) then quests (2), and the
        // manifest's "entries" total is 3.
        var grouped = entries.GroupBy(e => e.Collection, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();

        // Ticks prefix keeps flush order stable: the outbox uploads by filename.
        var finalPath = Path.Combine(_outboxDir, $"{created.UtcTicks:D19}-{batchId}.zip");
        var tempPath = finalPath + ".tmp";

        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // The manifest stream is disposed before any .jsonl entry is opened, since a
            // Create-mode archive allows only one open entry stream at a time.
            using (var stream = zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open())
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = true,
                Encoder = LuaJson.Compact.Encoder,
            }))
            {
                writer.WriteStartObject();
                writer.WriteNumber("format", FormatVersion);
                writer.WriteString("batchId", batchId);
                writer.WriteString("game", GameId.WowForever.Value);
                writer.WriteString("createdAt", created.ToString("O"));
                writer.WriteStartObject("client");
                writer.WriteString("app", "companion");
                writer.WriteString("version", context.AppVersion);
                writer.WriteString("device", context.DeviceId);
                writer.WriteEndObject();
                writer.WriteStartObject("addon");
                writer.WriteString("name", "IxneLor");
                // Addon version and region prefer the snapshot over the context. Locale comes only
                // from the context, and an absent value is written as JSON null rather than
                // omitted.
                WriteNullable(writer, "version", snapshot.AddonVersion ?? context.AddonVersion);
                writer.WriteNumber("schema", snapshot.Schema);
                writer.WriteEndObject();
                writer.WriteStartObject("source");
                writer.WriteString("flavor", "wowf");
                WriteNullable(writer, "region", snapshot.Region ?? context.Region);
                WriteNullable(writer, "locale", context.Locale);
                writer.WriteString("savedAt", snapshot.WrittenAt.ToString("O"));
                writer.WriteEndObject();
                writer.WriteStartArray("collections");
                foreach (var g in grouped)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", g.Key);
                    writer.WriteString("file", g.Key + ".jsonl");
                    writer.WriteNumber("count", g.Count());
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteNumber("entries", entries.Count);
                writer.WriteEndObject();
            }

            foreach (var g in grouped)
            {
                using var stream = zip.CreateEntry(g.Key + ".jsonl", CompressionLevel.Optimal).Open();
                foreach (var (_, entry) in g)
                {
                    // A fresh writer per entry flushes on dispose without closing the zip stream,
                    // so the newline byte always follows a complete JSON object.
                    using (var line = new Utf8JsonWriter(stream, LuaJson.Compact))
                        LuaJson.WriteEntry(line, entry, includeSighting: true);
                    stream.WriteByte((byte)'\n');
                }
            }
        }

        File.Move(tempPath, finalPath, overwrite: true);
        var info = new FileInfo(finalPath);

        // Sha256 is computed from the final file on disk, the same way TryDescribe computes it
        // later.
        return new DataBatch
        {
            BatchId = batchId,
            Game = GameId.WowForever,
            FilePath = finalPath,
            Sha256 = HashFile(finalPath),
            SizeBytes = info.Length,
            EntryCount = entries.Count,
            CreatedAt = created,
        };
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
            writer.WriteNull(name);
        else
            writer.WriteString(name, value);
    }

    /// <summary>
    /// Any failure while listing the directory yields an empty list, so QueueAsync sees an empty
    /// outbox and FlushAsync has nothing to send.
    /// </summary>
    private List<string> OutboxFiles()
    {
        try
        {
            return Directory.GetFiles(_outboxDir, "*.zip")
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Rebuilds a DataBatch from a zip's manifest. A missing manifest, an empty batchId, bad JSON
    /// or any I/O error gives null, which FlushAsync quarantines and Outbox drops. createdAt falls
    /// back to the file's last write time, and a missing entries count falls back to 0.
    /// </summary>
    private static DataBatch? TryDescribe(string path)
    {
        try
        {
            string batchId;
            int entries;
            DateTimeOffset created;

            using (var zip = ZipFile.OpenRead(path))
            {
                var manifest = zip.GetEntry(ManifestName);
                if (manifest is null)
                    return null;

                using var stream = manifest.Open();
                using var doc = JsonDocument.Parse(stream);
                var root = doc.RootElement;
                batchId = root.GetProperty("batchId").GetString() ?? "";
                entries = root.TryGetProperty("entries", out var e) ? e.GetInt32() : 0;
                created = root.TryGetProperty("createdAt", out var c) &&
                          c.TryGetDateTimeOffset(out var parsed)
                    ? parsed
                    : File.GetLastWriteTimeUtc(path);
            }

            if (batchId.Length == 0)
                return null;

            return new DataBatch
            {
                BatchId = batchId,
                Game = GameId.WowForever,
                FilePath = path,
                Sha256 = HashFile(path),
                SizeBytes = new FileInfo(path).Length,
                EntryCount = entries,
                CreatedAt = created,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// After the move, names are sorted descending and everything past the first five is deleted,
    /// which by the tick prefix keeps the five newest. If any step throws, the outbox file is
    /// deleted if still present, so the batch leaves the outbox either way.
    /// </summary>
    private void MoveToRejected(string path)
    {
        try
        {
            Directory.CreateDirectory(_rejectedDir);
            File.Move(path, Path.Combine(_rejectedDir, Path.GetFileName(path)), overwrite: true);
            foreach (var stale in Directory.GetFiles(_rejectedDir, "*.zip")
                         .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                         .Skip(5))
                TryDelete(stale);
        }
        catch
        {
            TryDelete(path);
        }
    }

    private static string HashFile(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Dedup ledger: hash of the serialized entry payload and the last_seen it
    /// was recorded at. An entry is re-sent when its content changed or when
    /// the addon has refreshed its freshness metadata far enough.
    /// </summary>
    private bool IsPending(SyncState state, string collection, AddonEntry entry)
    {
        // An absent or unparsable ledger record counts as never sent.
        if (!state.TryGet(collection, entry.Name, out var hash, out var last))
            return true;
        if (!string.Equals(hash, entry.ContentHash, StringComparison.Ordinal))
            return true;
        // With the default six hours (21600 seconds), an unchanged entry recorded at last 1000
        // becomes pending again once its LastSeen reaches 22600. A missing LastSeen counts as 0.
        return entry.LastSeen.GetValueOrDefault() - last >= (long)_options.RefreshAfter.TotalSeconds;
    }

    private SyncState LoadState()
    {
        // Once cached, the file is never reread. A missing, unreadable or null file yields an
        // empty ledger, which makes every entry pending.
        if (_state is not null) return _state;
        try
        {
            if (File.Exists(_statePath))
            {
                var raw = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllBytes(_statePath));
                if (raw is not null)
                    return _state = new SyncState(raw);
            }
        }
        catch
        {
        }
        return _state = new SyncState();
    }

    /// <summary>
    /// Writes a .tmp file and renames it over the state file, so an interrupted write leaves the
    /// previous ledger intact. Exceptions are not caught here and propagate out of QueueAsync.
    /// </summary>
    private void SaveState(SyncState state)
    {
        var tempPath = _statePath + ".tmp";
        File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(state.Raw));
        File.Move(tempPath, _statePath, overwrite: true);
    }

    /// <summary>
    /// Maps collection name, then entry name, to a "hash:last" string such as
    /// "3f9a0c1d2e4b5a67:5400".
    /// </summary>
    private sealed class SyncState
    {
        public Dictionary<string, Dictionary<string, string>> Raw { get; }

        public SyncState()
        {
            Raw = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        }

        public SyncState(Dictionary<string, Dictionary<string, string>> raw)
        {
            // The loaded dictionaries are copied so that ordinal comparison applies at both
            // levels.
            Raw = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (var (name, inner) in raw)
                Raw[name] = new Dictionary<string, string>(inner, StringComparer.Ordinal);
        }

        public bool TryGet(string collection, string name, out string hash, out long last)
        {
            hash = "";
            last = 0;
            if (!Raw.TryGetValue(collection, out var inner) || !inner.TryGetValue(name, out var value))
                return false;
            var sep = value.IndexOf(':');
            if (sep < 0) return false;
            hash = value[..sep];
            // The text before the first colon is the hash, and the rest must parse as a long;
            // otherwise TryGet reports no record.
            return long.TryParse(value.AsSpan(sep + 1), out last);
        }

        public void Mark(string collection, string name, string hash, long last)
        {
            if (!Raw.TryGetValue(collection, out var inner))
                Raw[collection] = inner = new Dictionary<string, string>(StringComparer.Ordinal);
            // Overwrites any earlier record for the same collection and name.
            inner[name] = hash + ":" + last.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
