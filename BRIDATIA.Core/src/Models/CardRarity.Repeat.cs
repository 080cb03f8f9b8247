/*
 * Card rarity levels; Unknown is zero, so an unset value reads as Unknown.
 */
namespace BRIDATIA.Core.Models;

public enum CardRarity
{
    Unknown,
    Free,
    Common,
    Rare,
    Epic,
    Legendary,
}
