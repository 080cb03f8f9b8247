namespace BRIDATIA.Core.Models;

/// <summary>
/// A card inside a deck, identified by its external catalog id (HS dbfId,
/// MtG multiverse id, ...) with copy count.
/// </summary>
public sealed record DeckCard(string CardId, int Count);
