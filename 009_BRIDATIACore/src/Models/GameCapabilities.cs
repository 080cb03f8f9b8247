namespace BRIDATIA.Core.Models;

/// <summary>What a game module supports.</summary>
[Flags]
public enum GameCapabilities
{
    None = 0,
    CollectionSync = 1,
    MatchTracking = 2,
    DeckTracking = 4,
    Overlay = 8,
    News = 16,
    PackStats = 32,
    AddonSync = 64,
    DataSync = 128,
    /// <summary>
    /// All leaves out AddonSync and DataSync; test those flags separately.
    /// </summary>
    All = CollectionSync | MatchTracking | DeckTracking | Overlay | News | PackStats,
}
