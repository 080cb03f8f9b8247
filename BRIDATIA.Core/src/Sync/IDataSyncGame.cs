namespace BRIDATIA.Core.Sync;

/// <summary>
/// What the Sharing consent sheet reads for one game: a confirmation that
/// crosses the environment boundary — Hearthstone data leaving the machine —
/// so, like collection sync's <c>ICollectionSyncGame</c>, this is the only
/// surface it gets.
/// </summary>
public interface IDataSyncGame
{
    /// <summary>
    /// Fully qualified because this file has no using for BRIDATIA.Core.Models.
    /// </summary>
    BRIDATIA.Core.Models.GameId Game { get; }

    /// <summary>
    /// Read separately from SharingEnabled, which reports only the hosted client's own switch, not
    /// this consent.
    /// </summary>
    DataSyncConsent Consent { get; }

    /// <summary>One sentence on how to opt in — a setting that must be ON in-game.</summary>
    string SetupHint { get; }

    /// <summary>The hosted client's own record of whether sharing is on.</summary>
    bool SharingEnabled { get; }

    /// <summary>Pending volume, last upload, and any error — the hosted client's own words.</summary>
    DataSyncStatus Status { get; }

    /// <summary>Raised when any of the above changes, so the consent sheet can refresh.</summary>
    event Action? Changed;

    /// <summary>Reaches the opted-in hosted client; reports "not connected yet" until so.</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>Flips the hosted client's own sharing switch.</summary>
    Task SetSharingAsync(bool enabled);

    /// <summary>Ships whatever has finished accumulating, through the client's cursor gate.</summary>
    Task SyncNowAsync(CancellationToken ct = default);
}
