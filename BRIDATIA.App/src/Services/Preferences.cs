/*
 * Holds five on/off app settings as observable properties and stores each one as "1" or "0" under
 * its own key in the settings store. LoadAsync must run first: it reads every key into its
 * property and then turns saving on. After that, each property change runs its generated change
 * handler, which writes the new value back.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BRIDATIA.App.Services;

/// <summary>App preferences, persisted in the settings store and observable for live UI updates.</summary>
public sealed partial class Preferences(BRIDATIA.Data.ISettingsStore store) : ObservableObject
{
    private const string UploadsKey = "uploads.enabled";
    private BRIDATIA.Data.ISettingsStore _store = store;
    /// <summary>
    /// Stays false until LoadAsync finishes, so values set while loading are not written back; if
    /// LoadAsync never runs, no change is saved.
    /// </summary>
    private bool _loaded;

    [ObservableProperty] private bool _uploadsEnabled = true;
    [ObservableProperty] private bool _contributeAnonymously;
    [ObservableProperty] private bool _trackerOverlayEnabled = true;
    [ObservableProperty] private bool _feedSharingEnabled = true;
    [ObservableProperty] private bool _feedShareAnonymously;
    private const string TrackerOverlayKey = "overlay.tracker.enabled";
    private const string FeedSharingKey = "feed.share.enabled";
    private const string FeedAnonymousKey = "feed.share.anonymous";
    private const string AnonymousUploadsKey = "uploads.anonymous";

    public async Task LoadAsync()
    {
        var value = await _store.GetAsync(UploadsKey);
        // A missing key leaves the setting on, while any stored value other than "1" (for example
        // "0" or "true") turns it off.
        UploadsEnabled = value is null || value == "1";

        var overlay = await _store.GetAsync(TrackerOverlayKey);
        TrackerOverlayEnabled = overlay is null || overlay == "1";

        var share = await _store.GetAsync(FeedSharingKey);
        FeedSharingEnabled = share is null || share == "1";  // on by default
        var anon = await _store.GetAsync(FeedAnonymousKey);
        FeedShareAnonymously = anon == "1";                   // off by default

        anon = await _store.GetAsync(AnonymousUploadsKey);
        ContributeAnonymously = anon == "1";                  // share uploads anonymously

        _loaded = true;
    }

    partial void OnUploadsEnabledChanged(bool value)
    {
        // Fire-and-forget: the returned task is discarded, so a failed write goes unobserved here.
        if (_loaded) _ = _store.SetAsync(UploadsKey, value ? "1" : "0");
    }

    partial void OnContributeAnonymouslyChanged(bool value)
    {
        if (_loaded) _ = _store.SetAsync(AnonymousUploadsKey, value ? "1" : "0");
    }

    partial void OnTrackerOverlayEnabledChanged(bool value)
    {
        if (_loaded) _ = _store.SetAsync(TrackerOverlayKey, value ? "1" : "0");
    }

    partial void OnFeedSharingEnabledChanged(bool value)
    {
        if (_loaded) _ = _store.SetAsync(FeedSharingKey, value ? "1" : "0");
    }

    partial void OnFeedShareAnonymouslyChanged(bool value)
    {
        if (_loaded) _ = _store.SetAsync(FeedAnonymousKey, value ? "1" : "0");
    }
}
