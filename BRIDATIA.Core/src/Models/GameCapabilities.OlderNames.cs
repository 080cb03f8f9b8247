namespace BRIDATIA.Core.Models;

// Which data sources the active game can supply.
[Flags]
public enum GameCapabilities
{
    /// <summary>
    /// Bit flags; combine with | and test with HasFlag. All is bits 0 to 5, value 63.
    /// </summary>
    None = 0,
    CollectionSync = 1 << 0,
    MatchTracking = 1 << 1,
    DeckTracking = 1 << 2,
    Overlay = 1 << 3,
    News = 1 << 4,
    PackStats = 1 << 5,
    All = CollectionSync | MatchTracking | DeckTracking | Overlay | News | PackStats,
}
