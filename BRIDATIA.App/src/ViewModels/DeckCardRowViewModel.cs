using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

/// <summary>A card row in the deck viewer — name, mana cost, and count.</summary>
public sealed class DeckCardRowViewModel
{
    public DeckCardRowViewModel(string name, int cost, int count, CardRarity rarity)
    {
        Name = name;
        Cost = cost;
        // Only counts above one show, e.g. 2 gives "×2". One, zero or negative give an empty
        // string.
        CountText = count > 1 ? $"×{count}" : "";
        IsLegendary = rarity == CardRarity.Legendary;
    }

    public string Name { get; }
    public int Cost { get; }
    public string CountText { get; }
    public bool IsLegendary { get; }
}
