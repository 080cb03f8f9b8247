using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// One abstraction in front of every Hearthstone read this app makes.
/// StubMemoryReader implements the same surface.
///
/// Every member returns null when it can't read.
/// </summary>
public interface IHearthstoneMemoryReader
{
    /// <summary>Whether a reader is currently attached and readable.</summary>
    bool IsAttached { get; }

    /// <summary>The local player's name. Null when unknown.</summary>
    string? LocalPlayerName { get; }

    /// <summary>Read the full deck list (and each deck's cards). Null if unreadable.</summary>
    IReadOnlyList<HearthstoneDeckData>? ReadDecks();

    /// <summary>Read the packs. Null if unreadable.</summary>
    IReadOnlyList<HearthstonePackData>? ReadPacks();

    /// <summary>Card collection. Null if unreadable.</summary>
    IReadOnlyList<CollectionCard>? ReadCollection();
}
