/*
 * Runs the game module around one selected installation. Settings restore the install at start-up,
 * a 15-second timer polls the saved-data files and whether the game is running, and public calls
 * change the install, the addons and sharing. Each refresh fingerprints the saved-data files and
 * reparses them only when they change. It queues snapshots to the observation sync when sharing is
 * on, flushes the outbox through the uploader and publishes an immutable Stats record. A
 * single-slot semaphore keeps refreshes, and the fingerprint reset after an install change, from
 * overlapping. Automatic addon updates run on the first tick and each time the game stops running.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Games.WowForever.Addons;
using BRIDATIA.Games.WowForever.Data;
using BRIDATIA.Games.WowForever.Sync;

namespace BRIDATIA.Games.WowForever;

/// <summary>
/// Orchestrates the WoW Forever game module: installation detection, addon management
/// and the anonymous data-sharing toggle.
///
/// Sync protocol:
///   • Saved-data files are fingerprinted by their last write time and only reparsed when something
///     actually changed.
///   • Failed uploads stay in the outbox and are retried on a timer, as well as on demand via
///     <see cref="SyncNowAsync"/>.
/// </summary>
public sealed class WowForeverService : IDisposable
{
    /// <summary>
    /// Settings keys; boolean flags are stored as "1" or "0", and only the exact string "1" reads
    /// as enabled.
    /// </summary>
    public const string InstallPathKey = "wowforever.installPath";
    public const string SharingKey = "wowforever.sharing.enabled";
    public const string LastUploadKey = "wowforever.sharing.lastUpload";

    private readonly IWowForeverSettings _settings;
    private readonly IAddonCatalog _catalog;
    /// <summary>
    /// Created here rather than injected; every addon plan, status and apply goes through this one
    /// instance.
    /// </summary>
    private readonly AddonInstaller _installer = new();
    private readonly ObservationSync _sync;
    private readonly IDataBatchUploader _uploader;
    /// <summary>
    /// Checked on every refresh just before flushing; false skips the upload but still lets parsing
    /// and queuing happen.
    /// </summary>
    private readonly Func<bool> _canUpload;
    /// <summary>
    /// Base context for queued snapshots; BuildContext overlays the addon version, region and
    /// locale onto it.
    /// </summary>
    private readonly Func<BatchContext> _context;
    private readonly LocatorEnvironment _environment;
    /// <summary>
    /// Held for the whole of a refresh and while SetInstallAsync resets fingerprints, so only one
    /// of them touches _seenWrites and Stats at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    // Fingerprint of saved-data files we've already seen (path → LastWriteTime).
    private readonly Dictionary<string, DateTime> _seenWrites = new(StringComparer.OrdinalIgnoreCase);
    // Last moment we attempted an upload, so failures don't spin in a tight loop.
    private DateTime _lastFlushAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Non-null exactly while polling is active, which makes Start idempotent.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// Running state seen on the previous tick; a true-to-false transition means the game just
    /// closed.
    /// </summary>
    private bool _wasRunning;
    private bool _firstTickDone;
    private bool _initialized;
    /// <summary>
    /// With a 15-second poll and a 5-minute retry window, a stalled outbox is retried at most about
    /// once every 20 ticks.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Replaced as a whole via with-expressions, so readers never see a half-updated record.
    /// </summary>
    public WowForeverStats Stats { get; private set; } = WowForeverStats.Empty;

    public WowForeverService(
        IWowForeverSettings settings,
        IAddonCatalog catalog,
        ObservationSync sync,
        IDataBatchUploader uploader,
        Func<bool> canUpload,
        Func<BatchContext> context,
        LocatorEnvironment? environment = null)
    {
        _settings = settings;
        _catalog = catalog;
        _sync = sync;
        _uploader = uploader;
        _canUpload = canUpload;
        _context = context;
        // Falls back to a default environment when none is supplied.
        _environment = environment ?? new LocatorEnvironment();
    }

    public WowForeverInstall? Install { get; private set; }
    /// <summary>
    /// Holds a saved path that no longer validates, so it can still be shown; cleared by any later
    /// SetInstallAsync.
    /// </summary>
    public string? MissingInstallPath { get; private set; }
    public bool SharingEnabled { get; private set; }

    /// <summary>
    /// Can fire from the timer thread or a thread-pool thread, not only the caller's.
    /// </summary>
    public event Action? Changed;

    /// <summary>Raised when an addon is updated automatically; this may happen on the timer thread.</summary>
    public event Action<AddonAutoUpdate>? AddonAutoUpdated;

    public async Task InitializeAsync()
    {
        // The flag is set before the first await, so a second concurrent call also returns
        // immediately.
        if (_initialized) return;
        _initialized = true;

        SharingEnabled = await _settings.GetAsync(SharingKey).ConfigureAwait(false) == "1";

        var saved = await _settings.GetAsync(InstallPathKey).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(saved))
        {
            Install = WowForeverLocator.Validate(saved, InstallSource.Manual);
            // A saved install that no longer validates leaves Install null and keeps the path
            // here.
            MissingInstallPath = Install is null ? saved : null;
        }

        var last = await _settings.GetAsync(LastUploadKey).ConfigureAwait(false);
        // A missing or unparseable value gives a null LastUploadAt.
        Stats = Stats with { LastUploadAt = ParseTime(last) };

        Changed?.Invoke();
    }

    public void Start()
    {
        // A second Start while running does nothing.
        if (_timer is not null) return;
        // Due time zero makes the first tick run at once; the returned task is discarded because
        // TickAsync swallows its own exceptions.
        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, PollInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    // --- Detection / manual selection ----------------------------------------------------

    public IReadOnlyList<WowForeverInstall> Detect() => WowForeverLocator.Detect(_environment);

    public WowForeverInstall? ValidateManual(string path) => WowForeverLocator.Validate(path, InstallSource.Manual);

    public async Task SetInstallAsync(WowForeverInstall install)
    {
        var previous = Install;
        // Changed when exactly one side is null, or both are set and SamePath says their flavor
        // directories differ.
        var changed = install is null != previous is null
                      || (install is not null && previous is not null && !WowForeverLocator.SamePath(install.FlavorDir, previous.FlavorDir));

        Install = install;
        MissingInstallPath = null;
        // Persists the flavor directory, or null when the install is cleared.
        await _settings.SetAsync(InstallPathKey, install?.FlavorDir).ConfigureAwait(false);

        if (changed)
        {
            // Under the refresh gate, so a refresh running on the timer neither sees the fingerprints
            // cleared midway nor writes the old install's Stats over the reset.
            await _refreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                _seenWrites.Clear(); // re-read from the new account directories
                // Everything but LastUploadAt is reset, since that value is also kept in settings
                // and does not depend on the install.
                Stats = WowForeverStats.Empty with { LastUploadAt = Stats.LastUploadAt };
            }
            finally { _refreshGate.Release(); }
        }

        Changed?.Invoke();

        // Forced, so the new install's files are parsed at once instead of on the next change.
        if (install is not null)
            await RefreshAsync(true).ConfigureAwait(false);
    }

    /// <summary>Whether the selected game installation appears to be running.</summary>
    public bool IsGameRunning
    {
        get
        {
            // Local copy, so a concurrent SetInstallAsync can't swap Install between the null
            // check and its use.
            var install = Install;
            if (install is null) return false;
            try
            {
                return _environment.RunningClientPaths()
                    .Any(p => WowForeverLocator.IsClientOf(install, p));
            }
            catch
            {
                // Any failure while listing processes counts as not running.
                return false;
            }
        }
    }

    // --- Addons ---------------------------------------------------------------------------

    public async Task<IReadOnlyList<AddonStatus>> GetAddonsAsync(CancellationToken ct = default)
    {
        var install = Install;
        var available = await _catalog.GetAvailableAsync(ct).ConfigureAwait(false);
        // Without an install every catalog package is reported NotInstalled with an empty primary
        // folder.
        if (install is null)
            return available.Select(p => new AddonStatus { Package = p, State = AddonState.NotInstalled, PrimaryFolder = "" }).ToList();
        return available.Select(p => _installer.GetStatus(install, p)).ToList();
    }

    /// <summary>The data collector addon, if the catalog offers one.</summary>
    public async Task<AddonStatus?> GetDataCollectorAsync(CancellationToken ct = default)
        => (await GetAddonsAsync(ct).ConfigureAwait(false)).FirstOrDefault(a => a.Package.IsDataCollector);

    /// <summary>
    /// Both planners throw InvalidOperationException when no install is selected.
    /// </summary>
    public AddonInstallPlan PlanInstall(AddonPackage package)
        => _installer.PlanInstall(Install ?? throw new InvalidOperationException("No WoW Forever install selected."), package);

    public AddonInstallPlan PlanRemove(AddonPackage package)
        => _installer.PlanRemove(Install ?? throw new InvalidOperationException("No WoW Forever install selected."), package);

    public Task<AddonInstallResult> ApplyAsync(AddonInstallPlan plan)
        => Task.Run(() =>
        {
            // Runs on the thread pool, so Changed is raised on that thread.
            var result = _installer.Apply(plan);
            Changed?.Invoke();
            return result;
        });

    // --- Automatic updates --------------------------------------------------------------

    private static string AutoUpdateKey(string addonId) => $"wowforever.addon.{addonId}.autoUpdate";

    /// <summary>Whether <paramref name="addonId"/> should be refreshed whenever a new release is published.</summary>
    public async Task<bool> GetAutoUpdateAsync(string addonId)
        => await _settings.GetAsync(AutoUpdateKey(addonId)).ConfigureAwait(false) == "1";

    /// <summary>Stores the flag and, when enabling, applies pending updates right away instead of waiting
    /// for the next time the game closes.</summary>
    public async Task SetAutoUpdateAsync(string addonId, bool enabled)
    {
        // Stored as "1" or "0" to match the comparison in GetAutoUpdateAsync.
        await _settings.SetAsync(AutoUpdateKey(addonId), enabled ? "1" : "0").ConfigureAwait(false);
        Changed?.Invoke();

        if (enabled)
            await RunAutoUpdatesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes every installed addon flagged for automatic updates that has a newer release available and
    /// no local edits hiding inside it.
    ///
    /// Skipped while the game is running, so addon files are never replaced mid-session.
    /// </summary>
    public async Task<IReadOnlyList<AddonAutoUpdate>> RunAutoUpdatesAsync(CancellationToken ct = default)
    {
        var updated = new List<AddonAutoUpdate>();
        var install = Install;
        if (install is null || IsGameRunning)
            return updated;

        var statuses = await GetAddonsAsync(ct).ConfigureAwait(false);
        foreach (var status in statuses)
        {
            // Only packages with a newer release and no local edits are candidates.
            if (status.State != AddonState.UpdateAvailable || status.HasLocalChanges)
                continue;
            if (!await GetAutoUpdateAsync(status.Package.Id).ConfigureAwait(false))
                continue;

            var plan = _installer.PlanInstall(install, status.Package);
            // Plans that need extra care are left for the user, and plans with nothing to change
            // are skipped.
            if (plan.NeedsExtraCare || !plan.HasChanges)
                continue;

            // A failed apply is skipped silently and produces no entry or event.
            var result = _installer.Apply(plan);
            if (!result.Success)
                continue;

            // Records the previously installed version alongside the catalog's new one.
            var entry = new AddonAutoUpdate(status.Package.Id, status.Package.Title, status.InstalledVersion, status.Package.Version);
            updated.Add(entry);
            AddonAutoUpdated?.Invoke(entry);
        }

        if (updated.Count > 0)
            Changed?.Invoke();

        return updated;
    }

    // --- Sharing ---------------------------------------------------------------------------

    public async Task SetSharingAsync(bool enabled)
    {
        SharingEnabled = enabled;
        await _settings.SetAsync(SharingKey, enabled ? "1" : "0").ConfigureAwait(false);

        // Disabling resets the sync through ResetAsync before the forced refresh runs.
        if (!enabled)
            await _sync.ResetAsync().ConfigureAwait(false);

        Changed?.Invoke();
        // Forced, so stats and pending counts are recomputed under the new setting right away.
        await RefreshAsync(force: true).ConfigureAwait(false);
    }

    /// <summary>Flush anything pending right away.</summary>
    public Task SyncNowAsync() => RefreshAsync(force: true, flush: true);

    // --- Polling -------------------------------------------------------------------------

    private async Task TickAsync()
    {
        try
        {
            // Read once, so the update check and the stored _wasRunning agree.
            var running = IsGameRunning;
            // Run automatic updates on the first tick and whenever the game has just closed.
            if (!_firstTickDone || (_wasRunning && !running))
                await RunAutoUpdatesAsync().ConfigureAwait(false);

            // Set even when updates were skipped for lack of an install, so they wait for the next
            // close.
            _firstTickDone = true;
            _wasRunning = running;
            await RefreshAsync(false).ConfigureAwait(false);
        }
        catch
        {
            // A failed poll is retried on the next tick.
        }
    }

    private async Task RefreshAsync(bool force, bool flush = false)
    {
        var install = Install;
        if (install is null) return;

        // A zero timeout tries to take the gate without blocking and returns false when another
        // refresh holds it.
        if (!await _refreshGate.WaitAsync(0).ConfigureAwait(false))
        {
            if (!force) return;     // a refresh is already running
            await _refreshGate.WaitAsync().ConfigureAwait(false); // forced callers (e.g. "Sync now") wait their turn
        }

        try
        {
            var files = AddonDataReader.FindFiles(install);

            // Detect new or changed saved-data files (reading them is cheap; parsing is not).
            bool changed = force || files.Count != _seenWrites.Count;
            // A count difference catches deleted files: two seen files and one found now mark a
            // change even though the remaining stamp matches.
            foreach (var file in files)
            {
                var stamp = SafeWriteTime(file);
                if (!_seenWrites.TryGetValue(file, out var previous) || previous != stamp)
                    changed = true;
            }

            // Retry a pending upload that failed earlier even when nothing new has been written.
            var retryDue = SharingEnabled
                           && Stats.OutboxBatches > 0
                           && DateTime.UtcNow - _lastFlushAttemptUtc >= RetryInterval;

            // Returning here still releases the gate through the finally block.
            if (!changed && !retryDue && !flush)
                return;

            string? lastError = null;
            // Starts from the current Stats so fields not recomputed below carry over.
            var latest = Stats;

            if (changed)
            {
                var entryNames = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                var snapshots = new List<AddonSnapshot>();
                DateTimeOffset? lastSaved = null;
                // Every file still there is recorded again below; a deleted one must not linger.
                _seenWrites.Clear();

                foreach (var file in files)
                {
                    var stamp = SafeWriteTime(file);
                    // The stamp is taken before reading, so a write made during the read shows a
                    // newer stamp on the next poll and is reparsed.
                    var snapshot = await AddonDataReader.ReadAsync(file).ConfigureAwait(false);
                    // Recorded even when the read fails, so an unreadable file is not reparsed
                    // until its write time or the file count changes, or a refresh is forced.
                    _seenWrites[file] = stamp;

                    if (snapshot is null)
                    {
                        // Two GetDirectoryName calls and GetFileName give the account folder: for
                        // root/acct/sub/data.lua the message names acct.
                        lastError = $"Couldn't read the addon's saved data for account {Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file)))}.";
                        continue;
                    }

                    snapshots.Add(snapshot);

                    // Keeps the newest WrittenAt across all readable snapshots.
                    if (lastSaved is null || snapshot.WrittenAt > lastSaved)
                        lastSaved = snapshot.WrittenAt;

                    foreach (var collection in snapshot.Collections)
                    {
                        if (!entryNames.TryGetValue(collection.Name, out var names))
                            entryNames[collection.Name] = names = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var entry in collection.Entries)
                            names.Add(entry.Name);
                    }
                }

                // Counted after queuing, so snapshots just queued are included; counts are taken
                // even with sharing off.
                var pending = 0;
                if (SharingEnabled)
                {
                    // Built once and shared by every snapshot queued in this refresh.
                    var context = BuildContext(install);

                    foreach (var snapshot in snapshots)
                        await _sync.QueueAsync(snapshot, context).ConfigureAwait(false);
                }

                foreach (var snapshot in snapshots)
                    pending += await _sync.CountPendingAsync(snapshot).ConfigureAwait(false);

                // Each collection name maps to its distinct entry names across all files: entries
                // A,B in one account and B,C in another give 3.
                latest = latest with
                {
                    Collections = entryNames.ToDictionary(kv => kv.Key, kv => kv.Value.Count),
                    Files = snapshots.Count,
                    LastSavedAt = lastSaved ?? latest.LastSavedAt,
                    Pending = pending,
                };
            }

            // --- Upload ------------------------------------------------------------------------
            if (SharingEnabled && _canUpload() && (changed || retryDue || flush))
            {
                // Set before flushing, so a failed attempt also starts the 5-minute retry window.
                _lastFlushAttemptUtc = DateTime.UtcNow;
                var result = await _sync.FlushAsync(_uploader).ConfigureAwait(false);

                // The time is saved in round-trip "O" format, which ParseTime reads back at
                // initialization.
                if (result.Uploaded > 0)
                {
                    var now = DateTimeOffset.UtcNow;
                    latest = latest with { LastUploadAt = now };
                    await _settings.SetAsync(LastUploadKey, now.ToString("O")).ConfigureAwait(false);
                }

                // A read error found earlier takes precedence; the rejection message is used only
                // when no other error is set.
                if (result.Stalled)
                {
                    lastError ??= "Couldn't reach Lumora. Your data is saved and will be sent later.";
                }
                else if (result.Rejected > 0 && lastError is null)
                {
                    lastError = "Lumora didn't accept part of the data, so it was set aside.";
                }
            }

            // A null lastError clears any earlier message; OutboxBatches from here decides whether
            // later ticks retry.
            Stats = latest with { OutboxBatches = _sync.Outbox().Count, LastError = lastError };
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Keeps the last good Stats and replaces only the error text.
            Stats = Stats with { LastError = ex.Message };
            Changed?.Invoke();
        }
        finally
        {
            // Both acquisition paths above take the gate exactly once, so this single release
            // matches either.
            _refreshGate.Release();
        }
    }

    private BatchContext BuildContext(WowForeverInstall install)
    {
        // When no TOC is read, toc is null and the addon version stays null.
        var toc = TocFile.TryRead(Path.Combine(install.AddOnsDir, "IxneLor", "IxneLor.toc"));
        return _context() with
        {
            AddonVersion = toc?.Version,
            Region = AddonDataReader.ReadRegion(install),
            Locale = AddonDataReader.ReadLocale(install),
        };
    }

    private static DateTime SafeWriteTime(string file)
    {
        // A file whose time can't be read gets DateTime.MinValue, which still compares
        // consistently on later polls.
        try { return File.GetLastWriteTimeUtc(file); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Null or unparseable input gives null; RoundtripKind keeps the offset written by the "O"
    /// format.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value)
        => DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var v)
            ? v
            : null;
}
