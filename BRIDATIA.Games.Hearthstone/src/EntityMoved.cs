namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// What moved, and where from → to.
/// </summary>
public sealed record EntityMoved(HsEntity Entity, HsZone From, HsZone To);
