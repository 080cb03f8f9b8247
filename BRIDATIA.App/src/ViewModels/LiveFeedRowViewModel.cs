/*
 * Turns one game feed entry into an immutable display row with lower-cased class ids, a one-line
 * sentence and a win flag.
 */
using System;

namespace BRIDATIA.App.ViewModels;

/// <summary>Hub row: player class → opponent class.</summary>
public sealed class LiveFeedRowViewModel
{
    public LiveFeedRowViewModel(Api.GameFeedEntry entry)
    {
        PlayerClassId = entry.PlayerClass.ToLowerInvariant();
        OpponentClassId = entry.OpponentClass.ToLowerInvariant();
        // Only the exact strings "player" and "opponent" count as a result; any other Winner
        // value, null included, reads as a tie and leaves IsWin false.
        var outcome = entry.Winner switch
        {
            "player" => "beat",
            "opponent" => "lost to",
            _ => "tied",
        };
        Text = $"{entry.Player ?? "Someone"} · {Games.Hearthstone.HearthstoneClasses.Display(entry.PlayerClass.ToLowerInvariant())} " +
               $"{outcome} {Games.Hearthstone.HearthstoneClasses.Display(entry.OpponentClass.ToLowerInvariant())}";
        When = entry.At;
        IsWin = entry.Winner == "player";
    }

    public string PlayerClassId { get; }
    public string OpponentClassId { get; }

    public string Text { get; }
    public DateTimeOffset When { get; }
    public bool IsWin { get; }
}
