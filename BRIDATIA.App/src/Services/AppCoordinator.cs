using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using BRIDATIA.App.Platform;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.Services;

/// <summary>
/// The app's intelligence layer. Watches whichever game module is current,
/// reacts to presence and match events, reads collections, imports decks,
/// records matches into local storage, and feeds confirmed results through
/// the upload queue when the user has it switched on. This is the one place
/// that owns end-to-end orchestration — pages and game modules stay ignorant
/// of each other.
/// </summary>
public sealed class AppCoordinator
{
    private readonly GameCatalog _catalog;
    private readonly IMatchStore _matchStore;
    private readonly ICollectionStore _collectionStore;
    private readonly IDeckStore _deckStore;
    private readonly IPackStore _packStore;
    private readonly IDeckStatsService _deckStats;
    private readonly UploadQueue _queue;
    private readonly MatchAttestor _attestor;
    private readonly BRIDATIA.Api.IGameFeedClient _gameFeed;
    private readonly AuthState _auth;
    private readonly AppState _state;
    private readonly Preferences _prefs;
    private readonly Toasts _toasts;
    private readonly Dictionary<GameId, GamePresence> _lastPresence = new();
    private bool _wired;
    private Timer? _liveTimer;

    public AppCoordinator(GameCatalog catalog, IMatchStore matchStore,
        ICollectionStore collectionStore, IDeckStore deckStore, IPackStore packStore, IDeckStatsService deckStats, UploadQueue queue, MatchAttestor attestor, BRIDATIA.Api.IGameFeedClient gameFeed, AuthState auth, AppState state,
        Preferences prefs, Toasts toasts)
    {
        _catalog = catalog;
        _matchStore = matchStore;
        _collectionStore = collectionStore;
        _deckStore = deckStore;
        _packStore = packStore;
        _deckStats = deckStats;
        _queue = queue;
        _attestor = attestor;
        _gameFeed = gameFeed;
        _auth = auth;
        _state = state;
        _prefs = prefs;
        _toasts = toasts;
    }

    public event Action? Changed;

    private bool CanUpload => _prefs.UploadsEnabled && _auth.IsAuthenticated;

