namespace BRIDATIA.App.Services;

using BRIDATIA.App.ViewModels;
using BRIDATIA.Data;
using BRIDATIA.Games.WowForever;
using BRIDATIA.Games.WowForever.Addons;
using BRIDATIA.Games.WowForever.Sync;
using BRIDATIA.Api;
using BRIDATIA.Core.Abstractions;

/// <summary>Hands the WoW Forever service the app's settings store through the service's own
/// settings interface.</summary>
public sealed class WowForeverSettings(ISettingsStore store) : IWowForeverSettings
{
    public Task<string?> GetAsync(string key) => store.GetAsync(key);
    public Task SetAsync(string key, string? value) => store.SetAsync(key, value);
}

/// <summary>
/// Builds the WoW Forever service from the app's settings store, sign-in state and upload client,
/// so every application sets it up the same way: the bundled addon catalogue, observation sync in
/// the app's data folder, and uploads sent with this app's version and device id.
/// </summary>
public static class WowForeverHost
{
    /// <summary>
    /// Resolved on every read, so it follows AppPaths.Root.
    /// </summary>
    public static string WorkDir => Path.Combine(AppPaths.Root, "wow-forever");

    public static WowForeverService Create(
        ISettingsStore settings, IIxneLorApi api, AuthState auth, Preferences prefs,
        DeviceIdentity device, IxneLorApiOptions options)
    {
        // ObservationSync is handed this folder, so it must exist first; an existing folder is
        // left as it is.
        Directory.CreateDirectory(WorkDir);
        // Read once here; the lambda below captures it, so every batch context carries this value.
        var deviceId = device.PublicHash;
        return new WowForeverService(
            new WowForeverSettings(settings),
            new BundledAddonCatalog(),
            new ObservationSync(WorkDir),
            new DataBatchUploader(api),
            DataSyncHost.CanUpload(auth, prefs),
            () => new BatchContext { AppVersion = options.AppVersion, DeviceId = deviceId });
    }
}
