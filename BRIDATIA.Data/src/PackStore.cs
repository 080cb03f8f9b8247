/*
 * Compares a new capture of a game's booster stacks with the stored one and records the
 * differences. UpdateAsync does its read, its stack writes and its event inserts inside one
 * transaction, so a failure part way leaves the earlier snapshot and event log as they were. The
 * other methods only read what UpdateAsync stored.
 */
using Microsoft.Data.Sqlite;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

/// <summary>Persists the per-stack pack snapshot and derives open/acquire events from its deltas.</summary>
public sealed class PackStore : IPackStore
{
    private readonly Database _db;

    public PackStore(Database db) => _db = db;

    public async Task<IReadOnlyList<PackEvent>> UpdateAsync(GameId game, IReadOnlyList<PackStack> stacks)
    {
        var events = new List<PackEvent>();
        await using var conn = _db.Open();
        await using var tx = await conn.BeginTransactionAsync();

        // Prior snapshot, if any.
        var previous = new Dictionary<int, (int unopened, int everGranted)>();
        // The prior snapshot, keyed by booster id, is read inside the transaction, so the
        // comparison and the writes see the same state.
        using (var read = conn.CreateCommand())
        {
            read.Transaction = (SqliteTransaction)tx;
            read.CommandText = "SELECT booster_id, unopened, ever_granted FROM pack_stacks WHERE game=$g";
            read.Parameters.AddWithValue("$g", game.Value);
            await using var r = await read.ExecuteReaderAsync();
            while (await r.ReadAsync())
                previous[r.GetInt32(0)] = (r.GetInt32(1), r.GetInt32(2));
        }

        // When the game has no stored stacks at all, the capture is only saved and yields no
        // events, so an existing inventory is not reported as newly acquired. A booster missing
        // from the prior snapshot likewise yields no events.
        var firstCapture = previous.Count == 0;
        var now = DateTimeOffset.UtcNow;

        foreach (var stack in stacks)
        {
            if (!firstCapture && previous.TryGetValue(stack.BoosterId, out var prior))
            {
                // Example: prior unopened 3 and granted 10, now unopened 2 and granted 12. That
                // gives grantedDelta 2 and opens 3 + 2 - 2 = 3, so one Acquired event of 2 and one
                // Opened event of 3. A drop in the granted total counts as 0 in opens and adds no
                // Acquired event.
                var grantedDelta = stack.EverGranted - prior.everGranted;
                // opens = packs granted that are no longer unopened
                var opens = prior.unopened + Math.Max(0, grantedDelta) - stack.Unopened;

                if (grantedDelta > 0)
                    events.Add(new PackEvent
                    {
                        Game = game,
                        BoosterId = stack.BoosterId,
                        Name = stack.Name,
                        Kind = PackEventKind.Acquired,
                        Delta = grantedDelta,
                        OccurredAt = now,
                    });

                if (opens > 0)
                    events.Add(new PackEvent
                    {
                        Game = game,
                        BoosterId = stack.BoosterId,
                        Name = stack.Name,
                        Kind = PackEventKind.Opened,
                        Delta = opens,
                        OccurredAt = now,
                    });
            }

            // The composite key makes INSERT OR REPLACE an upsert per booster, and stacks absent
            // from this capture keep their stored rows.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            cmd.CommandText = """
                INSERT OR REPLACE INTO pack_stacks (game, booster_id, name, unopened, ever_granted, captured_at)
                VALUES ($g,$id,$n,$u,$e,$c);
                """;
            cmd.Parameters.AddWithValue("$g", game.Value);
            cmd.Parameters.AddWithValue("$id", stack.BoosterId);
            cmd.Parameters.AddWithValue("$n", stack.Name);
            cmd.Parameters.AddWithValue("$u", stack.Unopened);
            cmd.Parameters.AddWithValue("$e", stack.EverGranted);
            cmd.Parameters.AddWithValue("$c", now.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }

        // Events are written after every stack, and all of them share the timestamp now, so one
        // update's events tie when ordered by occurred_at.
        foreach (var ev in events)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            cmd.CommandText = """
                INSERT INTO pack_events (game, booster_id, name, kind, delta, occurred_at)
                VALUES ($g,$id,$n,$k,$d,$o);
                """;
            cmd.Parameters.AddWithValue("$g", ev.Game.Value);
            cmd.Parameters.AddWithValue("$id", ev.BoosterId);
            cmd.Parameters.AddWithValue("$n", ev.Name);
            cmd.Parameters.AddWithValue("$k", (int)ev.Kind);
            cmd.Parameters.AddWithValue("$d", ev.Delta);
            cmd.Parameters.AddWithValue("$o", ev.OccurredAt.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }

        // Nothing is visible to other connections until this commit. Disposing the transaction
        // without committing, as an exception would, rolls every write back.
        await tx.CommitAsync();
        return events;
    }

    public async Task<IReadOnlyList<PackStack>> GetAllAsync(GameId game)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT booster_id, name, unopened, ever_granted FROM pack_stacks WHERE game=$g";
        cmd.Parameters.AddWithValue("$g", game.Value);
        var list = new List<PackStack>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PackStack
            {
                Game = game,
                BoosterId = r.GetInt32(0),
                Name = r.GetString(1),
                Unopened = r.GetInt32(2),
                EverGranted = r.GetInt32(3),
            });
        return list;
    }

    public async Task<DateTimeOffset?> GetLastCapturedAsync(GameId game)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(captured_at) FROM pack_stacks WHERE game=$g";
        cmd.Parameters.AddWithValue("$g", game.Value);
        // MAX on the text column gives the latest time because every value is written in UTC with
        // the O format, so text order and time order agree. When there are no rows, MAX gives
        // NULL, which is not a string, so the result is null, the same as for an unparsable value.
        return (await cmd.ExecuteScalarAsync()) is string s && DateTimeOffset.TryParse(s, out var v) ? v : null;
    }

    public async Task<IReadOnlyList<PackEvent>> GetRecentEventsAsync(GameId game, int take = 30)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        // Returned newest first by occurred_at, and Game is filled from the argument rather than
        // read from the row.
        cmd.CommandText = """
            SELECT booster_id, name, kind, delta, occurred_at FROM pack_events
            WHERE game=$g ORDER BY occurred_at DESC LIMIT $t;
            """;
        cmd.Parameters.AddWithValue("$g", game.Value);
        cmd.Parameters.AddWithValue("$t", take);
        var list = new List<PackEvent>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PackEvent
            {
                Game = game,
                BoosterId = r.GetInt32(0),
                Name = r.GetString(1),
                Kind = (PackEventKind)r.GetInt32(2),
                Delta = r.GetInt32(3),
                OccurredAt = DateTimeOffset.Parse(r.GetString(4)),
            });
        return list;
    }
}