    public async Task StartAsync()
    {
        // Only the auth and preference subscriptions are guarded. StopAsync never removes them, so
        // they stay wired across restarts.
        if (!_wired)
        {
            _auth.PropertyChanged += OnAuthOrPrefChanged;
            _prefs.PropertyChanged += OnAuthOrPrefChanged;
            _wired = true;
        }

        // All three modules expose the same presence and match seams, so
        // every game is watched from the start — games the user doesn't
        // own simply never report becoming present.
        foreach (var module in _catalog.Modules)
        {
            module.Presence.PresenceChanged += OnPresenceChanged;
            if (module.Matches is not null)
                module.Matches.MatchCompleted += OnMatchCompleted;

            try { await module.InitializeAsync(); } catch { /* a module that couldn't arm must not
                take down the whole app on startup — its page shows the fallback state */ }
        }

        UpdatePresenceFromCurrent();
        EnsureMatchLogging();
        RaiseChanged();

        // Best-effort: pull in whatever is already on disk so a freshly opened
        // app still reflects current state without waiting for the flip.
        _ = CaptureCollectionAsync(silent: true);
        _ = ImportDecksAsync(silent: true);
        // Also pull in any packs opened while the app was closed.
        _ = CapturePacksAsync(silent: true);
        _ = CatchUpMissedMatchesAsync();
        _ = FlushPendingAsync();

        // Watch for newly opened packs while the game is on screen.
        _liveTimer ??= new Timer(_ =>
        {
            if (_state.Presence is GamePresence.Running
                                or GamePresence.InMatch)
                _ = CapturePacksAsync(silent: true);
        }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }



    public async Task StopAsync()
    {
        // The timer is disposed before modules shut down, so no new pack capture starts against a
        // module that is closing.
        _liveTimer?.Dispose(); _liveTimer = null;
        foreach (var module in _catalog.Modules)
        {
            module.Presence.PresenceChanged -= OnPresenceChanged;
            if (module.Matches is not null)
                module.Matches.MatchCompleted -= OnMatchCompleted;

            // Errors are swallowed so the remaining modules still get shut down.
            try { await module.ShutdownAsync(); } catch { }
        }
    }

    // ── Event handling ───────────────────────────────────────────────────────

    private void OnPresenceChanged(object? sender, PresenceChangedEventArgs e) => Dispatch(() =>
    {
        if (e.Game == _state.CurrentGame)
            _state.Presence = e.Presence;

        var isPresent = e.Presence is GamePresence.Running or GamePresence.InMatch;
        // A game never seen before counts as gone, so its first present report is treated as a
        // launch. Only gone-to-present edges trigger capture; menu-to-match changes do not.
        var wasGone = !_lastPresence.TryGetValue(e.Game, out var before)
                      || before is GamePresence.Installed or GamePresence.NotInstalled;
        // Recorded for every game, not just the current one, so a game that was already running
        // doesn't look freshly launched when it becomes current.
        _lastPresence[e.Game] = e.Presence;

        if (e.Game == _state.CurrentGame && wasGone && isPresent)
        {
            _ = CaptureCollectionAsync(silent: true);
            _ = ImportDecksAsync(silent: true);
            _ = CapturePacksAsync(silent: true);   // new packs may have been opened
        }
    });

    private void OnMatchCompleted(object? sender, MatchCompletedEventArgs e) =>
        Dispatch(async () =>
        {
            var match = e.Match;

            // A game module that can see which deck the player just played
            // answers who the deck is. The Hearthstone live tracker asks
            // during the match and hands back the source id of the deck
            // active in the deck manager at the time — which is what stops
            // every match being filed under whatever deck was last edited.
            if (match.DeckLocalId is null)
            {
                var module = _catalog.Module(match.Game);
                var sourceId = module?.LiveTracker?.ActiveDeckSourceId;
                if (!string.IsNullOrEmpty(sourceId))
                {
                    var decks = await _deckStore.GetAllAsync(match.Game);
                    // If no stored deck has this source id, the match stays without a deck. If
                    // several do, the first one wins.
                    var played = decks.FirstOrDefault(d => d.SourceId == sourceId);
                    // A deck pasted from a code has no source id yet: the one holding the queued
                    // deck's cards is it, and takes the game's deck id. Encode sorts, so equal card
                    // lists encode alike.
                    if (played is null && module!.LiveTracker is HearthstoneLiveTracker { DeckWatcher.Current: { } queued }
                        && queued.DeckId == sourceId)
                    {
                        var cards = Deckstring.Encode(0, [], queued.Deck.Cards);
                        played = decks.FirstOrDefault(d => d.SourceId is null
                            && Deckstring.TryDecode(d.Code, out var own) && Deckstring.Encode(0, [], own.Cards) == cards);
                        if (played is not null)
                            await _deckStore.UpsertAsync(played with { SourceId = sourceId });
                    }
                    if (played is not null)
                        match = match with { DeckLocalId = played.LocalId };
                }
            }

            // Sign whatever we ended up with. Signing before the match reaches
            // the store means the sealed bytes on disk are the sealed bytes
            // that get uploaded — there's no second copy that could drift.
            match = await _attestor.SignAsync(match);

            await _matchStore.AddAsync(match);

            // A tie, or any other outcome that is not a win or a loss, is toasted as a plain
            // "Match".
            var verb = match.Outcome == MatchOutcome.Win ? "Victory" :
                       match.Outcome == MatchOutcome.Loss ? "Defeat" : "Match";
            _toasts.Show($"{verb} tracked",
                $"vs {HearthstoneClasses.Display(match.Opponent.ClassId)} · {match.Turns} turns",
                match.Outcome == MatchOutcome.Win ? ToastKind.Success : ToastKind.Info);

            if (CanUpload)
            {
                await _queue.EnqueueMatchAsync(match);

                // Re-send the deck's published stats alongside the match, so
                // a played match visibly moves that deck's winrate without
                // waiting for its next manual snapshot.
                var playedDeckId = match.DeckLocalId;
                if (playedDeckId is not null)
                {
                    var deck = await _deckStore.GetAsync(playedDeckId);
                    // Stats are re-sent only when the deck is both published and set to share its
                    // winrate.
                    if (deck is not null && deck.Published && deck.ShareWinrate)
                    {
                        var stats = await _deckStats.ComputeAsync(deck.LocalId);
                        await _queue.EnqueueDeckStatsAsync(deck.Game, deck.LocalId, stats);
                    }
                }

                // A single flush covers the match and the deck stats together.
                _queue.TriggerFlush();
            }
            // Feed sharing is independent of upload queue — a match without
            // a resolved deck still reports as long as both toggles allow.
            if (_prefs.FeedSharingEnabled && match.Mode != GameMode.Practice &&
                match.Outcome is MatchOutcome.Win or MatchOutcome.Loss or MatchOutcome.Tie)
            {
                var username = _auth.Account?.Username;
                var entry = new BRIDATIA.Api.GameFeedEntry
                {
                    Game = match.Game.Value,
                    Player = _prefs.FeedShareAnonymously || string.IsNullOrEmpty(username) ? null : username,
                    PlayerClass = match.Player.ClassId.ToUpperInvariant(),
                    OpponentClass = match.Opponent.ClassId.ToUpperInvariant(),
                    Winner = match.Outcome switch
                    {
                        MatchOutcome.Win => "player",
                        MatchOutcome.Loss => "opponent",
                        _ => "tie"
                    },
                    At = match.EndedAt,
                };
                // Fire-and-forget — a lost feed event is purely cosmetic,
                // but it shouldn't block anything or surface as an error.
                _ = _gameFeed.SubmitAsync(entry);
            }

            RaiseChanged();
        });

    private void OnAuthOrPrefChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Signing in, or switching uploads on, is the second point at which
        // previously-saved matches become shareable.
        if (e.PropertyName is nameof(AuthState.Account) or nameof(Preferences.UploadsEnabled))
            _ = FlushPendingAsync();
    }

