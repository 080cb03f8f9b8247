/*
 * Modes a match can be played in; Unknown is zero, hence the default.
 */
namespace BRIDATIA.Core.Models;

public enum GameMode
{
    Unknown,
    Ranked,
    Casual,
    Arena,
    Brawl,
    Friendly,
    Practice,
    Battlegrounds,
    Duels,
}
