/*
 * Turns the latest stored collection snapshot for the current game into summary figures and
 * per-class progress bars for a bound view. Activation reads the store, asks the coordinator for a
 * silent capture when nothing is stored, and then rebuilds every figure from scratch in BuildFrom.
 * The Sync command runs a coordinator sync and then re-activates, so the figures are re-read from
 * the store afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed partial class CollectionViewModel : PageViewModel
{
    private readonly ICollectionStore _store;
    private readonly Games.Hearthstone.CardDatabase _cards;
    private readonly AppCoordinator _coordinator;

    [ObservableProperty] private int _ownedUnique;
    [ObservableProperty] private int _totalUnique;
    [ObservableProperty] private double _completionPct;
    [ObservableProperty] private int _totalCards;
    [ObservableProperty] private int _dustValue;
    [ObservableProperty] private int _goldenOwned;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private string _capturedText;

    public CollectionViewModel(
        AppState state,
        ICollectionStore store,
        Games.Hearthstone.CardDatabase cards,
        AppCoordinator coordinator)
    {
        _store = store;
        _cards = cards;
        _coordinator = coordinator;
        State = state;
        ClassBars = [];
        _capturedText = "Not synced yet";
    }

    public AppState State { get; }
    public System.Collections.ObjectModel.ObservableCollection<ClassBarViewModel> ClassBars { get; }

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            var game = State.CurrentGame;
            var snapshot = await _store.GetLatestAsync(game);
            // With no snapshot yet, one silent capture is attempted and the store is read again;
            // if that still yields nothing, HasData stays false.
            if (snapshot is null)
            {
                await _coordinator.CaptureCollectionAsync(silent: true);
                snapshot = await _store.GetLatestAsync(game);
            }

            // Figures also need the card database loaded, since totals, dust and class bars all
            // come from it.
            HasData = snapshot is not null && _cards.IsLoaded;
            if (!HasData) return;

            BuildFrom(snapshot!);
            CapturedText = "Synced " + snapshot!.CapturedAt.LocalDateTime.ToString("MMM d, h:mm tt");
        });
    }

    private void BuildFrom(Core.Models.CollectionSnapshot snapshot)
    {
        // Keyed case-insensitively by card id so lookups against database ids ignore casing; a
        // snapshot holding the same id twice would make ToDictionary throw.
        var owned = snapshot.Cards
            .Where(c => c.OwnsAny)
            .ToDictionary(c => c.CardId, c => c, StringComparer.OrdinalIgnoreCase);

        var collectible = _cards.AllCollectible;
        TotalUnique = collectible.Count;
        OwnedUnique = owned.Count;
        // For example, 450 owned out of 1800 collectible gives 25; an empty database gives 0
        // rather than NaN.
        CompletionPct = TotalUnique == 0 ? 0 : (double)OwnedUnique / TotalUnique * 100;
        TotalCards = snapshot.TotalCards;
        GoldenOwned = snapshot.Cards.Sum(c => c.Golden);

        // Dust: normal * v.normal + golden * v.golden per entry.
        var dust = 0;
        foreach (var c in snapshot.Cards)
        {
            var card = _cards.Resolve(c.CardId);
            // Cards the database can't resolve add no dust but still count toward the owned and
            // golden totals.
            if (card is null) continue;
            dust += c.Normal * card.DisenchantValue.Normal + c.Golden * card.DisenchantValue.Golden;
        }
        DustValue = dust;

        ClassBars.Clear();
        // Neutral comes after the playable classes; a class with no collectible cards gets no bar.
        foreach (var cls in Games.Hearthstone.HearthstoneClasses.Playable.Append(Games.Hearthstone.HearthstoneClasses.Neutral))
        {
            var classCards = collectible.Where(c => c.ClassId == cls).ToList();
            if (classCards.Count == 0) continue;
            var ownedInClass = classCards.Count(c => owned.ContainsKey(c.Id));
            ClassBars.Add(new ClassBarViewModel(cls, ownedInClass, classCards.Count));
        }
    }

    [RelayCommand]
    private async Task Sync()
    {
        await _coordinator.SyncCollectionAsync();
        await ActivateAsync();
    }
}
