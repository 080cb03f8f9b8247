/*
 * Shows the decks stored for the current game as rows with computed stats, and lets the user
 * import, copy, publish, unpublish, change the visibility of, open and delete them. Each command
 * that changes a deck first writes the new record to the local deck store. If the change affects
 * the remote copy, it then queues a remote operation and triggers a flush. Most commands finish by
 * calling ActivateAsync, which rebuilds the whole row list from the store. After each rebuild, the
 * public URL and verified flag of published rows are filled in from the API in the background.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Platform;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

/// <summary>Decks — imported decks for the active game, with stats.</summary>
public sealed partial class DecksViewModel : PageViewModel
{
    private readonly GameCatalog _catalog;
    private readonly IDeckStore _store;
    private readonly IDeckStatsService _statsService;
    private readonly IIxneLorApi _api;
    private readonly UploadQueue _queue;
    private readonly AuthState _auth;
    private readonly AppCoordinator _coordinator;
    private readonly Toasts _toasts;

    /// <summary>
    /// Only stores the injected services and creates the empty row collection, which the commands
    /// below clear, refill and trim in place.
    /// </summary>
    public DecksViewModel(AppState state, GameCatalog catalog, IDeckStore store, IDeckStatsService statsService, IIxneLorApi api, UploadQueue queue, AuthState auth, AppCoordinator coordinator, Toasts toasts)
    {
        _catalog = catalog;
        _store = store;
        _statsService = statsService;
        _api = api;
        _queue = queue;
        _auth = auth;
        _coordinator = coordinator;
        _toasts = toasts;
        State = state;
        Decks = new ObservableCollection<DeckRowViewModel>();
    }

    public AppState State { get; }
    public ObservableCollection<DeckRowViewModel> Decks { get; }

    /// <summary>
    /// After the coordinator's import (called with false) completes, the list is reloaded so newly
    /// imported decks appear.
    /// </summary>
    [RelayCommand]
    private async Task ImportFromGame()
    {
        await _coordinator.ImportDecksAsync(false);
        await ActivateAsync();
    }

    /// <summary>
    /// Rebuilds the list from scratch on each call, with one stats computation per deck run one
    /// after another, so the cost grows with the deck count.
    /// </summary>
    public override async Task ActivateAsync() => await RunAsync(async () =>
    {
        Decks.Clear();
        var module = _catalog.Module(State.CurrentGame);
        // The current game's decks from the store, each with its stats and its cards resolved by
        // the game's module (raw card ids when there is no module).
        foreach (var deck in await _store.GetAllAsync(State.CurrentGame))
        {
            var stats = await _statsService.ComputeAsync(deck.LocalId);
            Decks.Add(new DeckRowViewModel(deck, stats, module is null ? null : module.ResolveCard));
        }
        // Set only after the loop, so an empty store yields IsEmpty true and zero rows.
        IsEmpty = Decks.Count == 0;

        // Pull the remote public url + verified flag.
        _ = LoadRemoteInfoAsync(Decks.Where(r => r.IsPublished).ToList());
    });

    /// <summary>
    /// Started without being awaited, so rows appear before remote info arrives. Rows are queried
    /// one at a time, and a null reply leaves that row unchanged. Property writes are marshalled to
    /// the UI thread because this continues after activation has returned.
    /// </summary>
    private async Task LoadRemoteInfoAsync(IReadOnlyList<DeckRowViewModel> published)
    {
        foreach (var row in published)
        {
            var info = await _api.GetDeckInfoAsync(row.Deck.LocalId);
            if (info is null) continue;
            await UiThread.InvokeAsync(() =>
            {
                // A deck the API reports as private gets a null URL, which makes OpenOnSite do
                // nothing for it.
                row.PublicUrl = info.Public ? info.Url : null;
                row.RemoteVerified = info.Verified;
            });
        }
    }

    /// <summary>Copies the stored deck code, falling back to re-encoding the parsed cards.</summary>
    [RelayCommand]
    private async Task CopyCode(DeckRowViewModel row)
    {
        // The stored code wins. Only when it is null does the game module re-encode the deck, and
        // a missing module or deck support also yields null and hits the warning below.
        var code = row.Deck.Code
            ?? _catalog.Module(State.CurrentGame)?.Decks?.ExportCode(row.Deck);
        if (string.IsNullOrEmpty(code))
        {
            _toasts.Show("No deck code", "This deck has no cards to encode.", ToastKind.Warning);
            return;
        }
        // Any clipboard exception becomes a warning toast, and no success toast is shown.
        try { await PlatformServices.Clipboard.SetTextAsync(code); }
        catch
        {
            _toasts.Show("Couldn't copy the deck code", "The clipboard is busy. Try again.", ToastKind.Warning);
            return;
        }
        _toasts.Show("Deck code copied", row.Name, ToastKind.Success);
    }

    [RelayCommand]
    private async Task ImportFromClipboard()
    {
        var module = _catalog.Module(State.CurrentGame);
        // Games whose module has no deck support make this command a silent no-op.
        if (module?.Decks is null) return;
        string text;
        // A null result or a clipboard exception are both treated as empty text, so they get the
        // same warning.
        try { text = await PlatformServices.Clipboard.GetTextAsync() ?? ""; } catch { text = ""; }
        if (string.IsNullOrWhiteSpace(text))
        {
            _toasts.Show("Nothing to import", "Copy a deck code in-game first, then hit Import.", ToastKind.Warning);
            return;
        }
        // "Imported Deck" is passed as the name the module may give the parsed deck.
        if (!module.Decks.TryImportCode(text, "Imported Deck", out var deck))
        {
            _toasts.Show("Not a deck code", "That clipboard text isn't a valid deck code.", ToastKind.Warning);
            return;
        }
        await _store.UpsertAsync(deck);
        _toasts.Show("Deck imported", $"{deck.Name} · {deck.CardCount} cards", ToastKind.Success);
        await ActivateAsync();
    }

    [RelayCommand]
    private async Task Publish(DeckRowViewModel row)
    {
        // Only publishing needs a signed-in account, since unpublish, visibility and delete
        // proceed without this check.
        if (!_auth.IsAuthenticated)
        {
            _toasts.Show("Sign in to publish", "Link your IxneLor account first.", ToastKind.Warning);
            return;
        }

        // Publishing also turns on winrate sharing and leaves IsPublic as it was. The updated
        // record is saved locally before it is queued, and it is sent with the row's current
        // stats.
        var updated = row.Deck with { Published = true, ShareWinrate = true, UpdatedAt = DateTimeOffset.UtcNow };
        await _store.UpsertAsync(updated);
        await _queue.EnqueueDeckPublishAsync(updated, row.Stats);
        _queue.TriggerFlush();
        _toasts.Show("Deck published", "Stored on your IxneLor profile — private until you make it public.", ToastKind.Success);
        await ActivateAsync();
    }

    [RelayCommand]
    private async Task Unpublish(DeckRowViewModel row)
    {
        if (!row.Deck.Published) return;
        // Unpublishing also clears IsPublic, so a later publish starts from the deck's IsPublic
        // set to false.
        await _store.UpsertAsync(row.Deck with { Published = false, IsPublic = false, UpdatedAt = DateTimeOffset.UtcNow });
        await _queue.EnqueueDeckDeleteAsync(row.Deck.Game, row.Deck.LocalId);
        _queue.TriggerFlush();
        _toasts.Show("Deck removed from IxneLor", row.Name, ToastKind.Info);
        await ActivateAsync();
    }

    /// <summary>Flips whether a published deck is public or kept private.</summary>
    [RelayCommand]
    private async Task TogglePublic(DeckRowViewModel row)
    {
        if (!row.Deck.Published) return;
        // Example: a published deck with IsPublic false gives makePublic true, which is both saved
        // and queued.
        var makePublic = !row.Deck.IsPublic;
        await _store.UpsertAsync(row.Deck with { IsPublic = makePublic, UpdatedAt = DateTimeOffset.UtcNow });
        await _queue.EnqueueDeckVisibilityAsync(row.Deck.Game, row.Deck.LocalId, makePublic);
        _queue.TriggerFlush();
        _toasts.Show(makePublic ? "Deck set to public" : "Deck set to private", makePublic
            ? "It gets a public page on deckshare.example."
            : "Its public page is hidden (not deleted).", ToastKind.Success);
        await ActivateAsync();
    }

    [RelayCommand]
    private void OpenOnSite(DeckRowViewModel row)
    {
        if (string.IsNullOrEmpty(row.PublicUrl)) return;
        // Launches the URL through the OS shell, and any launch failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.PublicUrl) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private async Task Delete(DeckRowViewModel row)
    {
        // A remote delete is queued only for published decks. The local row is then removed in
        // place without a full reload.
        if (row.Deck.Published)
        {
            await _queue.EnqueueDeckDeleteAsync(row.Deck.Game, row.Deck.LocalId);
            _queue.TriggerFlush();
        }
        await _store.DeleteAsync(row.Deck.LocalId);
        Decks.Remove(row);
        IsEmpty = Decks.Count == 0;
    }

    /// <summary>
    /// The toolkit generates the public IsEmpty property from this field.
    /// </summary>
    [ObservableProperty] private bool _isEmpty;
}
