using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Sync;

/// <summary>
/// What a game's data provider tells the app about the consent the user has been
/// asked to give before anything leaves the machine.
/// </summary>
/// <remarks>
/// The dialog speaks in the user's terms and never in cloud terms; the agreed
/// upload decision reaches the provider through <see cref="DataSyncGameService"/>,
/// never through this type.
/// </remarks>
public sealed record DataSyncConsent
{
    /// <summary>The sheet's headline, as a question, for example "Report your
    /// Cyberpunk 2077 stats?".</summary>
    public required string Title { get; init; }

    /// <summary>One line on why sharing on this title matters.</summary>
    public required string Message { get; init; }

    /// <summary>Heading over the bullet list. Defaults to "What is sent".</summary>
    public string DetailsHeading { get; init; } = "What is sent";

    /// <summary>One specific thing per line, in the order the user should see
    /// it — plain sentences, never jargon.</summary>
    public required IReadOnlyList<string> Details { get; init; }

    /// <summary>Optional small print under the list: retention, who sees it,
    /// how it can be stopped.</summary>
    public string? Footnote { get; init; }
}

/// <summary>
/// A snapshot of what one game's data sync is doing, for the app's data-sharing
/// page to show.
/// </summary>
public sealed record DataSyncStatus
{
    /// <summary>True once the user has agreed on this page; nothing leaves the
    /// machine until then.</summary>
    public bool SharingEnabled { get; init; }

    /// <summary>Batches captured but not yet uploaded — <c>0</c> when fully
    /// caught up.</summary>
    public int OutboxBatches { get; init; }

    /// <summary>Entries queued by the most recent sync (a first sync can queue
    /// many; normally <c>0</c> or a few).</summary>
    public int LastQueued { get; init; }

    /// <summary>When the game's data was last read and queued — null if never
    /// since sharing was switched on.</summary>
    public DateTimeOffset? LastCaptureAt { get; init; }

    /// <summary>When the last batch reached the service — null if nothing has
    /// been accepted yet.</summary>
    public DateTimeOffset? LastUploadAt { get; init; }

    /// <summary>The most recent failure (reading the game's data or uploading),
    /// or null when the last sync attempt succeeded.</summary>
    public string? LastError { get; init; }

    /// <summary>True while a sync is actually running.</summary>
    public bool Busy { get; init; }
}

/// <summary>
/// What most game providers say about submitting their data, implemented once:
/// sync toggle and its remembered form, a persistent-outbox <see cref="RecordSync"/>,
/// capture → queue → flush, status, a change signal, and a periodic retry timer
/// (no pending-work guessing — RecordSync's outbox is the source of truth).
/// </summary>
/// <remarks>The provider supplies only its game-specific domain logic:
/// <list type="bullet">
/// <item><description><see cref="ReadSnapshotsAsync"/> — read the game's current
/// data as snapshots.</description></item>
/// <item><description><see cref="Consent"/> — what the user is asked before
/// sharing is switched on.</description></item>
/// </list>
/// </remarks>
public abstract class DataSyncGameService : IDataSyncGame, IDisposable
{
    private readonly IKeyValueSettings _settings;
    private readonly RecordSync _sync;
    private readonly IDataBatchUploader _uploader;
    private readonly Func<bool> _canUpload;
    private readonly Func<SyncClientInfo> _client;
    private readonly string _sharingKey;
    /// <summary>
    /// Allows one capture-and-flush pass at a time across TriggerSync, SyncNowAsync and the retry
    /// timer, so the outbox is never flushed twice at once.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    private Timer? _retryTimer;
    /// <summary>
    /// The whole record is replaced, never mutated. Status overlays the live SharingEnabled and
    /// outbox count on top of it.
    /// </summary>
    private DataSyncStatus _status = new();

