using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// The reader where no memory reader exists (Linux, macOS): never attached, every read gives null,
/// so collection, saved decks and packs show as unreadable rather than invented.
/// </summary>
public sealed class NullMemoryReader : IHearthstoneMemoryReader
{
    public static NullMemoryReader Instance { get; } = new();

    private NullMemoryReader() { }

    public bool IsAttached => false;
    public string? LocalPlayerName => null;

    public IReadOnlyList<HearthstoneDeckData>? ReadDecks() => null;
    public IReadOnlyList<HearthstonePackData>? ReadPacks() => null;
    public IReadOnlyList<CollectionCard>? ReadCollection() => null;
}