    // ── Capture ──────────────────────────────────────────────────────────────

    /// <summary>Manual refresh — the user asked for the current state.</summary>
    public Task SyncCollectionAsync() => CaptureCollectionAsync(silent: false);

    public async Task CaptureCollectionAsync(bool silent)
    {
        var module = _catalog.Module(_state.CurrentGame);
        if (module?.Collection is null)
            return;

        _state.IsSyncing = true;
        try
        {
            var snapshot = await module.Collection.ReadAsync();
            if (snapshot is null)
            {
                if (!silent) _toasts.Show("Collection not readable",
                    "Open the game to your collection, then try again.", ToastKind.Warning);
                return;
            }

            var previous = await _collectionStore.GetLatestAsync(snapshot.Game);
            // With no earlier snapshot, previous?.ContentHash is null, so a first reading counts
            // as changed (unless its own hash is null too).
            var changed = previous?.ContentHash != snapshot.ContentHash;

            if (changed)
            {
                await _collectionStore.SaveAsync(snapshot);
                RaiseChanged();
            }

            // An unchanged collection is still uploaded while uploads are on.
            if (CanUpload)
            {
                await _queue.EnqueueCollectionAsync(snapshot);
                _queue.TriggerFlush();
                if (!silent)
                    _toasts.Show("Collection synced",
                        $"{snapshot.UniqueCardsOwned} cards uploading to IxneLor.", ToastKind.Success);
            }
            else if (!silent)
            {
                _toasts.Show(changed ? "Collection saved on this device" : "Collection up to date",
                    _auth.IsAuthenticated
                        ? "Uploads are off — your data stays local."
                        : "Sign in to sync it to IxneLor.",
                    ToastKind.Info);
            }

            // This is local time in the current culture's short format. It is not set when the
            // snapshot was unreadable, because that path returns first; the finally block still
            // clears IsSyncing.
            _state.LastSync = DateTime.Now.ToString("t");
        }
        catch (Exception ex)
        {
            if (!silent) _toasts.Show("Sync failed", ex.Message, ToastKind.Warning);
        }
        finally
        {
            _state.IsSyncing = false;
        }
    }

    /// <summary>
    /// Recovers matches played while the companion wasn't running, as reported
    /// by the current game module's catch-up scan over the last seven days.
    ///
    /// Duplicates against matches already captured live are screened out by
    /// reading back what's already there: same result, same turn count and
    /// same opponent within ten minutes is overwhelmingly the same game rather
    /// than two coincidentally identical ones.
    /// </summary>
    public async Task CatchUpMissedMatchesAsync()
    {
        var module = _catalog.Module(_state.CurrentGame);
        if (module?.MatchCatchUp is null)
            return;

        IReadOnlyList<RecoveredMatch> recovered;
        try
        {
            // Only the last seven days are scanned.
            recovered = await module.MatchCatchUp.ScanAsync(DateTimeOffset.Now.AddDays(-7));
        }
        catch { return; }   // best-effort, like every other scan

        if (recovered.Count == 0)
            return;

        // Duplicates are screened only against what GetRecentAsync returns for a limit of 500.
        var existing = await _matchStore.GetRecentAsync(_state.CurrentGame, 500);
        var decks = await _deckStore.GetAllAsync(_state.CurrentGame);
        var imported = 0;

        foreach (var (match, deckSourceId) in recovered.Select(r => (r.Match, r.DeckSourceId)))
        {
            var duplicate = existing.Any(e =>
                e.Outcome == match.Outcome
                && e.Turns == match.Turns
                && string.Equals(e.Opponent.Name, match.Opponent.Name, StringComparison.Ordinal)
                && Math.Abs((e.StartedAt - match.StartedAt).TotalMinutes) < 10);
            if (duplicate)
                continue;

            var toStore = match;
            if (deckSourceId is not null && decks.FirstOrDefault(d => d.SourceId == deckSourceId) is { } deck)
                toStore = match with { DeckLocalId = deck.LocalId };

            toStore = await _attestor.SignAsync(toStore);
            await _matchStore.AddAsync(toStore);
            imported++;
            if (CanUpload)
                await _queue.EnqueueMatchAsync(toStore);
        }

        // One flush after the loop, sent even when every recovered match was a duplicate.
        if (CanUpload)
            _queue.TriggerFlush();

        if (imported > 0)
        {
            // 1 gives "Recovered 1 match"; 3 gives "Recovered 3 matches".
            _toasts.Show($"Recovered {imported} match{(imported == 1 ? "" : "es")}",
                "Played while the companion was closed — now in your history.",
                ToastKind.Success);
            RaiseChanged();
        }
    }