    /// <param name="game">The game this service reports on.</param>
    /// <param name="settings">Where the consent choice is remembered.</param>
    /// <param name="sync">The persistent sync outbox: the source of truth for
    /// what has left the machine.</param>
    /// <param name="uploader">Sends one batch to the service.</param>
    /// <param name="canUpload">True when uploading is allowed right now — read
    /// fresh at sync time and supplied by the app, never by the game.</param>
    /// <param name="client">Identifies this install, stamped on every batch.</param>
    protected DataSyncGameService(
        GameId game, IKeyValueSettings settings, RecordSync sync, IDataBatchUploader uploader,
        Func<bool> canUpload, Func<SyncClientInfo> client)
    {
        Game = game;
        _settings = settings;
        _sync = sync;
        _uploader = uploader;
        _canUpload = canUpload;
        _client = client;
        // A game whose Value is "cp2077" stores its choice under "cp2077.sharing.enabled".
        _sharingKey = game.Value + ".sharing.enabled";
    }

    /// <inheritdoc />
    public GameId Game { get; }

    /// <inheritdoc />
    public virtual string? SetupHint => null;

    /// <summary>True once the user has agreed to this page and sharing is on.</summary>
    public bool SharingEnabled { get; private set; }

    /// <summary>What sync is doing right now, for the app's data-sharing page.</summary>
    public DataSyncStatus Status => _status with
    {
        SharingEnabled = SharingEnabled,
        OutboxBatches = _sync.Outbox().Count,
    };

    /// <inheritdoc />
    public event Action? Changed;

    /// <summary>The consent, wording and explanation shown before sharing is
    /// first enabled; nothing leaves the machine until the user agrees.</summary>
    public abstract DataSyncConsent Consent { get; }

    /// <summary>Reads what the game has produced as current snapshots. Return
    /// an empty list when the game holds nothing yet — the app decides whether
    /// anything leaves the machine; do not decide that here.</summary>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The current snapshots.</returns>
    protected abstract Task<IReadOnlyList<SyncSnapshot>> ReadSnapshotsAsync(CancellationToken ct);

    /// <summary>
    /// Reads the remembered sharing choice, starts the five-minute retry timer
    /// that flushes outbox work left by a previous run, then runs
    /// <see cref="OnInitializedAsync"/>.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public virtual async Task InitializeAsync(CancellationToken ct = default)
    {
        // Only the stored text "1" means on. A missing value, or any other value, leaves sharing
        // off.
        SharingEnabled = (await _settings.GetAsync(_sharingKey).ConfigureAwait(false)) == "1";
        // The first tick comes after five minutes, not at startup. The task is discarded because
        // FlushQuietlyAsync catches its own failures.
        _retryTimer = new Timer(
            _ => _ = FlushQuietlyAsync(), null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        await OnInitializedAsync(ct).ConfigureAwait(false);
        RaiseChanged();
    }

    /// <summary>Provider hook run once at the end of <see cref="InitializeAsync"/>,
    /// for example to watch the files this service records.</summary>
    protected virtual Task OnInitializedAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Turns sharing on (the user agreed in the dialog) or back off.
    /// Enabling starts work to send up what is already on disk; turning off
    /// resets the sync outbox.</summary>
    /// <param name="enabled">True to enable, false to turn off.</param>
    public async Task SetSharingAsync(bool enabled)
    {
        // Set in memory before the save, so passes that check SharingEnabled see the new value at
        // once.
        SharingEnabled = enabled;
        await _settings.SetAsync(_sharingKey, enabled ? "1" : "0").ConfigureAwait(false);
        if (!enabled)
        {
            // Behind the sync gate: a running pass finishes (and, seeing sharing off, sends nothing)
            // before the outbox is reset, so it cannot queue into it again afterwards.
            await _syncGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Uncancellable, so a caller cannot stop the reset partway.
                await _sync.ResetAsync(CancellationToken.None).ConfigureAwait(false);
                _status = _status with { LastQueued = 0, LastError = null };
            }
            finally { _syncGate.Release(); }
        }
        RaiseChanged();
        // Changed fires first, so the page shows sharing on before the pass marks itself busy.
        if (enabled)
            TriggerSync();
    }

    /// <summary>
    /// "Sync now" button on the page: runs the full capture→flush cycle
    /// directly.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public Task SyncNowAsync(CancellationToken ct = default) => CaptureAndFlushAsync(ct);

