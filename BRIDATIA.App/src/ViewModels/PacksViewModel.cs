using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.ViewModels;

/// <summary>One pack type's stack — packs not yet opened, and cumulative opens.</summary>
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
    /// Zero or negative counts show no text, leaving the row without an "unopened" label.
    /// </summary>
    public string UnopenedText => _stack.Unopened <= 0 ? "" : $"{_stack.Unopened:N0} unopened";
    /// <summary>Opens relative to the most-opened pack type — length of the bar, 0–1.</summary>
    public double Share => _maxOpened == 0 ? 0 : (double)_stack.Opened / _maxOpened;
    /// <summary>Golden rows get the accent color.</summary>
    public bool IsGolden => _stack.Name.StartsWith("Golden", StringComparison.OrdinalIgnoreCase);
}

/// <summary>One observed change to the pack stacks — an open or a grant.</summary>
public sealed class PackEventRowViewModel
{
    private readonly PackEvent _event;

    public PackEventRowViewModel(PackEvent e) => _event = e;

    /// <summary>
    /// Every kind other than Opened is worded as a grant.
    /// </summary>
    public string Text => _event.Kind == PackEventKind.Opened
        ? $"Opened {_event.Delta} × {_event.Name}"
        : $"Got {_event.Delta} × {_event.Name}";

    public DateTimeOffset When => _event.OccurredAt;
    public bool IsOpened => _event.Kind == PackEventKind.Opened;
}

/// <summary>
/// Card-pack inventory — how many packs of each type have been opened, and what's still sealed,
/// plus the most recent changes. An empty store triggers a capture on open, and the Refresh
/// button captures a fresh snapshot before reloading.
/// </summary>
public sealed partial class PacksViewModel : PageViewModel
{
    private readonly IPackStore _store;
    private readonly AppCoordinator _coordinator;

    public PacksViewModel(AppState state, IPackStore store, AppCoordinator coordinator)
    {
        _store = store;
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

    public override async Task ActivateAsync() => await RunAsync(async () =>
    {
        var game = State.CurrentGame;
        var stacks = await _store.GetAllAsync(game);
        // Nothing stored yet: capture once rather than sit on an empty state we could fill.
        if (stacks.Count == 0)
        {
            // Capture once, then re-read. If the store is still empty, HasData stays false.
            await _coordinator.CapturePacksAsync(true);
            stacks = await _store.GetAllAsync(game);
        }

        HasData = stacks.Count > 0;
        TotalOpened = stacks.Sum(s => s.Opened);
        TotalUnopened = stacks.Sum(s => s.Unopened);
        // Stacks with neither opens nor sealed packs are left out, matching the rows listed below.
        PackTypes = stacks.Count(s => s.Opened > 0 || s.Unopened > 0);

        // Max throws on an empty sequence, hence the count check. The maximum spans every stack,
        // including ones not listed.
        var maxOpened = stacks.Count == 0 ? 0 : stacks.Max(s => s.Opened);
        Rows.Clear();
        // Most-opened first, so the longest bar is at the top.
        foreach (var s in stacks.Where(s => s.Opened > 0 || s.Unopened > 0).OrderByDescending(s => s.Opened))
            Rows.Add(new PackRowViewModel(s, maxOpened));

        Recent.Clear();
        foreach (var e in await _store.GetRecentEventsAsync(game, 20))
            Recent.Add(new PackEventRowViewModel(e));
        HasRecent = Recent.Count > 0;

        var captured = await _store.GetLastCapturedAsync(game);
        // With no capture time the text stays empty.
        SnapshotText = captured is { } at
            ? $"Snapshot from {at.LocalDateTime:MMM d, h:mm tt} — updates automatically while the game runs."
            : "";
    });

    [RelayCommand]
    private async Task Refresh()
    {
        // The capture must finish first so the reload reads the fresh snapshot.
        await _coordinator.CapturePacksAsync(false);
        await ActivateAsync();
    }
}
