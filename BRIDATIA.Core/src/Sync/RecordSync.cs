using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Sync;

/// <summary>The client half of v2 record sync: turns a parsed record snapshot into
/// addon-agnostic zip batches in a local outbox and flushes them through an
/// <see cref="IDataBatchUploader"/>.
///
/// Idempotent by design. Each record carries a content hash; a record is written to the
/// outbox only if its hash changed, or when it is due for a refresh after its last
/// activity.</summary>
public sealed class RecordSync
{
    /// <summary><c>manifest.json</c> format version; bumps when the layout changes.</summary>
    public const int FormatVersion = 1;

    private const string ManifestName = "manifest.json";

    private readonly GameId _game;
    private readonly string _outboxDir;
    private readonly string _rejectedDir;
    private readonly string _statePath;
    private readonly RecordSyncOptions _options;
    private SyncState? _state;

    // Every queue/flush/reset call reads-then-writes the same state file and the same
    // outbox. Only one pass may operate on the outbox/state at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecordSync(string workDir, GameId game, RecordSyncOptions? options = null)
    {
        _game = game;
        _options = options ?? new RecordSyncOptions();
        _outboxDir = Path.Combine(workDir, "outbox");
        _rejectedDir = Path.Combine(workDir, "rejected");
        _statePath = Path.Combine(workDir, "sync-state.json");
        Directory.CreateDirectory(_outboxDir);
    }

