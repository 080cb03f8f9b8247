/*
 * Where a live card came from: Deck, the zero default, or Created.
 */
namespace BRIDATIA.Core.Models;

public enum LiveCardOrigin
{
    Deck,
    Created,
}
