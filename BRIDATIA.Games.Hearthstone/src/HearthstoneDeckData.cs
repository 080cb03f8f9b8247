using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// One deck plus its cards. Core has no dependency on any game, so this
/// stays on this side of the line.
/// </summary>
public sealed record HearthstoneDeckData(long GameDeckId,
                                         string Name,
                                         string HeroCardId,
                                         int FormatCode,
                                         IReadOnlyList<DeckCard> Cards);
