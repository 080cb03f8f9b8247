/*
 * Keeps today's win and loss tally and rounded win rate for the current game, recomputing when the
 * coordinator raises Changed or the app state's current game changes. Both triggers start the
 * refresh without awaiting it, so the results reach the bound properties whenever the store
 * responds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

/// <summary>
/// The content drawn into the in-game overlay window — a compact result tally for today
/// in the selected game.
/// </summary>
public sealed partial class OverlayViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly IMatchStore _matches;

    public OverlayViewModel(AppState state, IMatchStore matches, AppCoordinator coordinator)
    {
        _state = state;
        _matches = matches;

        coordinator.Changed += () => _ = RefreshAsync();
        _state.PropertyChanged += OnStateChanged;
    }

    public AppState State => _state;

    [ObservableProperty] private int _winsToday;
    [ObservableProperty] private int _lossesToday;
    [ObservableProperty] private string _winratePct = "—";

    private void OnStateChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppState.CurrentGame)) _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var today = DateTimeOffset.Now.Date;
        // Only the latest 250 matches are considered, and a match is kept when its end time in
        // local time falls on today's local date.
        var matches = (await _matches.GetRecentAsync(_state.CurrentGame, 250)).Where(m => m.EndedAt.LocalDateTime.Date == today).ToList();

        WinsToday = matches.Count(m => m.Outcome == MatchOutcome.Win);
        LossesToday = matches.Count(m => m.Outcome == MatchOutcome.Loss);

        var total = WinsToday + LossesToday;
        // For example, 3 wins and 1 loss give 3/4*100, shown as "75%".
        WinratePct = total == 0 ? "—" : $"{(double)WinsToday / total * 100:0}%";
    }
}