    /// <summary>
    /// Starts one capture→flush pass in the background unless one is already
    /// in progress.
    /// </summary>
    protected void TriggerSync()
    {
        // A quick skip, not a lock. If a pass starts between this check and WaitAsync, this call
        // waits at the gate and runs afterwards.
        if (_syncGate.CurrentCount == 0) return; // already in progress
        _ = CaptureAndFlushAsync(CancellationToken.None);
    }

    /// <summary>
    /// One pass of sync: reads the game's current data, queues it, then — when
    /// the app says uploading is allowed — flushes the outbox. The gate spans
    /// the whole pass.
    /// </summary>
    private async Task CaptureAndFlushAsync(CancellationToken ct)
    {
        // Checked before the gate. With sharing off, nothing is captured and the outbox is not
        // flushed either.
        if (!SharingEnabled) return;
        await _syncGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _status = _status with { Busy = true };
            RaiseChanged();

            // --- capture ---
            IReadOnlyList<SyncSnapshot> snapshots = Array.Empty<SyncSnapshot>();
            var captureFailed = false;
            try
            {
                snapshots = await ReadSnapshotsAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                captureFailed = true;
                _status = _status with { LastError = ex.Message };
                // Capture failed, but any already-queued outbox batches may still upload.
            }

            // When nothing is read, LastQueued, LastCaptureAt and LastError keep their previous
            // values, so a capture error stays visible.
            if (snapshots.Count > 0)
            {
                var queued = 0;
                foreach (var snapshot in snapshots)
                {
                    // A queueing failure ends the pass; the finally still clears Busy and releases
                    // the gate.
                    var batches = await _sync.QueueAsync(snapshot, _client(), ct).ConfigureAwait(false);
                    // Counts entries, not batches: two snapshots queued as batches of 3 and 2
                    // entries give 5.
                    queued += batches.Sum(b => b.EntryCount);
                }
                _status = _status with
                {
                    LastQueued = queued,
                    LastCaptureAt = DateTimeOffset.UtcNow,
                    LastError = null,
                };
            }

            // --- upload: saved work always goes; eligibility only gates sends, and nothing goes
            // once sharing was turned off during the pass ---
            if (SharingEnabled && _canUpload())
            {
                var flushResult = await _sync.FlushAsync(_uploader, ct).ConfigureAwait(false);

                // An upload clears an earlier error, unless this pass's capture failed.
                if (flushResult.Uploaded > 0)
                    _status = _status with { LastUploadAt = DateTimeOffset.UtcNow, LastError = captureFailed ? _status.LastError : null };
                if (flushResult.Stalled)
                    _status = _status with { LastError = "Upload paused — will retry." };
            }
        }
        finally
        {
            // Runs even when the pass throws. Changed is raised after the release, so a handler
            // that calls TriggerSync is not skipped.
            _status = _status with { Busy = false };
            _syncGate.Release();
            RaiseChanged();
        }
    }

    /// <summary>The periodic retry timer's body: while sharing is on and
    /// uploading is allowed, flushes whatever the persistent outbox still
    /// holds. Failures are ignored; the next tick tries again.
    /// </summary>
    private async Task FlushQuietlyAsync()
    {
        try
        {
            // These checks run before the gate, so a tick with nothing to do never waits behind a
            // running pass.
            if (!SharingEnabled || !_canUpload()) return;
            if (_sync.Outbox().Count == 0) return;
            // No timeout: a tick that arrives mid-pass waits for that pass to finish, then flushes
            // what remains.
            await _syncGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!SharingEnabled) return;   // turned off while this tick waited
                var result = await _sync.FlushAsync(_uploader, CancellationToken.None).ConfigureAwait(false);
                if (result.Uploaded > 0)
                {
                    // Errors are cleared only when something was uploaded. An empty or stalled
                    // flush leaves them as they were.
                    _status = _status with { LastUploadAt = DateTimeOffset.UtcNow, LastError = null };
                    RaiseChanged();
                }
            }
            finally { _syncGate.Release(); }
        }
        catch { /* retried on the next tick */ }
    }

    /// <summary>Tells the app this page's state changed, so it can refresh.</summary>
    protected void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Stops only the timer; a pass already running finishes on its own.
    /// </summary>
    public virtual void Dispose()
    {
        _retryTimer?.Dispose();
        GC.SuppressFinalize(this);
    }
}
