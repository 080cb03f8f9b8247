/*
 * Stores snapshots of a card collection in an SQLite table and reads back the newest one for a
 * game. Each call opens its own connection from the shared Database and disposes it in a finally
 * block, so no connection is held between calls. Cards go in as one JSON string and the capture
 * time as round-trip text, and the read side parses both back.
 */
using Microsoft.Data.Sqlite;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

public interface ICollectionStore
{
    Task SaveAsync(CollectionSnapshot snapshot);
    Task<CollectionSnapshot?> GetLatestAsync(GameId game);
}

public sealed class CollectionStore : ICollectionStore
{
    private readonly Database _db;
    public CollectionStore(Database db) => _db = db;

    public async Task SaveAsync(CollectionSnapshot s)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // Every call inserts a new row with uploaded set to 0; the statement does not compare
            // content_hash against earlier rows.
            cmd.CommandText = @"INSERT INTO collection_snapshots (game, captured_at, content_hash, cards_json, uploaded)
VALUES ($g,$c,$h,$cards,0);";
            cmd.Parameters.AddWithValue("$g", s.Game.Value);
            // The "O" format keeps the offset and full precision, and DateTimeOffset.Parse in
            // GetLatestAsync reads that text back.
            cmd.Parameters.AddWithValue("$c", s.CapturedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$h", s.ContentHash);
            cmd.Parameters.AddWithValue("$cards", Json.Write(s.Cards));
            await cmd.ExecuteNonQueryAsync();
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task<CollectionSnapshot?> GetLatestAsync(GameId game)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // The newest row is chosen by sorting the stored captured_at text, not a native date
            // column.
            cmd.CommandText = "SELECT captured_at, content_hash, cards_json FROM collection_snapshots WHERE game=$g ORDER BY captured_at DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$g", game.Value);
            await using var r = await cmd.ExecuteReaderAsync();
            // A game with no snapshot yields null rather than an empty snapshot.
            if (!await r.ReadAsync()) return null;
            return new CollectionSnapshot
            {
                Game = game,
                CapturedAt = DateTimeOffset.Parse(r.GetString(0)),
                ContentHash = r.GetString(1),
                Cards = Json.Read<List<CollectionCard>>(r.GetString(2))
            };
        }
        finally { await conn.DisposeAsync(); }
    }
}
