using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

/// <summary>One deck with its derived stats — used by the Decks view.</summary>
public sealed partial class DeckRowViewModel : ObservableObject
{
    /// <summary>The deck's cards with resolved names and costs, sorted by mana
    /// cost, for the expanded list.</summary>
    public IReadOnlyList<DeckCardRowViewModel> CardRows { get; }

    public DeckRowViewModel(Deck deck, DeckStats stats,
        Func<string, Card?>? resolveCard = null)
    {
        Deck = deck;
        _stats = stats;
        // Seeded from the deck once. Changing these properties later does not write back to Deck.
        _isPublished = deck.IsPublished;
        _isPublic = deck.IsPublic;
        _shareWinrate = deck.ShareWinrate;
        // Built once at construction and never raised as changed, so later edits to deck.Cards do
        // not appear here.
        CardRows = deck.Cards
            .Select(c =>
            {
                // With no resolver or an unknown id, the row shows the raw card id, cost 0 and
                // default rarity, so unresolved cards sort first.
                var card = resolveCard?.Invoke(c.CardId);
                return new DeckCardRowViewModel(card?.Name ?? c.CardId,
                    card?.ManaCost ?? 0, c.Count, card?.Rarity ?? default);
            })
            .OrderBy(r => r.Cost).ThenBy(r => r.Name)
            .ToList();
    }

    public Deck Deck { get; }

    [ObservableProperty] private DeckStats _stats;
    [ObservableProperty] private bool _isPublished;

    /// <summary>Whether this deck advertises its winrate publicly.</summary>
    [ObservableProperty] private bool _shareWinrate;

    /// <summary>Whether the deck page is expanded to show its cards.</summary>
    [ObservableProperty] private bool _isExpanded;

    /// <summary>Whether this deck has a public page on the site.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(PublicToggleText), nameof(PublicToggleTip))]
    private bool _isPublic;

    /// <summary>The deck's public page URL, when it has one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPublicUrl))]
    private string? _publicUrl;

    /// <summary>
    /// An empty string counts as no URL. PublicUrl's attribute raises the change for this property.
    /// </summary>
    public bool HasPublicUrl => !string.IsNullOrEmpty(PublicUrl);

    /// <summary>What the public-page control currently does.</summary>
    public string PublicToggleText => IsPublic ? "Public" : "Make public";

    public string PublicToggleTip => IsPublic
        ? "This deck has a public page on playvault.example — click to make it private again."
        : "Give this deck a public page on playvault.example.";

    [ObservableProperty] private bool _remoteVerified;

    /// <summary>Whether the deck has any card rows to list.</summary>
    public bool HasCards => CardRows.Count > 0;

    public string Name => Deck.Name;
    public string ClassId => Deck.ClassId;
    public string ClassLabel => HearthstoneClasses.Display(Deck.ClassId);
    public string FormatText => Deck.Format.ToString();
    public int Games => Stats.Games;
    /// <summary>
    /// Winrate is a fraction. WinrateLabel scales it, so 0.716 shows as "72%", and zero games show
    /// an em dash.
    /// </summary>
    public double Winrate => Stats.Winrate;

    /// <summary>"72%" once a winrate exists, else an em dash.</summary>
    public string WinrateLabel =>
        Stats.Games != 0 ? $"{Stats.Winrate * 100:0}%" : "—";

    public string RecordText => $"{Stats.Wins}-{Stats.Losses}";
    public bool IsVerified => Stats.IsVerified;

    /// <summary>Progress toward the verification threshold, 0..1.</summary>
    public double VerifiedProgress =>
        Math.Min(1, Stats.VerifiedGames / (double)DeckStats.VerifiedThreshold);

    /// <summary>
    /// For example, 7 verified games read "7/20 to verify" with a 0.35 bar, and 25 games cap the
    /// bar at 1.
    /// </summary>
    public string VerifiedProgressText => IsVerified
        ? "Verified winrate"
        : $"{Stats.VerifiedGames}/{DeckStats.VerifiedThreshold} to verify";
}
