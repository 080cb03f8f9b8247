namespace BRIDATIA.Core.Models;

/// <summary>The tokens the sign-in provider issued; kept in session.json.</summary>
public sealed record AuthTokens
{
    public required string AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }

    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt;
}

/// <summary>The signed-in user's profile, as the web API's me endpoint answers it.</summary>
public sealed record UserAccount
{
    public required string Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
    public string? ProfileUrl { get; init; }
    public bool IsSupporter { get; init; }
    public string? CommunityTitle { get; init; }
}
