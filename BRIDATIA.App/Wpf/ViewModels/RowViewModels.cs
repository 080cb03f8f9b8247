/*
 * Display adapters that turn match and deck models into strings and flags that are ready to bind
 * for list rows. MatchRowViewModel and DeckCardRowViewModel are fixed once built. DeckRowViewModel
 * adds observable stats, publish, share and expansion state, seeded from the deck, and builds its
 * sorted card list once, at construction, through an optional card lookup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

public sealed class MatchRowViewModel
{
    public MatchRowViewModel(Match match) => Match = match;

    public Match Match { get; }
    public MatchOutcome Outcome => Match.Outcome;
    public bool IsWin => Match.Outcome == MatchOutcome.Win;
    public string? OpponentClassId => Match.Opponent.ClassId;
    public string OpponentLabel => HearthstoneClasses.Display(Match.Opponent.ClassId);
    public string? PlayerClassId => Match.Player.ClassId;
    public string PlayerLabel => HearthstoneClasses.Display(Match.Player.ClassId);
    public string CoinText => Match.WentFirst ? "First" : "Coin";
    public string TurnsText => $"{Match.Turns} turns";
    /// <summary>
    /// Below one minute the duration shows seconds, otherwise truncated whole minutes: 45 s gives
    /// "45s" and 90 s gives "1m".
    /// </summary>
    public string DurationText => Match.Duration >= TimeSpan.FromMinutes(1)
        ? $"{(int)Match.Duration.TotalMinutes}m"
        : $"{(int)Match.Duration.TotalSeconds}s";
    /// <summary>
    /// Ranked and Casual append the format unless it is None, and TrimEnd then removes the trailing
    /// space, giving just "Casual". Unlisted modes fall back to the format name or "—".
    /// </summary>
    public string WhereText => Match.Mode switch
    {
        GameMode.Ranked => $"Ranked {(Match.Format != DeckFormat.None ? Match.Format.ToString() : "")}".TrimEnd(),
        GameMode.Casual => $"Casual {(Match.Format != DeckFormat.None ? Match.Format.ToString() : "")}".TrimEnd(),
        GameMode.Arena => "Arena",
        GameMode.TavernBrawl => "Tavern Brawl",
        GameMode.Friendly => "Friendly",
        GameMode.SoloAdventure => "Solo Adventure",
        GameMode.Battlegrounds => "Battlegrounds",
        GameMode.Duels => "Duels",
        _ => Match.Format != DeckFormat.None ? Match.Format.ToString() : "—"
    };
    /// <summary>
    /// The parts are joined with " · ", dropping empty ones and the "—" placeholder, for example
    /// "First · 7 turns · Arena".
    /// </summary>
    public string SubText => string.Join(" · ", new[] { CoinText, TurnsText, WhereText }.Where(s => s.Length > 0 && s != "—"));
    public DateTimeOffset When => Match.StartedAt;
    /// <summary>
    /// A match counts as verified only when the source check passes and an attestation is present.
    /// </summary>
    public bool IsVerified => Match.Source == MatchSource.Blizzard && Match.Attestation is not null;
}

public sealed partial class DeckRowViewModel : ObservableObject
{
    public DeckRowViewModel(Deck deck, DeckStats stats, Func<string, Card?>? resolveCard = null)
    {
        Deck = deck;
        _stats = stats;
        _isPublished = deck.IsPublished;
        _shareWinrate = deck.ShareWinrate;
        // Mana-curve order (cost, then name) for the expandable list.
        CardRows = deck.Cards
            .Select(c => { var card = resolveCard?.Invoke(c.CardId); return new DeckCardRowViewModel(card?.Name ?? c.CardId, card?.ManaCost ?? 0, c.Count, card?.Rarity ?? CardRarity.Free); })
            .OrderBy(r => r.Cost).ThenBy(r => r.Name)
            .ToList();
    }

    public Deck Deck { get; }
    public IReadOnlyList<DeckCardRowViewModel> CardRows { get; }
    public bool HasCards => CardRows.Count > 0;
    public string Name => Deck.Name;
    public string? ClassId => Deck.ClassId;
    public string ClassLabel => HearthstoneClasses.Display(Deck.ClassId);
    public string FormatText => Deck.Format.ToString();
    public int Games => Stats.Games;
    public double Winrate => Stats.Winrate;
    /// <summary>
    /// Zero games shows "—" instead of "0%". Otherwise the winrate is read as a fraction, so 0.6
    /// becomes "60%".
    /// </summary>
    public string WinrateLabel => Stats.Games == 0 ? "—" : $"{Stats.Winrate * 100:0}%";
    public string RecordText => $"{Stats.Wins}-{Stats.Losses}";
    public bool IsVerified => Stats.IsVerified;
    /// <summary>
    /// Progress toward VerifiedThreshold is capped at 1, and the double cast avoids integer
    /// division.
    /// </summary>
    public double VerifiedProgress => Math.Min(1.0, Stats.VerifiedGames / (double)DeckStats.VerifiedThreshold);
    public string VerifiedProgressText => Stats.IsVerified ? "Verified winrate" : $"{Stats.VerifiedGames}/{DeckStats.VerifiedThreshold} to verify";

    [ObservableProperty] private DeckStats _stats;
    [ObservableProperty] private bool _isPublished;
    [ObservableProperty] private bool _shareWinrate;
    [ObservableProperty] private bool _isExpanded;
}

/// One line of the expandable deck card list — name, mana cost and copy count.
public sealed class DeckCardRowViewModel(string name, int cost, int count, CardRarity rarity)
{
    public string Name { get; } = name;
    public int Cost { get; } = cost;
    /// <summary>
    /// A single copy shows no count, and two copies show "×2".
    /// </summary>
    public string CountText { get; } = count > 1 ? $"×{count}" : "";
    public bool IsLegendary { get; } = rarity == CardRarity.Legendary;
}
