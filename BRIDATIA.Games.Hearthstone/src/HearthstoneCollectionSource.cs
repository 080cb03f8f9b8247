/*
 * Turns the reader's card list into a collection snapshot. ReadAsync reads the cards once and
 * sorts them by card id using ordinal comparison. Hash then fingerprints the sorted list, so the
 * same contents give the same hash whatever order the reader returned. A null read becomes a null
 * snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// The reader's collection, ordered by card id, with a short content hash
/// so callers can tell when it changed.
/// </summary>
public sealed class HearthstoneCollectionSource : ICollectionSource
{
    private readonly IHearthstoneMemoryReader _reader;

    public HearthstoneCollectionSource(IHearthstoneMemoryReader reader)
        => _reader = reader;

    public Task<CollectionSnapshot?> ReadAsync(CancellationToken ct = default)
    {
        var cards = _reader.ReadCollection();
        if (cards is null) return Task.FromResult<CollectionSnapshot?>(null);

        var ordered = cards
            .OrderBy(c => c.CardId, StringComparer.Ordinal)
            .ToList();

        return Task.FromResult<CollectionSnapshot?>(new CollectionSnapshot
        {
            Game        = GameId.Hearthstone,
            Cards       = ordered,
            ContentHash = Hash(ordered),
        });
    }

    private static string Hash(IEnumerable<CollectionCard> cards)
    {
        var sb = new StringBuilder();
        foreach (var c in cards)
            sb.Append(c.CardId).Append(':').Append(c.Normal).Append('/')
              .Append(c.Golden).Append(';');
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest of
        // the joined text.
        return Convert.ToHexString(
                   SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16];
    }
}
