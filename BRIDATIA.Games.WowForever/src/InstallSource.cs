namespace BRIDATIA.Games.WowForever;

/// <summary>How a candidate install path was arrived at.</summary>
public enum InstallSource
{
    /// <summary>
    /// Kept with an install and passed back to WowForeverLocator.Validate when Apply re-checks the
    /// path.
    /// </summary>
    Manual,
    BattleNet,
    Registry,
    RunningGame,

    DefaultPath,
}
