namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Zone an entity can sit in, per client logs.
/// </summary>
public enum HsZone
{
  /// <summary>
  /// Unknown is the default value, zero.
  /// </summary>
  Unknown,
  Deck,
  Hand,
  Play,
  Graveyard,
  Secret,
  SetAside,
  RemovedFromGame,
}
