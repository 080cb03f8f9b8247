/*
 * Card kinds; Unknown is zero, so an unset value reads as Unknown.
 */
namespace BRIDATIA.Core.Models;

public enum CardType
{
    Unknown,
    Minion,
    Spell,
    Weapon,
    Hero,
    Location,
}
