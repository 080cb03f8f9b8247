using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

// Payload contracts for the companion backend.

public sealed record DeviceLogin(
    string DeviceCode,
    string UserCode,          // short code the user types at verification_url
    string VerificationUrl,
    int ExpiresInSeconds,
    int IntervalSeconds);

public sealed record UploadResult(BatchUploadOutcome Outcome, string? RemoteId = null, string? Message = null)
{
    public bool Accepted => Outcome == BatchUploadOutcome.Accepted;
}

/// <summary>Gamestats feed entry.</summary>
public sealed record GameFeedEntry
{
    public string Game { get; init; } = "";
    public string? Player { get; init; }                // null when shared anonymously
    public string PlayerClass { get; init; } = "";      // hero class of the player's deck
    public string OpponentClass { get; init; } = "";    // hero class the opponent reported
    public string? Winner { get; init; }                // "player", "opponent" or "tie"
    public DateTimeOffset At { get; init; }             // when the match ended
}
