/*
 * Loads up to 200 recent matches for the current game, computes win and loss counts and a win rate
 * from all of them, then fills the bound row collection according to the Filter text. The counts
 * and rate always cover the whole loaded set, never just the filtered rows. The SetFilter command
 * stores the new filter and reruns the full load, so each filter change queries the store again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed partial class MatchesViewModel : PageViewModel
{
    private readonly IMatchStore _matches;

    public MatchesViewModel(AppState state, IMatchStore store)
    {
        _matches = store;
        State    = state;
        Matches  = new ObservableCollection<MatchRowViewModel>();
        // Starts with a dash so the page shows no rate before the first load.
        _winratePct = "—";
        _filter     = "all";
    }

    public AppState State { get; }
    public ObservableCollection<MatchRowViewModel> Matches { get; }

    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private int  _wins;
    [ObservableProperty] private int  _losses;
    [ObservableProperty] private string _winratePct;
    [ObservableProperty] private string _filter;

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            var all = await _matches.GetRecentAsync(State.CurrentGame, 200);
            Wins   = all.Count(m => m.Outcome == MatchOutcome.Win);
            Losses = all.Count(m => m.Outcome == MatchOutcome.Loss);
            // Only Win and Loss outcomes count, and the "0" format rounds: 2 wins and 1 loss gives
            // 66.67, shown as "67%". With no decided matches it shows a dash, which also avoids
            // dividing by zero.
            WinratePct = (Wins + Losses) == 0 ? "—" : $"{(double)Wins / (Wins + Losses) * 100d:0}%";

            // Any filter text other than "wins" or "losses" shows everything, including the
            // initial "all".
            IEnumerable<Match> shown = Filter switch
            {
                "wins"   => all.Where(m => m.Outcome == MatchOutcome.Win),
                "losses" => all.Where(m => m.Outcome == MatchOutcome.Loss),
                _        => all,
            };
            // Clearing first keeps repeated activations from stacking duplicate rows.
            Matches.Clear();
            foreach (var m in shown) Matches.Add(new MatchRowViewModel(m));
            IsEmpty = Matches.Count == 0;
        });
    }

    [RelayCommand]
    private async Task SetFilter(string filter)
    {
        Filter = filter;
        await ActivateAsync();
    }
}
