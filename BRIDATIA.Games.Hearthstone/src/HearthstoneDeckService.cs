/*
 * Builds Hearthstone deck records from three inputs: decks read from game memory, pasted
 * deckstrings, and existing decks being exported. Card ids are translated to and from numeric ids
 * through the card database. Cards that don't resolve are dropped from the encoded or imported
 * card list. A deck's class is inferred from the most frequent non-neutral class among its cards.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

public sealed class HearthstoneDeckService(CardDatabase cards, IHearthstoneMemoryReader memory)
    : IDeckService
{
    public Task<IReadOnlyList<Deck>> ReadFromGameAsync(CancellationToken ct = default)
    {
        var data = memory.ReadDecks();
        // A null or empty memory read yields an empty list rather than an error.
        if( data is null || data.Count == 0 )
            return Task.FromResult<IReadOnlyList<Deck>>(Array.Empty<Deck>());

        var decks = data.Select(d => new Deck
        {
            LocalId     = Guid.NewGuid().ToString("N"),
            SourceId    = d.GameDeckId.ToString(),
            Game        = GameId.Hearthstone,
            Name        = d.Name,
            ClassId     = InferClass(d.Cards),
            Format      = HearthstoneFormats.FromCode(d.FormatCode),
            Code        = EncodeCards(d.Cards, d.FormatCode, d.HeroCardId),
            Cards       = d.Cards,
        }).ToList();

        return Task.FromResult<IReadOnlyList<Deck>>(decks);
    }

    private string EncodeCards(IReadOnlyList<DeckCard> deckCards, int formatCode, string? heroCardId)
    {
        // Unresolved card ids map to 0 and are filtered out, so the deckstring lists only known
        // cards, each with its count unchanged.
        var dbfPairs = deckCards
            .Select(c => ( cards.Resolve(c.CardId)?.NumericId ?? 0, c.Count ))
            .Where(p => p.Item1 != 0)
            .ToList();

        var heroDbf    = cards.Resolve(heroCardId)?.NumericId;
        // A hero is encoded only when it resolves to a positive numeric id; otherwise the heroes
        // array is empty.
        var heroArray  = heroDbf is > 0 ? new[] { heroDbf.Value } : Array.Empty<int>();

        return Deckstring.Encode(formatCode, heroArray, dbfPairs);
    }

    public bool TryImportCode(string code, string name, out Deck? deck)
    {
        deck = null;
        if( !Deckstring.TryDecode(code, out var dec) ) return false;

        var deckCards = new List<DeckCard>();
        // Numeric ids the database can't resolve are skipped, so the card list can hold fewer
        // cards than the code.
        foreach( var (dbf, count) in dec!.Cards )
        {
            var card = cards.ResolveByDbf(dbf);
            if( card is not null ) deckCards.Add(new DeckCard(card.Id, count));
        }

        // Code is re-encoded from the decoded values, unresolved cards included, so it can list
        // more cards than Cards.
        deck = new Deck
        {
            LocalId     = Guid.NewGuid().ToString("N"),
            Game        = GameId.Hearthstone,
            Name        = string.IsNullOrWhiteSpace(name) ? "Imported Deck" : name,
            ClassId     = InferClass(deckCards),
            Format      = HearthstoneFormats.FromCode(dec.FormatCode),
            Code        = Deckstring.Encode(dec.FormatCode, dec.Heroes, dec.Cards),
            Cards       = deckCards,
        };
        return true;
    }

    public string ExportCode(Deck deck)
    {
        // A stored non-empty code is returned as is; otherwise one is rebuilt from Cards with no
        // hero.
        if( deck.Code is { Length: > 0 } ) return deck.Code;

        var pairs = deck.Cards
            .Select(c => ( cards.Resolve(c.CardId)?.NumericId ?? 0, c.Count ))
            .Where(p => p.Item1 != 0)
            .ToList();

        return Deckstring.Encode(HearthstoneFormats.ToCode(deck.Format), Array.Empty<int>(), pairs);
    }

    private string InferClass(IReadOnlyList<DeckCard> deckCards)
    {
        // Ties keep first-appearance order, because GroupBy and OrderByDescending preserve it.
        // With two mage cards listed before two priest cards, the result is mage. An empty or
        // all-neutral list gives "neutral".
        var mostCommon = deckCards
            .Select(dc => cards.Resolve(dc.CardId)?.ClassId)
            .Where(cls => cls is not null && cls != "neutral")
            .Select(cls => cls!)
            .GroupBy(cls => cls)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        return mostCommon?.Key ?? "neutral";
    }
}
