namespace BRIDATIA.Core.Models;

/// <summary>What a game module supports.</summary>
[Flags]
public enum GameCapabilities
{
    None = 0,
    Collection = 1,
    Matches = 2,
    Decks = 4,
    LiveTracking = 8,
    Feed = 16,
    Packs = 32,
    Addons = 64,
    DataSync = 128,
    /// <summary>
    /// All leaves out Addons and DataSync; test those flags separately.
    /// </summary>
    All = Collection | Matches | Decks | LiveTracking | Feed | Packs,
}
