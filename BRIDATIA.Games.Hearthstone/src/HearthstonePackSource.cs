/*
 * Maps the reader's pack data one-to-one into Hearthstone pack stacks, copying the booster id,
 * name and counts unchanged. A null read gives a null result, not an empty list. The work runs
 * synchronously, so the returned task is already complete and the token is never checked.
 */
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Maps the reader's packs into pack stacks. Null when the reader has none.
/// </summary>
public sealed class HearthstonePackSource : IPackSource
{
    private readonly IHearthstoneMemoryReader _reader;

    public HearthstonePackSource(IHearthstoneMemoryReader reader)
        => _reader = reader;

    public Task<IReadOnlyList<PackStack>?> ReadAsync(
        CancellationToken ct = default)
    {
        var packs = _reader.ReadPacks();
        if (packs is null) return Task.FromResult<IReadOnlyList<PackStack>?>(null);

        return Task.FromResult<IReadOnlyList<PackStack>?>(
            packs.Select(p => new PackStack
            {
                Game          = GameId.Hearthstone,
                BoosterId     = p.BoosterId,
                Name          = p.Name,
                Unopened      = p.Unopened,
                EverGranted   = p.EverGranted,
            }).ToList());
    }
}
