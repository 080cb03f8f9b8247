namespace BRIDATIA.Core.Models;

// Where a card in a live game came from: copied out of the player's deck, or made by the
// game while it was being played.
public enum LiveCardOrigin
{
    /// <summary>
    /// Deck is the zero value, so a default origin means from the deck.
    /// </summary>
    Deck,
    Created,
}
