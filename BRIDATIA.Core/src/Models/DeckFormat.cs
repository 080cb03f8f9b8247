/*
 * Deck formats; an unset DeckFormat reads as Unknown, its zero member.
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
