using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace BRIDATIA.App.Services;

/// <summary>
/// Auto-update via Velopack against a static web feed, channel chosen at build time from the
/// release tag (<see cref="Channel"/>: stable/beta/alpha).
///
/// Installed builds only — portable/dev runs report that updates are manual.
/// </summary>
public sealed class UpdateService
{
    private readonly AppState State;
    private readonly Toasts Toasts;

    public UpdateService(AppState state, Toasts toasts)
    {
        State = state;
        Toasts = toasts;
    }

    /// <summary>This build's channel, parsed from its informational version:
    /// <c>X.Y.Z[-alpha.…]</c> → alpha · <c>[-beta.…]</c> → beta · bare → stable.</summary>
    public static string Channel
    {
        get
        {
            var info = InformationalVersion;
            // Alpha is tested first, so a tag containing both markers counts as alpha. For example
            // "1.4.0-beta.2+abc" becomes "1.4.0-beta.2", which gives beta.
            return info.Contains("-alpha") ? "alpha" : info.Contains("-beta") ? "beta" : "stable";
        }
    }

    private static string InformationalVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";

    /// <summary>Build-metadata value for the feed base; <c>null</c> when absent, which is how
    /// portable/dev runs self-disable.</summary>
    private static string? FeedBase =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateFeedBase")?.Value;

    /// <summary>Automatic startup check — fire and forget; failures are swallowed.</summary>
    public async Task CheckAsync()
    {
        try
        {
            // Nothing is thrown back to a caller that does not await.
            await CheckCoreAsync();
        }
        catch
        {
        }
    }

    /// <summary>Manual "Check now" — returns the real outcome to show in the UI.</summary>
    public async Task<string> CheckNowAsync()
    {
        try
        {
            return await CheckCoreAsync();
        }
        catch (Exception ex)
        {
            return "Update check failed: " + ex.Message;
        }
    }

    private async Task<string> CheckCoreAsync()
    {
        // Already downloaded this session — don't re-check, just say the update is waiting.
        if (State.UpdateReadyVersion is { } ready)
            return "v" + ready + " is downloaded — restart the app to apply it.";

        var feed = FeedBase;
        if (string.IsNullOrEmpty(feed))
            return "Updates are only available in installed builds.";

        var source = new SimpleWebSource(feed.TrimEnd('/') + "/companion/" + Channel + "/");
        // The same channel feeds both the folder path and the Velopack channel, so the two stay in
        // step.
        var mgr = new UpdateManager(source, new UpdateOptions { ExplicitChannel = Channel });
        if (!mgr.IsInstalled)
            return "This copy isn't installed (portable/dev) — updates are manual.";

        var update = await mgr.CheckForUpdatesAsync();
        if (update is null)
            return "You're on the latest version.";

        await mgr.DownloadUpdatesAsync(update);
        // Applied once the app exits, then relaunched.
        mgr.WaitExitThenApplyUpdates(update, silent: true, restart: true);
        // Recorded only after the download succeeds, which makes later checks return early.
        State.UpdateReadyVersion = update.TargetFullRelease.Version.ToString();
        Toasts.Show("Update v" + State.UpdateReadyVersion + " ready",
            "It installs automatically when you close the app.", ToastKind.Success);
        return "v" + State.UpdateReadyVersion + " downloaded — restart the app to apply it.";
    }
}