    /// <summary>How many records in a snapshot would be written right now: new, changed, or
    /// due for a TTL refresh.</summary>
    public async Task<int> CountPendingAsync(SyncSnapshot snapshot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = LoadState();
            return snapshot.Collections.Sum(c =>
                c.Records.Count(r => IsPending(state, c.Name, r)));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Write a batch per collection for any record that is new, changed, or due
    /// for a TTL refresh, then remember what was queued so it is not queued again.</summary>
    public async Task<IReadOnlyList<DataBatch>> QueueAsync(
        SyncSnapshot snapshot, SyncClientInfo client, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = LoadState();
            var pending = new List<(string Collection, SyncRecord Record)>();
            foreach (var c in snapshot.Collections)
                foreach (var r in c.Records)
                    if (IsPending(state, c.Name, r))
                        pending.Add((c.Name, r));

            var created = new List<DataBatch>();
            // The cap counts batches already in the outbox before this pass. Records that do not
            // fit under it are left unmarked, so they stay pending and are queued by a later call
            // once a flush has made room.
            var existing = OutboxFiles().Count;

            // Pending records are cut into slices of MaxRecordsPerBatch. For example, 250 records
            // with a limit of 100 give batches of 100, 100 and 50.
            for (int i = 0; i < pending.Count; i += _options.MaxRecordsPerBatch)
            {
                ct.ThrowIfCancellationRequested();
                // Once the cap is reached, no more batches are written in this call.
                if (existing >= _options.MaxOutboxBatches)
                    break;

                var slice = pending.Skip(i).Take(_options.MaxRecordsPerBatch).ToList();
                var batch = WriteBatch(slice, snapshot, client);
                created.Add(batch);
                existing++;

                // Mark only after the batch is durably on disk: if we crash between the
                // two, the worst case is a duplicate the server discards.
                foreach (var (coll, rec) in slice)
                    state.Mark(coll, rec.Name, rec.ContentHash, rec.LastSeen);
                // State is saved after every batch, not once at the end. If a later batch fails or
                // is cancelled, the batches already written stay marked and are not queued twice.
                SaveState(state);
            }
            return created;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Snapshot of what is waiting, without pruning or marking anything.</summary>
    public IReadOnlyList<DataBatch> Outbox() =>
        OutboxFiles().Select(TryDescribe).Where(b => b is not null).Select(b => b!).ToList();

    public async Task<RecordFlushResult> FlushAsync(
        IDataBatchUploader uploader, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            int uploaded = 0, rejected = 0;

            foreach (var file in OutboxFiles())
            {
                ct.ThrowIfCancellationRequested();

                var batch = TryDescribe(file);
                // A file that cannot be read as a batch is set aside at once. It is never offered
                // to the uploader, so it cannot block the files behind it.
                if (batch is null)
                {
                    MoveToRejected(file);
                    rejected++;
                    continue;
                }

                BatchUploadOutcome outcome;
                // Any failure other than cancellation counts as RetryLater, which stalls the
                // flush. Cancellation propagates and leaves the current file in the outbox.
                try { outcome = await uploader.UploadAsync(batch, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { outcome = BatchUploadOutcome.RetryLater; }

                switch (outcome)
                {
                    case BatchUploadOutcome.Accepted:
                        TryDelete(file);
                        uploaded++;
                        break;
                    case BatchUploadOutcome.Rejected:
                        MoveToRejected(file);
                        rejected++;
                        break;
                    default:
                        // Stop here and keep the rest queued until connectivity returns.
                        return new RecordFlushResult(uploaded, rejected,
                            OutboxFiles().Count, Stalled: true);
                }
            }
            // The remaining count is re-read from disk rather than derived, so files that were
            // already set aside or deleted are not counted.
            return new RecordFlushResult(uploaded, rejected, OutboxFiles().Count, Stalled: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Forget everything: empty the outbox and the sync state, so the next queue
    /// re-sends every record.</summary>
    public async Task ResetAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var file in OutboxFiles())
                TryDelete(file);
            TryDelete(_statePath);
            // LoadState returns the cached instance, so the cache must also be replaced. Otherwise
            // the old marks would survive the reset in memory.
            _state = new SyncState();
        }
        finally
        {
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------ batches

    private DataBatch WriteBatch(
        List<(string Collection, SyncRecord Record)> records,
        SyncSnapshot snapshot, SyncClientInfo client)
    {
        string id = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        // Group in ordinal collection order so the manifest and the entry files agree.
        var groups = records
            .GroupBy(r => r.Collection)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToList();

        // The ticks prefix gives the outbox its send order.
        string name = $"{now.UtcTicks:D19}-{id}.zip";
        string final = Path.Combine(_outboxDir, name);
        // The zip is built under a .tmp name, which the "*.zip" listing never matches. A
        // half-written batch is therefore never described or uploaded.
        string tmp = final + ".tmp";

        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Manifest first.
            using (var entry = zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open())
            using (var w = new Utf8JsonWriter(entry, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteNumber("format", FormatVersion);
                w.WriteString("batchId", id);
                w.WriteString("game", _game.Value);
                w.WriteString("createdAt", now.ToString("O", CultureInfo.InvariantCulture));
                w.WriteStartObject("client");
                w.WriteString("app", "companion");
                w.WriteString("version", client.AppVersion);
                w.WriteString("device", client.DeviceId);
                w.WriteEndObject();
                w.WriteStartObject("addon");
                w.WriteString("name", snapshot.ReaderName);
                w.WriteString("version", snapshot.ReaderVersion);
                w.WriteNumber("schema", snapshot.Schema);
                w.WriteEndObject();
                w.WriteStartObject("source");
                WriteNullable(w, "flavor", snapshot.Flavor);
                WriteNullable(w, "region", snapshot.Region);
                WriteNullable(w, "locale", snapshot.Locale);
                w.WriteString("savedAt", snapshot.SavedAt.ToString("O", CultureInfo.InvariantCulture));
                w.WriteEndObject();
                w.WriteStartArray("collections");
                foreach (var g in groups)
                {
                    w.WriteStartObject();
                    w.WriteString("name", g.Key);
                    w.WriteString("file", g.Key + ".jsonl");
                    // The count equals the number of lines in that collection's .jsonl entry, and
                    // "entries" is the sum over all collections.
                    w.WriteNumber("count", g.Count());
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteNumber("entries", records.Count);
                w.WriteEndObject();
            }

            foreach (var g in groups)
            {
                using var entry = zip.CreateEntry(g.Key + ".jsonl", CompressionLevel.Optimal).Open();
                foreach (var (_, rec) in g)
                {
                    // One record is one line. Line comes from a non-indented writer, so it holds
                    // no raw newline.
                    byte[] line = Encoding.UTF8.GetBytes(rec.Line);
                    entry.Write(line, 0, line.Length);
                    entry.WriteByte((byte)'\n');
                }
            }
        }
        // The rename happens only after the archive and stream are disposed, when the zip is
        // complete.
        File.Move(tmp, final, overwrite: true);

        var info = new FileInfo(final);
        return new DataBatch
        {
            BatchId = id,
            Game = _game,
            FilePath = final,
            Sha256 = HashFile(final),
            SizeBytes = info.Length,
            EntryCount = records.Count,
            CreatedAt = now,
        };
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name); else writer.WriteString(name, value);
    }

    // ------------------------------------------------------------------ outbox

    private List<string> OutboxFiles()
    {
        try
        {
            // Names start with zero-padded UTC ticks, so ordinal name order is oldest first. If
            // the directory cannot be listed, the result is an empty list and both queue and flush
            // see no files.
            return Directory.GetFiles(_outboxDir, "*.zip")
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>Read just enough of a batch to display and send it. <c>null</c> flags a
    /// file that is not a readable batch, which the flush moves to <see cref="_rejectedDir"/>
    /// rather than retrying forever.</summary>
    private DataBatch? TryDescribe(string file)
    {
        try
        {
            string id;
            int entries;
            DateTimeOffset createdAt;
            using (var zip = ZipFile.OpenRead(file))
            {
                var m = zip.GetEntry(ManifestName);
                if (m is null) return null;
                using var stream = m.Open();
                using var doc = JsonDocument.Parse(stream);
                var root = doc.RootElement;
                id = root.GetProperty("batchId").GetString() ?? "";
                // A missing "entries" gives 0. A missing or unparsable "createdAt" falls back to
                // the file's last write time.
                entries = root.TryGetProperty("entries", out var e) ? e.GetInt32() : 0;
                createdAt = root.TryGetProperty("createdAt", out var c) &&
                    c.TryGetDateTimeOffset(out var t) ? t : File.GetLastWriteTimeUtc(file);
            }
            // An empty batchId, like a missing manifest or any read or parse exception, makes the
            // file unreadable and sends it to rejected.
            if (id.Length == 0) return null;

            var info = new FileInfo(file);
            return new DataBatch
            {
                BatchId = id,
                Game = _game,
                FilePath = file,
                Sha256 = HashFile(file),
                SizeBytes = info.Length,
                EntryCount = entries,
                CreatedAt = createdAt,
            };
        }
        catch { return null; }
    }

    private void MoveToRejected(string file)
    {
        // Only the five newest rejected files, by name and so by time, are kept. If the move
        // fails, the file is deleted so it does not stay in the outbox.
        try
        {
            Directory.CreateDirectory(_rejectedDir);
            File.Move(file, Path.Combine(_rejectedDir, Path.GetFileName(file)), overwrite: true);
            foreach (var old in Directory.GetFiles(_rejectedDir, "*.zip")
                         .OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(5))
                TryDelete(old);
        }
        catch { TryDelete(file); }
    }

    private static string HashFile(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // ------------------------------------------------------------------ state

    private static void TryDelete(string path)
    { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    private bool IsPending(SyncState state, string collection, SyncRecord record)
    {
        // A record with no stored entry, or with an entry that cannot be parsed, is pending.
        if (!state.TryGet(collection, record.Name, out var hash, out var last))
            return true;
        if (!string.Equals(hash, record.ContentHash, StringComparison.Ordinal))
            return true;
        // Unchanged content is re-sent on a TTL. Only records carrying a last activity
        // can age out.
        if (record.LastSeen == 0) return false;
        // The age is measured on the record's own activity clock, not the wall clock. With
        // RefreshAfter of one day (86400 s), a stored last of 1000 and LastSeen of 87400 give
        // pending. An unchanged LastSeen never triggers a refresh.
        return record.LastSeen - last >= (long)_options.RefreshAfter.TotalSeconds;
    }

    private SyncState LoadState()
    {
        // State is loaded from disk once per instance. Every later call works on this cached
        // object.
        if (_state is not null) return _state;
        try
        {
            if (File.Exists(_statePath))
            {
                var raw = JsonSerializer.Deserialize<Dictionary<string,
                    Dictionary<string, string>>>(File.ReadAllBytes(_statePath));
                if (raw is not null) return _state = new SyncState(raw);
            }
        }
        catch { /* corrupt state: treat as empty */ }
        // A missing or corrupt file gives empty state, so every record is pending again.
        return _state = new SyncState();
    }

    private void SaveState(SyncState state)
    {
        string tmp = _statePath + ".tmp";
        // Writing to a temporary file and then moving it leaves either the old state file or the
        // new one, never a partial one.
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(state.Raw));
        File.Move(tmp, _statePath, overwrite: true);
    }

    /// <summary>Per-record memory of what was queued: a content hash plus the last
    /// activity time it was sent at. Persisted to a small JSON file -- losing it is safe,
    /// it only causes the next queue to re-send everything once.</summary>
    private sealed class SyncState
    {
        public Dictionary<string, Dictionary<string, string>> Raw { get; }

        public SyncState() => Raw = new(StringComparer.Ordinal);

        public SyncState(Dictionary<string, Dictionary<string, string>> raw)
        {
            // The copy is rebuilt with explicit ordinal comparers so that loaded entries look up
            // the same way as entries added by Mark.
            Raw = new(StringComparer.Ordinal);
            foreach (var (k, v) in raw)
                Raw[k] = new Dictionary<string, string>(v, StringComparer.Ordinal);
        }

        public bool TryGet(string collection, string name, out string hash, out long last)
        {
            hash = ""; last = 0;
            if (!Raw.TryGetValue(collection, out var rec)) return false;
            if (!rec.TryGetValue(name, out var stored)) return false;
            // "<hash>:<lastSeen>" keeps the file one level deep and diffable.
            int colon = stored.IndexOf(':');
            if (colon < 0) return false;
            // The split is at the first colon. A hash from SyncRecord.Create is hex and has no
            // colon, so the rest is the lastSeen value.
            hash = stored[..colon];
            return long.TryParse(stored.AsSpan(colon + 1), out last);
        }

        public void Mark(string collection, string name, string hash, long last)
        {
            if (!Raw.TryGetValue(collection, out var rec))
                Raw[collection] = rec = new Dictionary<string, string>(StringComparer.Ordinal);
            rec[name] = $"{hash}:{last.ToString(CultureInfo.InvariantCulture)}";
        }
    }
}
