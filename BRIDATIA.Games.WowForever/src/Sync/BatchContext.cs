using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.WowForever.Sync;

/// <summary>
/// Everything the companion supplies when turning read wtf.* files into a batch.
/// </summary>
public sealed record BatchContext
{
    public string AppVersion { get; init; } = "0.0.0";
    /// <summary>
    /// Written to the manifest's client.device as given; an unset value goes out as an empty
    /// string.
    /// </summary>
    public string DeviceId { get; init; } = "";
    /// <summary>
    /// Used only when the snapshot has no addon version; Region uses the same fallback.
    /// </summary>
    public string? AddonVersion { get; init; }
    public string? Region { get; init; }
    public string? Locale { get; init; }
}
