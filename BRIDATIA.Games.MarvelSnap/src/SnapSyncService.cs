/*
 * Feeds the game's local state files into the sync pipeline inherited from DataSyncGameService by
 * overriding its initialization and snapshot-reading hooks. ReadSnapshotsAsync builds at most one
 * snapshot from the directory SnapLocator finds. A FileSystemWatcher on *.json files and a
 * one-shot timer together turn bursts of file events into a single TriggerSync call. Watcher setup
 * is retried on every read, so a state directory that appears after startup still gets watched.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.Games.MarvelSnap;

/// <summary>
/// Opt-in mirroring of Marvel Snap's own data. The service reads once at
/// startup, then re-reads whenever any of the game's own state files changes
/// on disk, debounced 10 s. Nothing here writes to the game's files.
/// </summary>
public sealed class SnapSyncService : DataSyncGameService
{
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;

    public override DataSyncConsent Consent { get; } = new()
    {
        Title = "Share your Marvel Snap data with Playledger?",
        Message = "The companion will read the game's own state files (it never touches the game itself) and send what's below to playledger.example after each match and collection change.",
        Details = new[]
        {
            "Your card collection: which cards and variants you own, their finishes, and when you got them",
            "Your decks: names and card lists",
            "Finished matches: who played, who won, turns, cubes, the locations, the deck you played, and the opponent's cards that were revealed on the board",
            "Your profile: account and collection level, and your rank",
        },
        Footnote = "Read from the game's files in AppData\\LocalLow\\Second Dinner. Nothing is written there, and no chat, purchases or payment details exist in these files. You can turn this off at any time.",
    };

    public SnapSyncService(IKeyValueSettings settings, RecordSync sync, IDataBatchUploader uploader,
        Func<bool> canUpload, Func<SyncClientInfo> client)
        : base(GameId.MarvelSnap, settings, sync, uploader, canUpload, client)
    {
    }

    protected override Task OnInitializedAsync(CancellationToken ct)
    {
        TryStartWatcher();    // watch from the start, not only once consent is granted
        if (SharingEnabled)
            TriggerSync();    // catch up with anything the game wrote while the companion was closed
        return Task.CompletedTask;
    }

    private void TryStartWatcher()
    {
        var dir = SnapLocator.FindStateDir();
        // Returning when a watcher already exists means the repeated calls from ReadSnapshotsAsync
        // create at most one watcher.
        if (dir == null || _watcher != null) return;
        try
        {
            _watcher = new FileSystemWatcher(dir, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            // Infinite due time and period keep the timer idle until a file event arms it.
            _debounce = new Timer(_ => TriggerSync(), null, Timeout.Infinite, Timeout.Infinite);
            // Each event pushes the due time back to 10 s, so a burst of writes gives one sync
            // once the files stay quiet that long.
            FileSystemEventHandler kick = (_, _) => _debounce?.Change(TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
            _watcher.Changed += kick;
            _watcher.Created += kick;
            // Renamed uses RenamedEventHandler, so it cannot share the kick delegate and rearms
            // the timer the same way.
            _watcher.Renamed += (_, _) => _debounce?.Change(TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }
        catch
        {
            // A failed setup leaves no watcher, so a later call can try again.
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    protected override Task<IReadOnlyList<SyncSnapshot>> ReadSnapshotsAsync(CancellationToken ct) => Task.Run<IReadOnlyList<SyncSnapshot>>(() =>
    {
        TryStartWatcher();
        var dir = SnapLocator.FindStateDir();
        var snapshot = dir == null ? null : SnapStateReader.Read(dir);
        // A missing directory or a null reader result yields an empty list, never null.
        return snapshot != null ? new[] { snapshot } : Array.Empty<SyncSnapshot>();
    }, ct);

    public override void Dispose()
    {
        // The watcher is disposed first so no further event can arm the timer.
        _watcher?.Dispose();
        _debounce?.Dispose();
        base.Dispose();
    }
}
