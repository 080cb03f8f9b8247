/*
 * Card rarity levels; Unknown is member zero, so it is the default value.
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
