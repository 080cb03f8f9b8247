using System.Collections.ObjectModel;
using System.ComponentModel;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

/// <summary>The live deck-tracker stack. Watches <see cref="BRIDATIA.Core.Abstractions.ILiveGameTracker"/>
/// on every game module, projecting the current state into two self-contained panels (mine/opponent).</summary>
public sealed partial class TrackerOverlayViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly GameCatalog _catalog;
    private readonly AppState _state;
    private readonly CardTileCache _tiles;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _inMatch;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _turn;

    public TrackerPanelViewModel MyPanel { get; } = new();
    public TrackerPanelViewModel OpponentPanel { get; } = new();

    public TrackerOverlayViewModel(GameCatalog catalog, AppState state, CardTileCache tiles)
    {
        _catalog = catalog;
        _state = state;
        _tiles = tiles;

        // Subscribes to every module's tracker, not only the current game's, so switching games
        // needs no resubscription; OnState filters by game.
        foreach (var module in catalog.Modules)
        {
            if (module.LiveTracker is { } tracker)
                tracker.StateChanged += (_, s) => OnState(module.Descriptor.Id, s);
        }
        // On a game switch the panels are redrawn at once from that tracker's current state rather
        // than waiting for its next event.
        _state.PropertyChanged += OnAppStateChanged;
    }

    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppState.CurrentGame))
        {
            var tracker = _catalog.Module(_state.CurrentGame)?.LiveTracker;
            // A game with no module or tracker shows the empty state.
            OnState(_state.CurrentGame, tracker?.Current ?? LiveGameState.Empty);
        }
    }

    private void OnState(GameId game, LiveGameState s)
    {
        // StateChanged may fire on the log-parsing thread, so all view model writes are marshaled
        // through Dispatch.
        Dispatch(() =>
        {
            // only react to the game the user is currently viewing
            if (game != _state.CurrentGame) return;
            InMatch = s.InMatch;
            Turn = s.Turn;
            MyPanel.Update(s.MyDeckName ?? "My deck",
                s.InMatch ? $"{s.MyDeckCount} in deck · {s.MyHandCount} in hand" : "",
                s.MyClassId,
                s.MyDeck.Select(l => new TrackerCardViewModel(l, _tiles.TryGet(l.CardId), s.MyDeckCount)),
                "Deck list appears when a match starts.");
            OpponentPanel.Update(s.OpponentName ?? "Opponent",
                s.InMatch ? $"{s.OpponentDeckCount} in deck · {s.OpponentHandCount} in hand" : "",
                s.OpponentClassId,
                s.OpponentSeen.Select(l => new TrackerCardViewModel(l, _tiles.TryGet(l.CardId), 0)),
                "Cards they play show up here.");
        });
    }

    /// <summary>Log parsing happens on a background thread, but view models are UI state and must be
    /// marshaled. Falls back to running inline when no dispatcher is available (design-time / tests).</summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke is synchronous, so the parser thread blocks until the panels are updated and
        // states apply in order.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
}

public sealed partial class TrackerPanelViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _title = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _subtitle = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _classId = "neutral";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _hasCards;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _emptyHint = "";

    public ObservableCollection<TrackerCardViewModel> Cards { get; } = new();

    public void Update(string title, string subtitle, string classId, IEnumerable<TrackerCardViewModel> cards, string emptyHint)
    {
        Title = title;
        Subtitle = subtitle;
        ClassId = classId;
        EmptyHint = emptyHint;
        // Rebuilt from scratch on every state change; rows are not diffed.
        Cards.Clear();
        foreach (var c in cards) Cards.Add(c);
        // Set after filling so the empty hint and the list never show together.
        HasCards = Cards.Count > 0;
    }
}

/// <summary>One row in a tracker panel: mana cost, card art tile, name, count badge and draw-chance %.</summary>
public sealed class TrackerCardViewModel
{
    private readonly LiveCardLine _line;
    private readonly int _deckCount;

    public TrackerCardViewModel(LiveCardLine line, System.Windows.Media.Imaging.BitmapImage? tile, int deckCount)
    {
        _line = line;
        _deckCount = deckCount;
        Tile = tile;
    }

    public string Name => _line.Name;
    public int Cost => _line.Cost;

    /// <summary>Wide art tile, or null while it loads/fails.</summary>
    public System.Windows.Media.Imaging.BitmapImage? Tile { get; }
    public bool HasTile => Tile is not null;

    /// <summary>Revealed copies, or the remaining count when none are revealed.</summary>
    public int DisplayCount => _line.Count > 0 ? _line.Count : _line.Remaining;
    public string CountText => DisplayCount > 1 ? DisplayCount.ToString() : "";
    public bool ShowCount => DisplayCount > 1;

    /// <summary>No revealed copies and none left.</summary>
    public bool IsExhausted => _line.Count == 0 && _line.Remaining == 0;

    public bool IsCreated => _line.Origin == LiveCardOrigin.CreatedThisMatch;
    public bool IsLegendary => _line.Rarity == CardRarity.Legendary;

    /// <summary>Draw-chance column: chance the current top of a player's deck is this exact card.</summary>
    public string DrawChance => _line.Remaining <= 0 || _deckCount <= 0
        ? "" : $"{(double)_line.Remaining / _deckCount * 100d:0}%";
}
