using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>
/// User-settable app preferences, backed by the local store. Opt-outs default to enabled.
/// </summary>
public sealed partial class Preferences : ObservableObject
{
    private ISettingsStore Store;
    private const string UploadsKey = "uploads.enabled";
    /// <summary>
    /// Stays false until LoadAsync has applied every stored value, so the change hooks do not write
    /// the loaded values straight back to the store.
    /// </summary>
    private bool _loaded;

    [ObservableProperty] private bool _uploadsEnabled = true;
    [ObservableProperty] private bool _trackerOverlayEnabled = true;
    [ObservableProperty] private bool _feedSharingEnabled = true;
    [ObservableProperty] private bool _feedShareAnonymously;

    private const string TrackerOverlayKey = "overlay.tracker.enabled";
    private const string FeedSharingKey = "feed.share.enabled";
    private const string FeedAnonymousKey = "feed.share.anonymous";

    public Preferences(ISettingsStore store) => Store = store;

    public async Task LoadAsync()
    {
        var uploads = await Store.GetAsync(UploadsKey);
        // Only an absent key means on; any stored value other than "1" reads as off.
        UploadsEnabled = uploads == null || uploads == "1";   // default on
        var tracker = await Store.GetAsync(TrackerOverlayKey);
        TrackerOverlayEnabled = tracker == null || tracker == "1";   // default on
        var feed = await Store.GetAsync(FeedSharingKey);
        FeedSharingEnabled = feed == null || feed == "1";   // default on
        var anon = await Store.GetAsync(FeedAnonymousKey);
        // Unlike the other three, a missing key means off.
        FeedShareAnonymously = anon == "1";   // default off
        // Set last: every assignment above still runs with writes suppressed.
        _loaded = true;
    }

    partial void OnUploadsEnabledChanged(bool value)
    {
        // The write is not awaited, so a store failure never reaches the setter.
        if (_loaded) Store.SetAsync(UploadsKey, value ? "1" : "0");
    }

    partial void OnTrackerOverlayEnabledChanged(bool value)
    {
        if (_loaded) Store.SetAsync(TrackerOverlayKey, value ? "1" : "0");
    }

    partial void OnFeedSharingEnabledChanged(bool value)
    {
        if (_loaded) Store.SetAsync(FeedSharingKey, value ? "1" : "0");
    }

    partial void OnFeedShareAnonymouslyChanged(bool value)
    {
        if (_loaded) Store.SetAsync(FeedAnonymousKey, value ? "1" : "0");
    }
}
