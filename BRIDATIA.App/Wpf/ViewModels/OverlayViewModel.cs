/*
 * Keeps today's win and loss tally for the current game. It refreshes whenever the coordinator
 * raises Changed or AppState.CurrentGame changes. Both handlers discard the refresh task, so they
 * return before it finishes and nothing awaits its exceptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed partial class OverlayViewModel : ObservableObject
{
    private readonly AppState        _state;
    private readonly IMatchStore     _matches;

    public OverlayViewModel(AppState state, IMatchStore matches, AppCoordinator coordinator)
    {
        _state   = state;
        _matches = matches;
        coordinator.Changed += () => _ = RefreshAsync();
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.CurrentGame)) _ = RefreshAsync();
        };
    }

    public AppState State => _state;

    [ObservableProperty] private int _winsToday;
    [ObservableProperty] private int _lossesToday;
    [ObservableProperty] private string _winratePct = "—";

    public async Task RefreshAsync()
    {
        // "Today" is the local calendar date, and each match's EndedAt is converted to local time
        // before comparing. Only the 250 most recent matches are examined, so older matches from
        // today fall outside the tally.
        var today = DateTimeOffset.Now.Date;
        var recent = (await _matches.GetRecentAsync(_state.CurrentGame, 250))
            .Where(m => m.EndedAt.LocalDateTime.Date == today)
            .ToList();

        WinsToday   = recent.Count(m => m.Outcome == MatchOutcome.Win);
        LossesToday = recent.Count(m => m.Outcome == MatchOutcome.Loss);
        // Same rounding as the matches page: 3 wins and 1 loss gives "75%". A dash appears when
        // nothing was decided today.
        WinratePct  = (WinsToday + LossesToday) == 0
            ? "—"
            : $"{(double)WinsToday / (WinsToday + LossesToday) * 100d:0}%";
    }
}
