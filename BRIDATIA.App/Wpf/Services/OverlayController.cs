using System.ComponentModel;
using BRIDATIA.App.ViewModels;
using BRIDATIA.App.Views;

namespace BRIDATIA.App.Services;

/// <summary>
/// Owns the in-game overlay's windows and visibility so all of it (session + tracker) is one thing the
/// user toggles. Tracker panels follow the match automatically; the session overlay stays a manual
/// toggle. Three windows: the cumulative session bar and one panel per side.
/// </summary>
public sealed class OverlayController
{
    private readonly OverlayViewModel _sessionViewModel;
    private readonly TrackerOverlayViewModel _trackerViewModel;
    private readonly Preferences _prefs;

    private OverlayWindow? _session;
    private TrackerOverlayWindow? _myPanel;
    private TrackerOverlayWindow? _opponentPanel;

    private bool _manuallyVisible;

    public bool IsVisible { get; private set; }

    public OverlayController(OverlayViewModel sessionViewModel, TrackerOverlayViewModel trackerViewModel, Preferences prefs)
    {
        _sessionViewModel = sessionViewModel;
        _trackerViewModel = trackerViewModel;
        _prefs = prefs;
        _trackerViewModel.PropertyChanged += OnTrackerChanged;
        _prefs.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Preferences.TrackerOverlayEnabled)) return;
            // Turning the preference on mid-match shows the panels at once; turning it off hides
            // them even when they were shown manually.
            if (!_prefs.TrackerOverlayEnabled) HideTrackerPanels();
            else if (_trackerViewModel.InMatch) ShowTrackerPanels();
        };
    }

    // Auto: panels follow a match starting/ending — unless the user toggled the overlay manually,
    // which we respect until the next toggle.
    private void OnTrackerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TrackerOverlayViewModel.InMatch)) return;
        // Ignoring match changes while disabled keeps the panels hidden for the whole match.
        if (!_prefs.TrackerOverlayEnabled) return; // user opted out — never pop in mid-match
        if (_trackerViewModel.InMatch) ShowTrackerPanels();
        else if (!_manuallyVisible) HideTrackerPanels();
    }

    public void Toggle()
    {
        if (IsVisible) HideAll(); else ShowAll();
        // Recorded after the switch, so this is true only when the toggle left the overlay
        // showing.
        _manuallyVisible = IsVisible;
    }

    private void ShowAll()
    {
        // Windows are created once and then only shown or hidden, so their state and bindings
        // persist across toggles.
        _session ??= new OverlayWindow { DataContext = _sessionViewModel };
        _session.Show();
        ShowTrackerPanels();
        IsVisible = true;
        _ = _sessionViewModel.RefreshAsync(); // fire-and-forget: pull the live session when the overlay comes up
    }

    private void HideAll()
    {
        _session?.Hide();
        HideTrackerPanels();
        IsVisible = false;
    }

    private void ShowTrackerPanels()
    {
        _myPanel ??= new TrackerOverlayWindow(TrackerOverlayWindow.Side.Right) { DataContext = _trackerViewModel.MyPanel };
        _opponentPanel ??= new TrackerOverlayWindow(TrackerOverlayWindow.Side.Left) { DataContext = _trackerViewModel.OpponentPanel };
        _myPanel.Show();
        _opponentPanel.Show();
        // Tracker panels alone count as visible, so the next toggle hides them instead of showing
        // everything.
        IsVisible = true;
    }

    private void HideTrackerPanels()
    {
        _myPanel?.Hide();
        _opponentPanel?.Hide();
        // IsVisible stays true while the session bar is still shown.
        if (_session is not { IsVisible: true }) IsVisible = false;
    }
}
