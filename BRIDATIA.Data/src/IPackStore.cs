/*
 * Declares per-game pack storage, where UpdateAsync takes the current stacks and returns pack
 * events alongside read queries.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

public interface IPackStore
{
    Task<IReadOnlyList<PackEvent>> UpdateAsync(GameId game, IReadOnlyList<PackStack> stacks);
    Task<IReadOnlyList<PackStack>> GetAllAsync(GameId game);
    Task<IReadOnlyList<PackEvent>> GetRecentEventsAsync(GameId game, int take = 30);
    Task<DateTimeOffset?> GetLastCapturedAsync(GameId game);
}
