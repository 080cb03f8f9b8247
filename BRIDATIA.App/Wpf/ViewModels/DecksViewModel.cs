/*
 * Lists the decks saved locally for the game selected in the shared app state, pairs each deck
 * with its stats, and handles copying, importing, publishing, unpublishing and deleting them.
 * ActivateAsync is the one rebuild path: it clears the rows, resolves the current game's module
 * from the catalog, keeps the store's decks whose game id matches, and builds one row per deck.
 * The two imports, a successful unpublish and an accepted publish all call ActivateAsync again, so
 * the rows reflect what the store now holds. Delete removes its row in place instead, and outcomes
 * reach the user as toasts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed partial class DecksViewModel : PageViewModel
{
    private readonly GameCatalog catalog;
    private readonly IDeckStore deckStore;
    private readonly IDeckStatsService statsService;
    private readonly IIxneLorApi api;
    private readonly AuthState auth;
    private readonly AppCoordinator coordinator;
    private readonly Toasts toasts;

    public DecksViewModel(AppState state, GameCatalog catalog, IDeckStore store, IDeckStatsService statsService, IIxneLorApi api, AuthState auth, AppCoordinator coordinator, Toasts toasts)
    {
        this.catalog = catalog;
        this.deckStore = store;
        this.statsService = statsService;
        this.api = api;
        this.auth = auth;
        this.coordinator = coordinator;
        this.toasts = toasts;
        State = state;
        Decks = new ObservableCollection<DeckRowViewModel>();
    }

    public AppState State { get; }
    public ObservableCollection<DeckRowViewModel> Decks { get; }

    [ObservableProperty] private bool _isEmpty;

    [RelayCommand]
    private async Task ImportFromGame()
    {
        // The list is rebuilt from the store afterwards, whatever the coordinator's import
        // changed.
        await coordinator.ImportDecksAsync(silent: false);
        await ActivateAsync();
    }

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            // Rows are cleared before the module lookup, so an unknown current game (null module)
            // ends with no rows shown.
            Decks.Clear();
            var module = catalog.Module(State.CurrentGame);
            if (module is null) return;

            var all = await deckStore.AllAsync();
            // The store returns decks for every game, so they are narrowed to the current module's
            // id here.
            var mine = all.Where(d => d.GameId == module.Id).ToList();

            foreach (var deck in mine)
            {
                // Stats are fetched one deck at a time, in store order. Each row gets the module's
                // card lookup so it can turn card ids into names, costs and rarities.
                var stats = await statsService.StatsForDeckAsync(deck.LocalId);
                Decks.Add(new DeckRowViewModel(deck, stats, module.Cards.Find));
            }
            IsEmpty = Decks.Count == 0;
        });
    }

    [RelayCommand]
    private void CopyCode(DeckRowViewModel row)
    {
        // A stored code is used first. Otherwise the current game's deck service encodes the deck,
        // and a missing module or deck service leaves the code null, which takes the warning
        // branch below.
        var code = row.Deck.Code ?? catalog.Module(State.CurrentGame)?.Decks?.ExportCode(row.Deck);
        if (string.IsNullOrEmpty(code))
        {
            toasts.Show("No deck code", "This deck has no cards to encode.", ToastKind.Warning);
            return;
        }
        // A clipboard failure shows instead of the success toast.
        try { System.Windows.Clipboard.SetText(code); }
        catch
        {
            toasts.Show("Couldn't copy the deck code", "The clipboard is busy. Try again.", ToastKind.Warning);
            return;
        }
        toasts.Show("Deck code copied", row.Name, ToastKind.Success);
    }

    [RelayCommand]
    private async Task ImportFromClipboard()
    {
        var deckService = catalog.Module(State.CurrentGame)?.Decks;
        if (deckService is null) return;
        string text = "";
        // A failed clipboard read leaves text empty, so the user gets the "Nothing to import"
        // warning rather than an exception.
        try { text = System.Windows.Clipboard.GetText(); } catch { }
        if (string.IsNullOrWhiteSpace(text))
        {
            toasts.Show("Nothing to import", "Copy a deck code in-game first, then hit Import.", ToastKind.Warning);
            return;
        }

        // "Imported Deck" is passed to the deck service as a name. If the text doesn't parse,
        // nothing is stored.
        if (!deckService.TryImportCode(text, "Imported Deck", out var deck))
        {
            toasts.Show("Not a deck code", "That clipboard text isn't a valid deck code.", ToastKind.Warning);
            return;
        }
        // deck is non-null here because TryImportCode returned true.
        await deckStore.UpsertAsync(deck!);

        toasts.Show("Deck imported", $"{deck!.Name} · {deck.CardCount} cards", ToastKind.Success);
        await ActivateAsync();
    }

    [RelayCommand]
    private async Task Publish(DeckRowViewModel row)
    {
        // Publishing needs a signed-in account, and the API is not called without one.
        if (!auth.IsAuthenticated)
        {
            toasts.Show("Sign in to publish", "Link your IxneLor account first.", ToastKind.Warning);
            return;
        }
        try
        {
            var result = await api.PublishDeckAsync(row.Deck, row.Stats);
            // A rejected result, or one with no remote id, does nothing and shows no toast. Only
            // an accepted publish that has an id stores the remote link, switches on winrate
            // sharing and refreshes the list.
            if (result.Accepted && result.RemoteId is { } remoteId)
            {
                await deckStore.UpsertAsync(row.Deck with { RemoteId = remoteId, ShareWinrate = true });
                toasts.Show("Deck published", result.Message, ToastKind.Success);
                await ActivateAsync();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the API call or the store write show as a warning with their
            // message, and the list is not refreshed.
            toasts.Show("Publish failed", ex.Message, ToastKind.Warning);
        }
    }

    [RelayCommand]
    private async Task Unpublish(DeckRowViewModel row)
    {
        // A deck that was never published has no remote id and is skipped without a toast.
        if (row.Deck.RemoteId is null) return;
        // A failed remote withdrawal keeps the local link, so the deck still shows as published.
        try { await api.UnpublishDeckAsync(row.Deck.RemoteId); }
        catch (Exception ex)
        {
            toasts.Show("Unpublish failed", ex.Message, ToastKind.Warning);
            return;
        }
        // The local link is cleared only after the remote call succeeds. ShareWinrate keeps its
        // value.
        await deckStore.UpsertAsync(row.Deck with { RemoteId = null });
        toasts.Show("Deck unpublished", row.Name, ToastKind.Info);
        await ActivateAsync();
    }

    [RelayCommand]
    private async Task Delete(DeckRowViewModel row)
    {
        // The deck is deleted from the store first. Its row is then dropped directly, with no
        // rebuild, and IsEmpty is recomputed.
        await deckStore.DeleteAsync(row.Deck.LocalId);
        Decks.Remove(row);
        IsEmpty = Decks.Count == 0;
    }
}
