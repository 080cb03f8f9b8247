using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

// Payload contracts for the companion backend.

public sealed record DeviceLogin(
    string DeviceCode,
    string UserCode,          // short code the user types at verification_url
    string VerificationUrl,
    int ExpiresInSeconds,
    int IntervalSeconds);

public sealed record UploadResult(bool Accepted, string? Error = null);

/// <summary>Gamestats feed entry.</summary>
public sealed record GameFeedEntry(
    string Game,
    string? Username,
    string? DeckClass,      // hero class of the player's deck
    string? OpponentClass,  // hero class the opponent reported
    string? PlayedAt,       // ISO 8601, null when not reported
    bool FromOpponent = false); // opponent reported this match
