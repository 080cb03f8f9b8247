/*
 * Combines two memory readers so that each feature read asks the primary first and consults the
 * fallback only when the primary returns null. A single call can therefore mix sources across
 * features.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Prefers the primary memory reader, falling back feature-by-feature to the optional
/// fallback reader.
/// </summary>
public sealed class CompositeMemoryReader : IHearthstoneMemoryReader
{
  private IHearthstoneMemoryReader _primary;
  private IHearthstoneMemoryReader? _fallback;
  public CompositeMemoryReader(IHearthstoneMemoryReader primary, IHearthstoneMemoryReader? fallback)
  {
    _primary = primary;
    _fallback = fallback;
  }

  /// <summary>
  /// Attachment reflects the primary alone, so this can be false while the fallback still supplies
  /// data.
  /// </summary>
  public bool IsAttached => _primary.IsAttached;

  public string? LocalPlayerName => _primary.LocalPlayerName ?? _fallback?.LocalPlayerName;

  /// <summary>
  /// The primary read runs on every call, and a non-null empty list from it is kept without trying
  /// the fallback.
  /// </summary>
  public IReadOnlyList<CollectionCard>? ReadCollection() => _primary.ReadCollection() ?? _fallback?.ReadCollection();

  public IReadOnlyList<HearthstoneDeckData>? ReadDecks() => _primary.ReadDecks() ?? _fallback?.ReadDecks();

  public IReadOnlyList<HearthstonePackData>? ReadPacks() => _primary.ReadPacks() ?? _fallback?.ReadPacks();
}
