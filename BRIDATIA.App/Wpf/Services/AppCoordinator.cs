/*
 * Coordinates the game plugins, the local stores, the upload API and the community feed for
 * whichever game AppState marks as current. StartAsync hooks plugin, auth and preference events,
 * then catches up on data gathered while the app was closed, and starts a 60-second pack poll.
 * Game events arrive on plugin threads and are marshalled through Dispatch onto the WPF dispatcher
 * before they touch AppState or raise Changed. Every capture path writes to a local store first
 * and uploads only when CanUpload holds. Uploads that fail are left pending and retried by
 * FlushPendingAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRIDATIA.Api;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.Services;

/// <summary>
/// Connects the game plugins to local storage and the IxneLor backend:
///  • game collection snapshots → local DB → upload if signed in and enabled
///  • game match results        → local DB → upload if signed in and enabled
///  • pack stats                → local DB, kept current in the background
///  • everything pending (from any offline stretch) is flushed on startup
///
/// Local storage is always on — gathering data and showing it back never
/// depends on the uploads preference. Uploading to the backend is additive.
/// </summary>
public sealed class AppCoordinator
{
    private readonly GameCatalog _catalog;
    private readonly IMatchStore _matchStore;
    private readonly ICollectionStore _collectionStore;
    private readonly IDeckStore _deckStore;
    private readonly IPackStore _packStore;
    private readonly IIxneLorApi _api;
    private readonly IGameFeedClient _gameFeed;
    private readonly AuthState _auth;
    private readonly AppState _state;
    private readonly Preferences _prefs;
    private readonly Toasts _toasts;
    /// <summary>
    /// Last presence seen for the current game only; together with a new presence it tells whether
    /// the game just moved from not running or unknown into its menus.
    /// </summary>
    private GamePresence _lastPresence;
    /// <summary>
    /// Keeps StartAsync from subscribing to auth and preference changes twice if it is called
    /// again.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Created once by StartAsync through ??= and released in StopAsync, so a later start builds a
    /// new timer.
    /// </summary>
    private Timer? _liveTimer;

    public AppCoordinator(GameCatalog catalog, IMatchStore matchStore, ICollectionStore collectionStore,
                          IDeckStore deckStore, IPackStore packStore,
                          IIxneLorApi api, IGameFeedClient gameFeed, AuthState auth, AppState state, Preferences prefs,
                          Toasts toasts)
    {
        _catalog = catalog;
        _matchStore = matchStore;
        _collectionStore = collectionStore;
        _deckStore = deckStore;
        _packStore = packStore;
        _api = api;
        _gameFeed = gameFeed;
        _auth = auth;
        _state = state;
        _prefs = prefs;
        _toasts = toasts;
    }

    /// <summary>Raised on UI dispatcher whenever stored data changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Uploads need both conditions: the preference switched on and a signed-in account. If either
    /// is false, everything still reaches the local stores.
    /// </summary>
    private bool CanUpload => _prefs.UploadsEnabled && _auth.IsAuthenticated;

    public async Task StartAsync()
    {
        if (!_wired)
        {
            _auth.PropertyChanged += this.OnAuthOrPrefChanged;
            _prefs.PropertyChanged += this.OnAuthOrPrefChanged;
            _wired = true;
        }

        foreach (IGameModule module in _catalog.Modules)
        {
            module.Presence.PresenceChanged += this.OnPresenceChanged;
            if (module.Matches != null)
            {
                module.Matches.MatchCompleted += this.OnMatchCompleted;
            }

            // Swallowing the error lets the loop go on to initialise the remaining modules.
            try { await module.InitializeAsync(); } catch { /* a broken plugin shouldn't kill others */ }
        }

        // Seeds AppState and _lastPresence from the module's current presence, so the first
        // PresenceChanged event is compared against the real state rather than the default.
        UpdatePresenceFromCurrent();
        EnsureMatchLogging();
        RaiseChanged();

        // Catch up on anything collected while the companion was closed.
        CaptureCollectionAsync(silent: true);
        ImportDecksAsync(silent: true);
        CapturePacksAsync(silent: true);
        // The flush waits for the catch-up, so a recovered match is not uploaded by both.
        await CatchUpMissedMatchesAsync();
        // Started without await; FlushPendingAsync checks CanUpload itself and returns at once
        // when uploads are off.
        FlushPendingAsync();

        // Keep pack stats fresh. Quest progress and freshly opened packs don't
        // raise a presence transition, so poll while the game is in its menus.
        _liveTimer ??= new Timer(
            _ =>
            {
                // Runs on a thread-pool thread every 60 seconds, first firing 60 seconds after
                // start. It only polls while the game sits in its menu or collection, and it
                // discards the returned task.
                if (_state.Presence is GamePresence.InMenu or GamePresence.InCollection)
                {
                    _ = CapturePacksAsync(silent: true);
                }
            },
            null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    public async Task StopAsync()
    {
        // Disposing the timer first stops further pack polls while the modules are being unhooked.
        _liveTimer?.Dispose();
        _liveTimer = null;

        foreach (IGameModule module in _catalog.Modules)
        {
            module.Presence.PresenceChanged -= this.OnPresenceChanged;
            if (module.Matches != null)
            {
                module.Matches.MatchCompleted -= this.OnMatchCompleted;
            }

            // Shutdown errors are swallowed so every module still gets the call.
            try { await module.ShutdownAsync(); } catch { }
        }
    }

    private void OnPresenceChanged(object? sender, PresenceChangedEventArgs e)
    {
        // Events can arrive on a plugin thread; Dispatch runs the body on the UI thread because it
        // writes AppState.
        Dispatch(() =>
        {
            // Presence from a game that is not the selected one is ignored for the displayed
            // state.
            if (e.Game == _state.CurrentGame)
            {
                _state.Presence = e.Presence;
            }

            // Entering the menu or the Collection page means Hearthstone just
            // loaded its current card data — capture while it's in memory.
            bool justEnteredMenu = e.Presence is GamePresence.InMenu or GamePresence.InCollection &
                                   _lastPresence is GamePresence.Unknown or GamePresence.NotRunning;
            // Only the current game's events move it, so another game cannot hide a menu entry.
            if (e.Game == _state.CurrentGame)
            {
                _lastPresence = e.Presence;
            }

            // Captures only on a transition into the menus for the current game, so staying in the
            // menu does not capture again.
            if (justEnteredMenu && e.Game == _state.CurrentGame)
            {
                CaptureCollectionAsync(silent: true);
                ImportDecksAsync(silent: true);
                CapturePacksAsync(silent: true);
            }
        });
    }

    private void OnMatchCompleted(object? sender, MatchCompletedEventArgs e)
    {
        // Uses the async Dispatch overload; its task is discarded, so store or API errors inside
        // the body are not observed here.
        Dispatch(async () =>
        {
            Match match = e.Match;

            // A live-tracked match knows the deck it was played with — attach it
            // to the match (and the saved deck) by its deck-slot ID.
            if (match.DeckLocalId == null)
            {
                // Falls back to the tracker's active deck slot when the plugin did not set a deck;
                // a null or empty slot ID leaves the match without a deck.
                string? sourceId = this._catalog.Module(match.Game)?.LiveTracker?.ActiveDeckSourceId;
                if (sourceId != null && sourceId.Length > 0)
                {
                    Deck? deck = (await _deckStore.GetAllAsync(match.Game))
                        .FirstOrDefault(d => d.SourceId == sourceId);
                    if (deck != null)
                    {
                        // The record's with-expression makes a copy with the deck's LocalId, and
                        // the rest of the handler uses that copy.
                        match = match with { DeckLocalId = deck.LocalId };
                    }
                }
            }

            // The match is stored before any upload, so it exists locally even if the network call
            // fails.
            await _matchStore.AddAsync(match);

            // Win gives "Victory", Loss gives "Defeat", and any other outcome gives "Match".
            string verb = match.Outcome == MatchOutcome.Win ? "Victory"
                       : match.Outcome == MatchOutcome.Loss ? "Defeat" : "Match";
            _toasts.Show($"{verb} tracked",
                $"vs {HearthstoneClasses.Display(match.Opponent.ClassId)} · {match.Turns} turns",
                match.Outcome == MatchOutcome.Win ? ToastKind.Success : ToastKind.Info);

            if (CanUpload)
            {
                try
                {
                    // A rejected result or an exception leaves the match unmarked, and
                    // GetPendingUploadAsync returns it again on the next flush.
                    UploadResult result = await _api.UploadMatchAsync(match);
                    if (result.Accepted)
                    {
                        await _matchStore.MarkUploadedAsync(match.LocalId, result.RemoteId);
                    }
                }
                catch
                {
                    /* stays pending */
                }
            }

            // Share a public result with the community feed (never practice).
            if (_prefs.FeedSharingEnabled &&
                match.Mode != GameMode.Practice &&
                match.Outcome is MatchOutcome.Win or MatchOutcome.Loss or MatchOutcome.Tie)
            {
                // The player name is null when anonymous sharing is on or there is no username.
                // For example, a signed-in user with anonymity off is named, and a signed-out user
                // never is.
                string? account = _auth.Account?.Username;
                // Fire-and-forget: the feed submission is neither awaited nor caught here.
                _ = _gameFeed.SubmitAsync(new GameFeedEntry
                {
                    Game = match.Game.Value,
                    Player = _prefs.FeedShareAnonymously || string.IsNullOrEmpty(account) ? null : account,
                    PlayerClass = match.Player.ClassId.ToUpperInvariant(),
                    OpponentClass = match.Opponent.ClassId.ToUpperInvariant(),
                    Winner = match.Outcome switch
                    {
                        MatchOutcome.Win => "player",
                        MatchOutcome.Loss => "opponent",
                        _ => "tie"
                    },
                    At = match.EndedAt
                });
            }

            RaiseChanged();
        });
    }

    private void OnAuthOrPrefChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Signing in or out and toggling uploads both trigger a flush. FlushPendingAsync re-checks
        // CanUpload, so sign-out or disabling uploads returns early.
        if (e.PropertyName is nameof(AuthState.Account) or nameof(Preferences.UploadsEnabled))
        {
            FlushPendingAsync();
        }
    }

    /// <summary>Manual "Sync now" — reads the collection this game is showing.</summary>
    public Task SyncCollectionAsync() => CaptureCollectionAsync(silent: false);

    /// <summary>
    /// With silent true, every outcome is kept quiet except the toasts for opened packs elsewhere;
    /// with silent false, each outcome gets a toast.
    /// </summary>
    public async Task CaptureCollectionAsync(bool silent)
    {
        IGameModule? module = _catalog.Module(_state.CurrentGame);
        if (module?.Collection is null)
        {
            return;
        }

        // Reset in the finally block, so the syncing flag clears even on the early return for an
        // unreadable snapshot or on an exception.
        _state.IsSyncing = true;
        try
        {
            CollectionSnapshot? snapshot = await module.Collection.ReadAsync();
            if (snapshot is null)
            {
                if (!silent)
                {
                    _toasts.Show("Collection not readable",
                        "Open the game to your collection, then try again.",
                        ToastKind.Warning);
                }

                return;
            }

            // Only store a new snapshot when its content differs from the latest one.
            CollectionSnapshot? latest = await _collectionStore.GetLatestAsync(snapshot.Game);
            // Compares content hashes: when there is no stored snapshot, latest is null and the
            // new one counts as changed. An identical re-read saves nothing and raises no Changed.
            bool changed = latest?.ContentHash != snapshot.ContentHash;
            if (changed)
            {
                await _collectionStore.SaveAsync(snapshot);
                RaiseChanged();
            }

            // The upload runs even when the snapshot was unchanged and so not saved again.
            if (CanUpload)
            {
                try
                {
                    UploadResult result = await _api.UploadCollectionAsync(snapshot);
                    if (!silent)
                    {
                        _toasts.Show("Collection synced",
                            result.Message ?? $"{snapshot.UniqueCardsOwned} cards uploaded.",
                            ToastKind.Success);
                    }
                }
                catch
                {
                    if (!silent)
                    {
                        _toasts.Show("Saved locally", "Couldn't reach IxneLor — will retry.", ToastKind.Warning);
                    }
                }
            }
            else if (!silent)
            {
                // Local-first is what makes the app useful; uploads are the
                // additional opt-in. Always say where the data went.
                string detail = _auth.IsAuthenticated
                    ? "Uploads are off — your data stays local."
                    : "Sign in to sync it to IxneLor.";
                // The title reflects whether a new snapshot was actually written.
                _toasts.Show(changed ? "Collection saved on this device" : "Collection up to date",
                    detail,
                    ToastKind.Info);
            }

            // Records the short time in the current culture, such as 14:05, whether or not an
            // upload took place. It is not set when the snapshot was unreadable, because that path
            // returns first.
            _state.LastSync = DateTime.Now.ToString("t");
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                _toasts.Show("Sync failed", ex.Message, ToastKind.Warning);
            }
        }
        finally
        {
            _state.IsSyncing = false;
        }
    }

    /// <summary>
    /// Backfills matches played while the companion wasn't running.
    /// </summary>
    public async Task CatchUpMissedMatchesAsync()
    {
        // Only the current game is scanned; a module without catch-up support or a failing scan
        // ends the method quietly.
        IGameModule? module = _catalog.Module(_state.CurrentGame);
        if (module?.MatchCatchUp is null)
        {
            return;
        }

        IReadOnlyList<RecoveredMatch> recovered;
        try
        {
            // Looks back seven days from now.
            recovered = await module.MatchCatchUp.ScanAsync(DateTimeOffset.Now.AddDays(-7));
        }
        catch
        {
            return;
        }

        if (recovered.Count == 0)
        {
            return;
        }

        // Duplicate detection only compares against the 500 matches this call returns.
        IReadOnlyList<Match> existing = await _matchStore.GetRecentAsync(_state.CurrentGame, 500);
        IReadOnlyList<Deck> decks = await _deckStore.GetAllAsync(_state.CurrentGame);

        int imported = 0;
        foreach ((Match match, string? deckSourceId) in recovered.Select(r => (r.Match, r.DeckSourceId)))
        {
            // A recovered match counts as already stored when its outcome, turn count and exact
            // opponent name match and it started less than 10 minutes apart. For example, 20:00
            // against 20:07 is a duplicate, while 20:00 against 20:12 is imported.
            bool duplicate = existing.Any(e =>
                e.Outcome == match.Outcome &&
                e.Turns == match.Turns &&
                string.Equals(e.Opponent.Name, match.Opponent.Name, StringComparison.Ordinal) &&
                Math.Abs((e.StartedAt - match.StartedAt).TotalMinutes) < 10);
            if (duplicate)
            {
                continue;
            }

            Match toStore = match;
            if (deckSourceId is not null)
            {
                // Deck slots are resolved against the decks loaded once before the loop; a slot ID
                // with no matching deck stores the match without a deck.
                var deck = decks.FirstOrDefault(d => d.SourceId == deckSourceId);
                if (deck is not null)
                {
                    toStore = match with { DeckLocalId = deck.LocalId };
                }
            }

            await _matchStore.AddAsync(toStore);
            imported++;

            if (CanUpload)
            {
                try
                {
                    var result = await _api.UploadMatchAsync(toStore);
                    if (result.Accepted)
                    {
                        await _matchStore.MarkUploadedAsync(toStore.LocalId, result.RemoteId);
                    }
                }
                catch
                {
                    /* picked up by the next flush */
                }
            }
        }

        if (imported > 0)
        {
            // Pluralises the count: 1 gives "Recovered 1 match", 3 gives "Recovered 3 matches".
            _toasts.Show($"Recovered {imported} match{(imported == 1 ? "" : "es")}",
                "Played while the companion was closed — now in your history.",
                ToastKind.Success);
            RaiseChanged();
        }
    }

    /// <summary>Reads pack progress and opens from the game, keeping stats current.</summary>
    public async Task CapturePacksAsync(bool silent)
    {
        IGameModule? module = _catalog.Module(_state.CurrentGame);
        if (module?.Packs is null)
        {
            return;
        }

        IReadOnlyList<PackStack>? stacks;
        try
        {
            // A read exception is handled the same way as a null result.
            stacks = await module.Packs.ReadAsync();
        }
        catch
        {
            stacks = null;
        }

        if (stacks is null || stacks.Count == 0)
        {
            if (!silent)
            {
                _toasts.Show("Pack stats not readable", "Open the game, then try again.", ToastKind.Warning);
            }

            return;
        }

        // The store compares the new stacks with what it holds and returns the changes. Each
        // Opened event becomes one toast, such as "Opened 3 × name", even in silent mode.
        IReadOnlyList<PackEvent> events = await _packStore.UpdateAsync(_state.CurrentGame, stacks);
        foreach (PackEvent e in events.Where(e => e.Kind == PackEventKind.Opened))
        {
            _toasts.Show($"Opened {e.Delta} × {e.Name}", "Pack stats updated.", ToastKind.Success);
        }

        if (!silent && events.Count == 0)
        {
            // Totals Opened across all stacks with a thousands separator, for example 1,234.
            _toasts.Show("Pack stats up to date", $"{stacks.Sum(s => s.Opened):N0} packs opened all-time.", ToastKind.Info);
        }

        // Raised on every successful read, even when the store reported no events.
        RaiseChanged();
    }

    /// <summary>Reads the game's own decks and merges them into local storage.</summary>
    public async Task ImportDecksAsync(bool silent)
    {
        IGameModule? module = _catalog.Module(_state.CurrentGame);
        if (module?.Decks is null)
        {
            // Games that tell us nothing useful stay quiet — no toast, no crash.
            return;
        }

        IReadOnlyList<Deck> gameDecks;
        try
        {
            // A failed read is treated as finding no decks.
            gameDecks = await module.Decks.ReadFromGameAsync();
        }
        catch
        {
            gameDecks = Array.Empty<Deck>();
        }

        if (gameDecks.Count == 0)
        {
            if (!silent)
            {
                _toasts.Show("No decks found", "Open Hearthstone and visit your collection, then try again.",
                    ToastKind.Warning);
            }

            return;
        }

        IReadOnlyList<Deck> stored = await _deckStore.GetAllAsync(_state.CurrentGame);
        // Indexes stored decks by slot ID; when two share a slot, only the first is matched.
        Dictionary<string, Deck> bySource = stored.Where(d => d.SourceId != null)
            .GroupBy(d => d.SourceId!)
            .ToDictionary(g => g.Key, g => g.First());

        int added = 0, updated = 0;
        foreach (Deck gd in gameDecks)
        {
            if (gd.SourceId != null && bySource.TryGetValue(gd.SourceId, out Deck? existing))
            {
                // The slot still exists. But its cards changing doesn't mean it's
                // the same deck — the player may have just overwritten it with a
                // brand-new list. Old match history stays attached to the slot and
                // would otherwise be credited with games this deck never played.
                if (SameCards(existing.Cards, gd.Cards))
                {
                    // Same cards means the same deck, so it keeps its LocalId, cards and match
                    // history while the name, class, format and code are refreshed.
                    await _deckStore.UpsertAsync(existing with
                    {
                        Name = gd.Name,
                        ClassId = gd.ClassId,
                        Format = gd.Format,
                        Code = gd.Code,
                        UpdatedAt = DateTimeOffset.UtcNow
                    });
                    updated++;
                }
                else
                {
                    // Detaches the old deck from the slot before storing the game's deck. The old
                    // record keeps its LocalId and matches, and later lookups by slot ID resolve
                    // to the new deck.
                    await _deckStore.UpsertAsync(existing with { SourceId = null });
                    await _deckStore.UpsertAsync(gd);
                    added++;
                }
            }
            else
            {
                await _deckStore.UpsertAsync(gd);
                added++;
            }
        }

        if (added + updated > 0)
        {
            RaiseChanged();
        }

        // The summary toast appears even when nothing was added or updated, for example "0 new · 0
        // updated."
        if (!silent)
        {
            _toasts.Show("Decks imported from Hearthstone", $"{added} new · {updated} updated.", ToastKind.Success);
        }
    }

    /// <summary>True if two card lists hold the same cards and counts, regardless of order.</summary>
    private static bool SameCards(IReadOnlyList<DeckCard> a, IReadOnlyList<DeckCard> b)
    {
        // Compares entry counts first, so the same cards split across a different number of
        // entries count as different lists.
        if (a.Count != b.Count)
        {
            return false;
        }

        // Sums the copies per card in a. For a = [X×2, Y×1] and b = [Y×1, X×2], the counts go from
        // {X:2, Y:1} to {X:0, Y:0}, giving true.
        var counts = a.GroupBy(c => c.CardId).ToDictionary(g => g.Key, g => g.Sum(c => c.Count));
        foreach (DeckCard c in b)
        {
            // A card in b that a lacks fails the comparison immediately.
            if (!counts.TryGetValue(c.CardId, out int n))
            {
                return false;
            }

            counts[c.CardId] = n - c.Count;
        }

        return counts.Values.All(v => v == 0);
    }

    private async Task FlushPendingAsync()
    {
        if (!this.CanUpload)
        {
            return;
        }

        try
        {
            // Uploads run one at a time; one exception ends the whole flush, leaving the remaining
            // matches and the collection for the next attempt.
            IReadOnlyList<Match> pending = await this._matchStore.GetPendingUploadAsync().ConfigureAwait(true);
            foreach (Match match in pending)
            {
                UploadResult result = await this._api.UploadMatchAsync(match).ConfigureAwait(true);
                if (result.Accepted)
                {
                    await this._matchStore.MarkUploadedAsync(match.LocalId, result.RemoteId).ConfigureAwait(true);
                }
            }

            // Re-uploads the newest stored snapshot for the current game whether or not it was
            // uploaded before.
            CollectionSnapshot? latest = await this._collectionStore.GetLatestAsync(this._state.CurrentGame).ConfigureAwait(true);
            if (latest != null)
            {
                await this._api.UploadCollectionAsync(latest).ConfigureAwait(true);
            }
        }
        catch
        {
            // Stays pending; retried next time we go online.
        }
    }

    private void EnsureMatchLogging()
    {
        try
        {
            // Only runs when a Hearthstone module is registered.
            if (this._catalog.Module(GameId.Hearthstone) is null)
            {
                return;
            }

            if (LogConfigInstaller.IsInstalled())
            {
                return;
            }

            // The toast appears only when Install reports success; a false return stays silent.
            if (LogConfigInstaller.Install())
            {
                this._toasts.Show(
                    "Match tracking enabled",
                    "Restart Hearthstone for it to start capturing games.",
                    ToastKind.Info);
            }
        }
        catch
        {
            // Local file tweak; never let it disrupt startup.
        }
    }

    private void UpdatePresenceFromCurrent()
    {
        IGameModule? module = _catalog.Module(_state.CurrentGame);
        if (module != null)
        {
            _state.Presence = module.Presence.Current;
            _lastPresence = module.Presence.Current;
        }
    }

    private void RaiseChanged() => Dispatch(() => Changed?.Invoke());

    /// <summary>
    /// Runs inline when there is no WPF application or the caller is already on the UI thread.
    /// Otherwise it blocks on Invoke until the action has run on the dispatcher.
    /// </summary>
    private static void Dispatch(Action action)
    {
        System.Windows.Threading.Dispatcher? d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess())
        {
            action();
        }
        else
        {
            d.Invoke(action);
        }
    }

    private static void Dispatch(Func<Task> action)
    {
        System.Windows.Threading.Dispatcher? d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess())
        {
            _ = action();
        }
        else
        {
            // Invoke returns once the async lambda yields its task, not when that task completes;
            // the task is discarded.
            _ = d.Invoke(() => action());
        }
    }
}
