using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.Services;

/// <summary>
/// Shared app-wide state: the detected game and whether a session is live (presence), plus
/// the sync and update status.
/// </summary>
public sealed partial class AppState : ObservableObject
{
    [ObservableProperty]
    private GameId _currentGame = GameId.Hearthstone;

    [ObservableProperty]
    private GamePresence _presence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresenceText))]
    private string _presenceDetail = "Not detected";

    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private string _lastSync = "Never";

    // Realtime link status.
    [ObservableProperty]
    private string _realtimeStatus = "Offline";

    // Version of a downloaded update; null while none is ready.
    [ObservableProperty]
    private string? _updateReadyVersion;

    /// <summary>
    /// Any presence value outside the three listed cases, including the enum default, reads as "Not
    /// detected", matching the initial PresenceDetail text.
    /// </summary>
    public string PresenceText => Presence switch
    {
        GamePresence.InMatch => "In a match",
        GamePresence.Running => "Game running",
        GamePresence.Installed => "Installed",
        _ => "Not detected",
    };

    /// <summary>
    /// PresenceText is computed, so the generated Presence setter does not notify it; without this
    /// hook the bound text would stay stale after a presence change.
    /// </summary>
    partial void OnPresenceChanged(GamePresence value)
        => OnPropertyChanged(nameof(PresenceText));
}
