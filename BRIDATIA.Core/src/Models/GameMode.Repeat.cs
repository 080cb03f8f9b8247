/*
 * Game modes; Unknown is zero, so an unset value reads as Unknown.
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
