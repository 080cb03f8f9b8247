namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// One stack of packs. Thin data; the pack source maps these into
/// <see cref="BRIDATIA.Core.Models.PackStack"/> so Core never imports a game.
/// </summary>
public sealed record HearthstonePackData(int BoosterId,
                                         string Name,
                                         int Unopened,
                                         int EverGranted);
