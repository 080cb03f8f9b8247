using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// The game's format codes (its FormatType: 1 wild, 2 standard, 3 classic, 4 twist), as deckstrings
/// and the deck list carry them, to and from DeckFormat. Any other code is Unknown (0).
/// </summary>
public static class HearthstoneFormats
{
    public static DeckFormat FromCode(int code) => code switch
    {
        1 => DeckFormat.Wild,
        2 => DeckFormat.Standard,
        3 => DeckFormat.Classic,
        4 => DeckFormat.Twist,
        _ => DeckFormat.Unknown,
    };

    public static int ToCode(DeckFormat format) => format switch
    {
        DeckFormat.Wild => 1,
        DeckFormat.Standard => 2,
        DeckFormat.Classic => 3,
        DeckFormat.Twist => 4,
        _ => 0,
    };
}
