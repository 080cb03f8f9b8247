/*
 * Totals a deck's results with one aggregate query over the matches table and returns them as
 * DeckStats. The four conditional sums arrive together in a single row, so the counts come from
 * one pass over the rows.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

/// <summary>Derives deck statistics. Wins and losses count all matches of the deck; verified counts
/// only matches from source 0 that carry an attestation.</summary>
public interface IDeckStatsService
{
    Task<DeckStats> ComputeAsync(string deckLocalId);
}

public sealed class DeckStatsService : IDeckStatsService
{
    private readonly Database _db;
    public DeckStatsService(Database db) => _db = db;

    public async Task<DeckStats> ComputeAsync(string deckLocalId)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // Rows with an outcome other than 1 or 2 add to none of the four sums.
            cmd.CommandText = @"SELECT
  SUM(CASE WHEN outcome=1 THEN 1 ELSE 0 END),
  SUM(CASE WHEN outcome=2 THEN 1 ELSE 0 END),
  SUM(CASE WHEN outcome=1 AND source=0 AND attestation IS NOT NULL THEN 1 ELSE 0 END),
  SUM(CASE WHEN outcome=2 AND source=0 AND attestation IS NOT NULL THEN 1 ELSE 0 END)
FROM matches WHERE deck_local_id=$d;";
            cmd.Parameters.AddWithValue("$d", deckLocalId);
            await using var r = await cmd.ExecuteReaderAsync();
            // An aggregate without GROUP BY always yields one row, so the read result is not
            // checked; with no matches for the deck every SUM is NULL.
            await r.ReadAsync();
            // NULL sums become 0, so a deck with no matches gets Wins, Losses, VerifiedWins and
            // VerifiedLosses all equal to 0.
            int SumOrZero(int i) => r.IsDBNull(i) ? 0 : r.GetInt32(i);
            return new DeckStats
            {
                DeckLocalId = deckLocalId,
                Wins = SumOrZero(0), Losses = SumOrZero(1), VerifiedWins = SumOrZero(2), VerifiedLosses = SumOrZero(3)
            };
        }
        finally { await conn.DisposeAsync(); }
    }
}
