/*
 * Loads up to 200 recent matches for the current game, tallies wins and losses with a rounded win
 * rate, and fills the bound list with rows narrowed by the current filter. The filter command
 * stores its value and reruns the whole load, so the tally always covers every fetched match while
 * only the list narrows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

/// <summary>Read-only match history for the selected game — wins/losses tally and the filtered list of matches.</summary>
public sealed partial class MatchesViewModel : PageViewModel
{
    private readonly IMatchStore _store;

    public MatchesViewModel(AppState state, IMatchStore store)
    {
        _store = store;
        State = state;
        Matches = new ObservableCollection<MatchRowViewModel>();
        _winratePct = "—";
        _filter = "all";
    }

    public AppState State { get; }
    public ObservableCollection<MatchRowViewModel> Matches { get; }

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private int _wins;
    [ObservableProperty] private int _losses;
    /// <summary>"67%" of played games, or "—" when nothing has been played yet.</summary>
    [ObservableProperty] private string _winratePct;
    /// <summary>"all" | "wins" | "losses" — drives which rows are listed.</summary>
    [ObservableProperty] private string _filter;

    public override async Task ActivateAsync() => await RunAsync(async () =>
    {
        var all = await _store.GetRecentAsync(State.CurrentGame, 200);
        Wins = all.Count(m => m.Outcome == MatchOutcome.Win);
        Losses = all.Count(m => m.Outcome == MatchOutcome.Loss);
        // Outcomes other than Win or Loss are left out of the rate but still listed under "all";
        // with 2 wins and 1 loss, 2/3*100 rounds to "67%".
        var played = Wins + Losses;
        WinratePct = played == 0 ? "—" : $"{(double)Wins / played * 100:0}%";

        // Any value other than "wins" or "losses" lists every fetched match.
        var filtered = Filter switch
        {
            "wins" => all.Where(m => m.Outcome == MatchOutcome.Win),
            "losses" => all.Where(m => m.Outcome == MatchOutcome.Loss),
            _ => all,
        };

        Matches.Clear();
        foreach (var m in filtered) Matches.Add(new MatchRowViewModel(m));
        IsEmpty = Matches.Count == 0;
    });

    [RelayCommand]
    private async Task SetFilter(string filter)
    {
        Filter = filter;
        await ActivateAsync();
    }
}