    /// <summary>"Booster Opener" analogue: read every pack stack the game
    /// knows about, fold those openings into local pack-event history, upload
    /// the current state, and toast each newly observed opening. Wired off the
    /// same triggers as collection sync (presence edges + manual sync) plus a
    /// slow live timer while the game sits open in the menu or in a match.</summary>
    public async Task CapturePacksAsync(bool silent)
    {
        var module = _catalog.Module(_state.CurrentGame);
        if (module?.Packs is null)
            return;

        IReadOnlyList<PackStack>? stacks;
        // A read failure is handled the same way as an empty reading.
        try { stacks = await module.Packs.ReadAsync(); }
        catch { stacks = null; }

        if (stacks is null || stacks.Count == 0)
        {
            if (!silent)
                _toasts.Show("Pack stats not readable",
                    "Open the game, then try again.", ToastKind.Warning);
            return;
        }

        // The store compares the reading with its saved history and returns only the differences.
        var events = await _packStore.UpdateAsync(_state.CurrentGame, stacks);

        // Each opening is toasted even on silent runs, because it is new information.
        foreach (var opened in events.Where(e => e.Kind == PackEventKind.Opened))
            _toasts.Show($"Opened {opened.Delta} × {opened.Name}", "Pack stats updated.", ToastKind.Success);

        if (!silent && events.Count == 0)
        {
            // N0 groups digits by culture, for example 1234 shows as "1,234".
            var total = stacks.Sum(s => s.Opened);
            _toasts.Show("Pack stats up to date",
                $"{total:N0} packs opened all-time.", ToastKind.Info);
        }

        if (CanUpload)
        {
            // Upload the full reading whenever the count moved — or on an
            // explicit sync — so a reopened app re-establishes the baseline.
            if (events.Count > 0 || !silent)
            {
                await _queue.EnqueuePacksAsync(_state.CurrentGame, stacks);
                _queue.TriggerFlush();
            }
        }

        RaiseChanged();
    }

