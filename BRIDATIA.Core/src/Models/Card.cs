namespace BRIDATIA.Core.Models;

/// <summary>
/// One card of a game's catalog, as the game module resolves it from a card id.
/// </summary>
public sealed record Card
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Numeric catalog id (Hearthstone dbfId); 0 when the catalog has none.</summary>
    public int NumericId { get; init; }
    public string ClassId { get; init; } = "neutral";
    public CardRarity Rarity { get; init; }
    public CardType Type { get; init; }
    public int ManaCost { get; init; }
    public string SetId { get; init; } = string.Empty;
    public bool Collectible { get; init; }
    /// <summary>Cropped art for deck rows; null when the catalog has none.</summary>
    public string? CropUrl { get; init; }
    public (int Normal, int Golden) CraftCost { get; init; }
    public (int Normal, int Golden) DisenchantValue { get; init; }
}
