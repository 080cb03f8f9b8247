namespace BRIDATIA.Core.Models;

/// <summary>
/// Static metadata about a supported game: name, branding color, and which
/// integrations are available. Used for UI headers, install/list selectors,
/// and routing decks/match batches to the right vendor pipeline.
/// </summary>
public sealed record GameDescriptor
{
    public required GameId Id { get; init; }
    public required string Name { get; init; }
    public required string Publisher { get; init; }
    public string AccentColor { get; init; } = "#3FB6FF";
    public string IconPath { get; init; } = string.Empty;
    /// <summary>
    /// Games count as available unless a descriptor opts out.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
    /// <summary>
    /// With no initializer, an unset value is the type's default.
    /// </summary>
    public GameCapabilities Capabilities { get; init; }
}
