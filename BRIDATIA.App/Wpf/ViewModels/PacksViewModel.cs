/*
 * Shows the pack collection for the current game: one row per pack type with a bar scaled against
 * the most-opened type, up to 20 recent pack events, and the time of the last snapshot. On
 * activation, an empty store triggers one silent capture through the coordinator and a second
 * read. The Refresh command captures non-silently and then runs the same load. The row classes
 * only wrap a stack or event and format its values for display.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

public sealed class PackRowViewModel
{
    private readonly PackStack _stack;
    private readonly int _maxOpened;

    public PackRowViewModel(PackStack stack, int maxOpened)
    {
        _stack = stack;
        _maxOpened = maxOpened;
    }

    public string Name => _stack.Name;
    public int Opened => _stack.Opened;
    public int Unopened => _stack.Unopened;
    public string OpenedText => _stack.Opened.ToString("N0");
    /// <summary>
    /// Returns an empty string when nothing is unopened, so the view shows no text.
    /// </summary>
    public string UnopenedText => _stack.Unopened > 0 ? $"{_stack.Unopened:N0} unopened" : "";
    /// <summary>
    /// Bar fraction relative to the largest opened count: with a maximum of 40, a stack with 10
    /// opened gives 0.25 and the top stack gives 1.0. A maximum of zero returns 0 instead of
    /// dividing.
    /// </summary>
    public double Share => _maxOpened == 0 ? 0 : (double)_stack.Opened / _maxOpened;
    /// <summary>
    /// Case-insensitive prefix test, so "golden pack" and "GOLDEN" both match.
    /// </summary>
    public bool IsGolden => _stack.Name.StartsWith("Golden", StringComparison.OrdinalIgnoreCase);
}

public sealed class PackEventRowViewModel
{
    private readonly PackEvent _e;

    public PackEventRowViewModel(PackEvent e) => _e = e;

    /// <summary>
    /// Any kind other than Opened is worded as "Got".
    /// </summary>
    public string Text => _e.Kind == PackEventKind.Opened
        ? $"Opened {_e.Delta} × {_e.Name}"
        : $"Got {_e.Delta} × {_e.Name}";

    public DateTimeOffset When => _e.OccurredAt;
    public bool IsOpened => _e.Kind == PackEventKind.Opened;
}

public sealed partial class PacksViewModel : PageViewModel
{
    private readonly IPackStore _packs;
    private readonly AppCoordinator _coordinator;

    public PacksViewModel(AppState state, IPackStore store, AppCoordinator coordinator)
    {
        _packs = store;
        _coordinator = coordinator;
        State = state;
        Rows = new ObservableCollection<PackRowViewModel>();
        Recent = new ObservableCollection<PackEventRowViewModel>();
        _snapshotText = "";
    }

    public AppState State { get; }
    public ObservableCollection<PackRowViewModel> Rows { get; }
    public ObservableCollection<PackEventRowViewModel> Recent { get; }

    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private int _totalOpened;
    [ObservableProperty] private int _totalUnopened;
    [ObservableProperty] private int _packTypes;
    [ObservableProperty] private bool _hasRecent;
    [ObservableProperty] private string _snapshotText;

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            var game = State.CurrentGame;
            var stacks = await _packs.GetAllAsync(game);
            // The fallback capture runs only when no stacks are stored. If it still yields none,
            // the page shows no data.
            if (stacks.Count == 0)
            {
                await _coordinator.CapturePacksAsync(silent: true);
                stacks = await _packs.GetAllAsync(game);
            }

            // HasData counts every stored stack, even one with zero counts, while PackTypes and
            // Rows skip those.
            HasData = stacks.Count > 0;
            TotalOpened = stacks.Sum(s => s.Opened);
            TotalUnopened = stacks.Sum(s => s.Unopened);
            PackTypes = stacks.Count(s => s.Opened > 0 || s.Unopened > 0);
            // The guard is needed because LINQ Max throws on an empty sequence. The maximum covers
            // all stacks, so Share is consistent across rows.
            var max = stacks.Count == 0 ? 0 : stacks.Max(s => s.Opened);

            Rows.Clear();
            // Sorting by opened count descending puts the fullest bar first.
            foreach (var stack in stacks
                         .Where(s => s.Opened > 0 || s.Unopened > 0)
                         .OrderByDescending(s => s.Opened))
            {
                Rows.Add(new PackRowViewModel(stack, max));
            }

            Recent.Clear();
            foreach (var e in await _packs.GetRecentEventsAsync(game, 20))
            {
                Recent.Add(new PackEventRowViewModel(e));
            }

            HasRecent = Recent.Count > 0;

            var last = await _packs.GetLastCapturedAsync(game);
            // With no recorded capture time, the snapshot line is left empty.
            SnapshotText = last is { } at
                ? $"Snapshot from {at.LocalDateTime:MMM d, h:mm tt} — updates automatically while the game runs."
                : "";
        });
    }

    [RelayCommand]
    private async Task Refresh()
    {
        // Unlike first activation, this capture is not silent. The page then reloads whatever the
        // store holds.
        await _coordinator.CapturePacksAsync(silent: false);
        await ActivateAsync();
    }
}
