using System.Reflection;
using BRIDATIA.App.Platform;
using Velopack;
using Velopack.Sources;

namespace BRIDATIA.App.Services;

/// <summary>In-app updates via Velopack from the feed configured in the assembly metadata.
/// Paths and channel detection are platform-specific; see PlatformServices.</summary>
public sealed class UpdateService(AppState state, Toasts toasts)
{
    /// <summary>The update channel derived from the informational version:
    /// "alpha" or "beta" when the version carries that suffix, otherwise "stable".</summary>
    public static string Channel
    {
        get
        {
            var v = InformationalVersion;
            // Ordinal, case-sensitive match. "2.1.0-beta.3" gives "beta", "2.1.0" gives "stable",
            // and a version with both suffixes gives "alpha".
            if (v.Contains("-alpha")) return "alpha";
            if (v.Contains("-beta")) return "beta";
            return "stable";
        }
    }

    /// <summary>The informational version without any "+" build metadata.</summary>
    private static string InformationalVersion =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0.0.0";

    /// <summary>The configured update feed base URL, or null if
    /// no update channel is configured (e.g. dev builds).</summary>
    private static string? FeedBase =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "UpdateFeedBase")?.Value;

    /// <summary>Background update check — stages an update to apply on next exit. Fails
    /// silently (offline / dev build / no releases yet).</summary>
    public async Task CheckAsync()
    {
        // Every failure is dropped. CheckNowAsync reports the message instead.
        try { await CheckCoreAsync(); } catch { /* best effort */ }
    }

    /// <summary>User-triggered check — returns a status line for the UI.</summary>
    public async Task<string> CheckNowAsync()
    {
        try { return await CheckCoreAsync(); }
        catch (Exception ex) { return "Update check failed: " + ex.Message; }
    }

    private async Task<string> CheckCoreAsync()
    {
        // Once an update is staged, later checks return here without contacting the feed.
        if (state.UpdateReadyVersion is { } ready)
            return $"v{ready} is downloaded — restart the app to apply it.";
        // Absent or empty metadata both mean no feed.
        if (FeedBase is not { Length: > 0 })
            return "Updates are only available in installed builds.";

        // TrimEnd prevents a double slash: base "…/updates/" and path P give "…/updates/P".
        var feedUrl = FeedBase.TrimEnd('/') + "/" + PlatformServices.UpdateFeedPath(Channel);
        var mgr = new UpdateManager(new SimpleWebSource(feedUrl), new UpdateOptions
        {
            ExplicitChannel = PlatformServices.UpdateChannel(Channel),
        });
        if (!mgr.IsInstalled)
            return "This copy isn't installed (portable/dev) — updates are manual.";

        var update = await mgr.CheckForUpdatesAsync();
        if (update is null) return "You're on the latest version.";

        await mgr.DownloadUpdatesAsync(update);
        // Applies after this process exits, without UI, then restarts the app.
        mgr.WaitExitThenApplyUpdates(update, silent: true, restart: true);
        // Recorded only after the download succeeds, so a failed download leaves later checks free
        // to retry.
        state.UpdateReadyVersion = update.TargetFullRelease.Version.ToString();

        toasts.Show($"Update v{state.UpdateReadyVersion} ready",
                    "It installs automatically when you close the app.", ToastKind.Success);
        return $"v{state.UpdateReadyVersion} downloaded — restart the app to apply it.";
    }

}
