/*
 * Deck formats; Unknown is zero, so an unset value reads as Unknown.
 */
namespace BRIDATIA.Core.Models;

public enum DeckFormat
{
    Unknown,
    Wild,
    Standard,
    Classic,
    Twist,
}
