namespace BRIDATIA.Core.Models;

/// <summary>
/// Describes a game supported by BRIDATIA. Drives UI styling (accent color, icon) and
/// tells the rest of the app what features are toggleable for this game (e.g. Hero
/// Power targeting only exists in HS; curve/mana-cost analysis is universal but
/// computed per-game from each card's cost attribute).
/// </summary>
public sealed record GameDescriptor
{
    public required GameId Id { get; init; }
    public required string Name { get; init; }
    public required string Publisher { get; init; }
    /// <summary>Hex ARGB or `#RRGGBB` accent shown behind the game icon and as the active nav tint.</summary>
    public string AccentColor { get; init; } = "#3FB6FF";
    /// <summary>Path to the square icon bitmap (blue + white variants chosen at render time).</summary>
    public string IconPath { get; init; } = string.Empty;
    /// <summary>False until the game ships in the app (Planned games stay in the selector but are greyed).</summary>
    public bool IsAvailable { get; init; } = true;
    /// <summary>
    /// Defaults to default! with no real value, so every creator must set Capabilities before it is
    /// read.
    /// </summary>
    public GameCapabilities Capabilities { get; init; } = default!;
}
