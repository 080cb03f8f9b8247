namespace BRIDATIA.Core.Models;

/// <summary>One player's facts from a completed match.</summary>
public sealed record MatchPlayer
{
    /// <summary>Display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>This player's hero class id.</summary>
    public string ClassId { get; init; } = "neutral";

    /// <summary>Raw hero card id; <c>null</c> when absent.</summary>
    public string? HeroCardId { get; init; }

    /// <summary>Ranked play rank; <c>null</c> when absent.</summary>
    public int? Rank { get; init; }

    /// <summary>Legend rank; <c>null</c> when absent.</summary>
    public int? Legend { get; init; }

    /// <summary>Whether this record is the local player's own.</summary>
    public bool IsLocalPlayer { get; init; }
}
