/*
 * Declares match storage: adding, listing recent or per-deck matches, tracking pending uploads by
 * remote id, and counting per game.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

public interface IMatchStore
{
    Task AddAsync(Match match);
    Task<IReadOnlyList<Match>> GetRecentAsync(GameId game, int take = 50);
    Task<IReadOnlyList<Match>> GetForDeckAsync(string deckLocalId);
    Task<IReadOnlyList<Match>> GetPendingUploadAsync();
    Task MarkUploadedAsync(string localId, string remoteId);
    Task<int> CountAsync(GameId game);
}