    /// <summary>Pulls the user's existing decks out of the game and merges them in.</summary>
    public async Task ImportDecksAsync(bool silent)
    {
        var module = _catalog.Module(_state.CurrentGame);
        if (module?.Decks is null)
            return;

        IReadOnlyList<Deck> gameDecks;
        // A read failure counts as finding no decks, and a silent import never warns.
        try { gameDecks = await module.Decks.ReadFromGameAsync(); }
        catch { gameDecks = Array.Empty<Deck>(); }

        if (gameDecks.Count == 0)
        {
            if (!silent) _toasts.Show("No decks found",
                "Open Hearthstone and visit your collection, then try again.", ToastKind.Warning);
            return;
        }

        var existing = await _deckStore.GetAllAsync(_state.CurrentGame);
        // Grouping first keeps ToDictionary from throwing when several local decks share a source
        // id; the first one is kept.
        var bySource = existing.Where(d => d.SourceId is not null)
                               .GroupBy(d => d.SourceId!).ToDictionary(g => g.Key, g => g.First());

        int added = 0, updated = 0;
        foreach (var gd in gameDecks)
        {
            // A game deck without a source id can't be matched, so it is always upserted as its
            // own deck.
            if (gd.SourceId is not null && bySource.TryGetValue(gd.SourceId, out var local))
            {
                if (SameCards(local.Cards, gd.Cards))
                {
                    // Same physical deck — refresh its display-only fields so
                    // a rename or re-tune is recognised as the same thing
                    // rather than spawning a duplicate.
                    await _deckStore.UpsertAsync(local with
                    {
                        Name = gd.Name,
                        ClassId = gd.ClassId,
                        Format = gd.Format,
                        Code = gd.Code,
                        UpdatedAt = DateTimeOffset.UtcNow,
                    });
                    updated++;
                }
                else
                {
                    // The deck was rebuilt — same source id, different cards.
                    // Don't overwrite local's cards in place. Instead: release
                    // local's claim on the source id (preserving its history,
                    // winrate, and shares) and import the game's current build
                    // as its own fresh deck with the source id intact.
                    await _deckStore.UpsertAsync(local with { SourceId = null });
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
            RaiseChanged();

        if (!silent)
            _toasts.Show("Decks imported from Hearthstone", $"{added} new · {updated} updated.", ToastKind.Success);
    }

    /// <summary>
    /// Compares decks as multisets of card counts, ignoring order. Entry counts must match first.
    /// Example: [X×2, Y×1] equals [Y×1, X×2].
    /// </summary>
    private static bool SameCards(IReadOnlyList<DeckCard> a, IReadOnlyList<DeckCard> b)
    {
        if (a.Count != b.Count) return false;
        var left = a.GroupBy(c => c.CardId).ToDictionary(g => g.Key, g => g.Sum(c => c.Count));
        foreach (var card in b)
        {
            if (!left.TryGetValue(card.CardId, out var have)) return false;
            // Extra copies in b drive the tally negative, and an unmatched card returns early, so
            // both read as different.
            left[card.CardId] = have - card.Count;
        }
        return left.Values.All(v => v == 0);
    }

    // ── Upload ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Sends everything to the server that should be there but isn't:
    /// matches, and the current collection. Collection isn't gated on
    /// whether there's something new to upload; the server takes the latest
    /// snapshot as <em>the</em> state, so a new sign-in on a device that
    /// already has a collection still establishes its own baseline rather
    /// than silently leaving the account empty.
    /// </summary>
    private async Task FlushPendingAsync()
    {
        // Without sign-in and uploads on, nothing is read or queued.
        if (!CanUpload)
            return;

        try
        {
            var pending = await _matchStore.GetPendingUploadAsync();
            foreach (var match in pending)
            {
                // Anything stored before attestation shipped has no seal.
                // Sign at enqueue time instead, and store the sealed copy
                // whenever signing produced a new one.
                var signed = await _attestor.SignAsync(match);
                if (!ReferenceEquals(signed, match))
                    await _matchStore.AddAsync(signed);

                await _queue.EnqueueMatchAsync(signed);
            }

            // Only the current game's collection is re-sent.
            var snapshot = await _collectionStore.GetLatestAsync(_state.CurrentGame);
            if (snapshot is not null)
                await _queue.EnqueueCollectionAsync(snapshot);

            _queue.TriggerFlush();
        }
        catch
        {
            // Best-effort: nothing here is worth surfacing, and the next
            // presence edge or manual sync gets another try either way.
        }
    }

    // ── Setup ────────────────────────────────────────────────────────────────

    private void EnsureMatchLogging()
    {
        try
        {
            // This only applies when the Hearthstone module exists. Failures are swallowed, and
            // the toast appears only when a fresh install succeeds.
            if (_catalog.Module(GameId.Hearthstone) is null)
                return;
            if (LogConfigInstaller.IsInstalled())
                return;
            if (LogConfigInstaller.Install())
                _toasts.Show("Match tracking enabled",
                    "Restart Hearthstone for it to start capturing games.", ToastKind.Info);
        }
        catch
        {
        }
    }

    private void UpdatePresenceFromCurrent()
    {
        var module = _catalog.Module(_state.CurrentGame);
        if (module is not null)
        {
            // Seeds the edge tracker with the real state. If the game is already open at startup,
            // its first event is not mistaken for a launch; StartAsync's own captures cover that
            // case.
            _state.Presence = module.Presence.Current;
            _lastPresence[module.Descriptor.Id] = module.Presence.Current;
        }
    }

    public void RefreshPresence() => Dispatch(() =>
    {
        UpdatePresenceFromCurrent();
    });

    private void RaiseChanged() => Dispatch(() => Changed?.Invoke());

    /// <summary>
    /// Runs the action inline when already on the UI thread. Otherwise it blocks the calling thread
    /// (a module event or timer thread) until the UI thread has run it, so state writes and Changed
    /// handlers always happen on the UI thread.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = PlatformServices.Dispatcher;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(() => { action(); return true; }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The returned Task is discarded. Dispatch returns once the async lambda reaches its first
    /// pending await, and any exception thrown after that is not observed here.
    /// </summary>
    private static void Dispatch(Func<Task> action) => Dispatch(() => { _ = action(); });
}
