/*
 * Wraps one Match and recomputes every display string from it on each property read, caching
 * nothing. Class labels come from HearthstoneClasses.Display. SubText combines the coin, turn and
 * mode texts into one line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

/// <summary>A row in the match history list — projects on demand, never stored.</summary>
public sealed class MatchRowViewModel
{
    public MatchRowViewModel(Match match) => Match = match;
    public Match Match { get; }

    public MatchOutcome Outcome => Match.Outcome;
    public bool IsWin => Match.Outcome == MatchOutcome.Win;

    public string OpponentClassId => Match.Opponent.ClassId;
    public string OpponentLabel => HearthstoneClasses.Display(Match.Opponent.ClassId);
    public string PlayerClassId => Match.Player.ClassId;
    public string PlayerLabel => HearthstoneClasses.Display(Match.Player.ClassId);

    public string CoinText => Match.WentFirst ? "First" : "Coin";
    public string TurnsText => $"{Match.Turns} turns";
    /// <summary>
    /// Under a minute it shows truncated seconds, otherwise truncated whole minutes. For example,
    /// 59.9 s gives "59s" and 125 s gives "2m".
    /// </summary>
    public string DurationText => Match.Duration < TimeSpan.FromMinutes(1)
        ? $"{(int)Match.Duration.TotalSeconds}s"
        : $"{(int)Match.Duration.TotalMinutes}m";

    /// <summary>
    /// Ranked and Casual append the format unless it is Unknown, and TrimEnd drops the trailing
    /// space, giving plain "Ranked". Unlisted modes show the format name, or "—" when the format is
    /// unknown.
    /// </summary>
    public string WhereText => Match.Mode switch
    {
        GameMode.Ranked => ("Ranked " + (Match.Format != DeckFormat.Unknown ? Match.Format.ToString() : "")).TrimEnd(),
        GameMode.Casual => ("Casual " + (Match.Format != DeckFormat.Unknown ? Match.Format.ToString() : "")).TrimEnd(),
        GameMode.Arena => "Arena",
        GameMode.Brawl => "Tavern Brawl",
        GameMode.Friendly => "Friendly",
        GameMode.Practice => "Solo Adventure",
        GameMode.Battlegrounds => "Battlegrounds",
        GameMode.Duels => "Duels",
        _ => Match.Format != DeckFormat.Unknown ? Match.Format.ToString() : "—",
    };

    /// <summary>
    /// Filters out empty parts and the "—" placeholder. CoinText and TurnsText are never empty, so
    /// only WhereText can be dropped.
    /// </summary>
    public string SubText => string.Join(" · ", new[] { CoinText, TurnsText, WhereText }.Where(s => s.Length > 0 && s != "—"));
    public DateTimeOffset When => Match.StartedAt;
    /// <summary>
    /// True only for matches whose source is Client.
    /// </summary>
    public bool IsVerified => Match.Source == MatchSource.Client;
}
