namespace BRIDATIA.Core.Sync;

/// <summary>
/// Sync client identity: app version and a device id.
/// </summary>
public sealed record SyncClientInfo
{
    /// <summary>App version.</summary>
    public string AppVersion { get; init; } = "0.0.0";
    /// <summary>Id for this installation.</summary>
    public string DeviceId { get; init; } = "";
}
