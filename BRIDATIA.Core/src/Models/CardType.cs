/*
 * Card kinds; Unknown is member zero, so an unset CardType reads as Unknown.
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
