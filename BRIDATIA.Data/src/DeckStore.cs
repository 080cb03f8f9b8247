/*
 * Saves, lists, fetches and deletes decks in an SQLite table, opening and disposing one connection
 * per call. UpsertAsync writes all fourteen columns from a Deck, and Read rebuilds a Deck from the
 * same columns by position. Cards travel as a JSON string, timestamps as round-trip text and flags
 * as 0/1 integers, and each read reverses those encodings.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

public interface IDeckStore
{
    Task UpsertAsync(Deck deck);
    Task<IReadOnlyList<Deck>> GetAllAsync(GameId game);
    Task<Deck?> GetAsync(string localId);
    Task DeleteAsync(string localId);
}

public sealed class DeckStore : IDeckStore
{
    private readonly Database _db;
    public DeckStore(Database db) => _db = db;

    public async Task UpsertAsync(Deck d)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // INSERT OR REPLACE deletes any row that conflicts on a unique key and inserts the new
            // one, so every column is rewritten from the Deck and no stored field is merged in.
            cmd.CommandText = @"INSERT OR REPLACE INTO decks
  (local_id, remote_id, source_id, game, name, class_id, format, code, cards_json,
   share_winrate, created_at, updated_at, published, is_public)
VALUES ($id,$rid,$sid,$game,$name,$cls,$fmt,$code,$cards,$share,$created,$updated,$pub,$public);";
            cmd.Parameters.AddWithValue("$id", d.LocalId);
            // Null optional strings are bound as DBNull so they are stored as SQL NULL, which Read
            // turns back into null.
            cmd.Parameters.AddWithValue("$rid", (object?)d.RemoteId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sid", (object?)d.SourceId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$game", d.Game.Value);
            cmd.Parameters.AddWithValue("$name", d.Name);
            cmd.Parameters.AddWithValue("$cls", d.ClassId);
            cmd.Parameters.AddWithValue("$fmt", (int)d.Format);
            cmd.Parameters.AddWithValue("$code", (object?)d.Code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cards", Json.Write(d.Cards));
            // Booleans are stored as 1 or 0; Read treats only the value 1 as true.
            cmd.Parameters.AddWithValue("$share", d.ShareWinrate ? 1 : 0);
            cmd.Parameters.AddWithValue("$created", d.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$updated", d.UpdatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$pub", d.Published ? 1 : 0);
            cmd.Parameters.AddWithValue("$public", d.IsPublic ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// The order of these columns fixes the indexes Read uses; changing one without the other
    /// shifts every field after the change.
    /// </summary>
    private const string Cols = "local_id,remote_id,source_id,game,name,class_id,format,code,cards_json,share_winrate,created_at,updated_at,published,is_public";

    /// <summary>
    /// Expects a reader positioned on a row selected with Cols, so index 0 is local_id and index 13
    /// is is_public.
    /// </summary>
    private static Deck Read(SqliteDataReader r) => new()
    {
        LocalId = r.GetString(0),
        RemoteId = r.IsDBNull(1) ? null : r.GetString(1),
        SourceId = r.IsDBNull(2) ? null : r.GetString(2),
        Game = new GameId(r.GetString(3)),
        Name = r.GetString(4),
        ClassId = r.GetString(5),
        Format = (DeckFormat)r.GetInt32(6),
        Code = r.IsDBNull(7) ? null : r.GetString(7),
        Cards = Json.Read<List<DeckCard>>(r.GetString(8)),
        ShareWinrate = r.GetInt32(9) == 1,
        CreatedAt = DateTimeOffset.Parse(r.GetString(10)),
        UpdatedAt = DateTimeOffset.Parse(r.GetString(11)),
        Published = r.GetInt32(12) == 1,
        IsPublic = r.GetInt32(13) == 1,
    };

    public async Task<IReadOnlyList<Deck>> GetAllAsync(GameId game)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // Only the constant column list is interpolated; the game value is still bound as a
            // parameter. Decks come back newest first by updated_at text.
            cmd.CommandText = $"SELECT {Cols} FROM decks WHERE game=$g ORDER BY updated_at DESC";
            cmd.Parameters.AddWithValue("$g", game.Value);
            var list = new List<Deck>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(Read(r));
            return list;
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task<Deck?> GetAsync(string localId)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT {Cols} FROM decks WHERE local_id=$id";
            cmd.Parameters.AddWithValue("$id", localId);
            await using var r = await cmd.ExecuteReaderAsync();
            // An unknown localId gives null instead of throwing.
            return await r.ReadAsync() ? Read(r) : null;
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task DeleteAsync(string localId)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // Deleting an id that is not present affects zero rows and raises no error, since the
            // row count is discarded.
            cmd.CommandText = "DELETE FROM decks WHERE local_id=$id";
            cmd.Parameters.AddWithValue("$id", localId);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { await conn.DisposeAsync(); }
    }
}
