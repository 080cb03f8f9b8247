using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Reader used when nothing is attached. Every read yields null except
/// the collection.
///
/// The collection synthesised here is NOT real ownership. It's a
/// deterministic stand-in seeded by card id, so there is something
/// to render.
/// </summary>
public sealed class StubMemoryReader : IHearthstoneMemoryReader
{
    private readonly CardDatabase _cards;

    public StubMemoryReader(CardDatabase cards) => _cards = cards;

    public bool IsAttached => false;
    public string? LocalPlayerName => null;

    public IReadOnlyList<HearthstoneDeckData>? ReadDecks()        => null;
    public IReadOnlyList<HearthstonePackData>? ReadPacks()        => null;

    /// <summary>
    /// Deterministic. Same build, same numbers, so screenshots and tests
    /// agree. A sprinkling of golden.
    /// </summary>
    public IReadOnlyList<CollectionCard>? ReadCollection()
    {
        if (!_cards.IsLoaded) return null;

        var list = new List<CollectionCard>();
        foreach (var card in _cards.AllCollectible)
        {
            // The roll depends only on the card id, so the same id always yields the same counts.
            var roll = StableRoll(card.Id);
            var max = card.Rarity == CardRarity.Legendary ? 1 : 2;
            // Gives 0 to max copies. For example, with max 2: roll 6 gives 6 % 3 = 0 copies, roll 7
            // gives 1 and roll 8 gives 2.
            var normal = roll % (max + 1);
            // About one card in eleven gets a golden copy, independent of the normal count.
            var golden = roll % 11 == 0 ? 1 : 0;
            // Cards with no copies are left out rather than listed as zero.
            if (normal == 0 && golden == 0) continue;
            list.Add(new CollectionCard
            {
                CardId = card.Id,
                Normal = normal,
                Golden = golden,
            });
        }
        return list;
    }

    /// <summary>
    /// Masking the sign bit keeps the roll non-negative, so the % steps above never go negative.
    /// </summary>
    private static int StableRoll(string s)
        => BitConverter.ToInt32(
               System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s)),
               0) & 0x7fffffff;
}
