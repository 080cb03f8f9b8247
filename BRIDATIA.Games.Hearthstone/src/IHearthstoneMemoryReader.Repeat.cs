using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// A read of live Hearthstone client state. Each feature method returns null when that
/// feature cannot be read this time (client not running, memory layout changed, field not
/// populated yet) so callers can fall back feature-by-feature.
/// </summary>
public interface IHearthstoneMemoryReader
{
  /// <summary>A game process is attached and memory is readable.</summary>
  bool IsAttached { get; }

  /// <summary>Local player BattleTag (e.g. "Player#1234"), no discriminator cleanup.</summary>
  string? LocalPlayerName { get; }

  /// <summary>
  /// Returns null, never an empty list, when no owned cards can be read.
  /// </summary>
  IReadOnlyList<CollectionCard>? ReadCollection();

  IReadOnlyList<HearthstoneDeckData>? ReadDecks();

  /// <summary>
  /// Returns null when there are no packs, so an empty result and an unreadable one look the same.
  /// </summary>
  IReadOnlyList<HearthstonePackData>? ReadPacks();
}
