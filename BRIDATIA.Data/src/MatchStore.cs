/*
 * Saves and loads captured matches in the matches table. Enums become integers, timestamps become
 * round-trip strings, and player and attestation objects become JSON through the shared Json
 * helper. AddAsync upserts by local id while keeping the upload flag. GetPendingUploadAsync lists
 * rows not yet sent, and MarkUploadedAsync sets the flag afterwards, so the sync order is pending,
 * upload, mark. Every query shares SelectCols and the positional Read mapper.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Data;

/// <summary>
/// Web defaults write camelCase names and read names case-insensitively, so the same options must
/// be used both ways for stored JSON to round-trip.
/// </summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T? Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}

public sealed class MatchStore : IMatchStore
{
    private readonly Database _db;

    public MatchStore(Database db) => _db = db;

    public async Task AddAsync(Match m)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        // INSERT OR REPLACE overwrites any row with the same local_id, and the COALESCE subquery
        // carries over that row's uploaded value. Re-saving an already uploaded match therefore
        // does not queue it again, while a new row starts at 0.
        cmd.CommandText = """
            INSERT OR REPLACE INTO matches
              (local_id, remote_id, game, outcome, mode, format, source, went_first, turns,
               duration_sec, deck_local_id, player_json, opponent_json, attestation,
               started_at, ended_at, deck_code, uploaded)
            VALUES ($id,$rid,$game,$out,$mode,$fmt,$src,$first,$turns,$dur,$deck,$pj,$oj,$att,$s,$e,$code,
               COALESCE((SELECT uploaded FROM matches WHERE local_id=$id),0));
            """;
        cmd.Parameters.AddWithValue("$id", m.LocalId);
        cmd.Parameters.AddWithValue("$rid", (object?)m.RemoteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$game", m.Game.Value);
        cmd.Parameters.AddWithValue("$out", (int)m.Outcome);
        cmd.Parameters.AddWithValue("$mode", (int)m.Mode);
        cmd.Parameters.AddWithValue("$fmt", (int)m.Format);
        cmd.Parameters.AddWithValue("$src", (int)m.Source);
        // WentFirst is a plain bool: stored as 1 or 0.
        cmd.Parameters.AddWithValue("$first", m.WentFirst != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$turns", m.Turns);
        // The cast truncates fractional seconds, so a 90.7 second match is stored as 90.
        cmd.Parameters.AddWithValue("$dur", (long)m.Duration.TotalSeconds);
        cmd.Parameters.AddWithValue("$deck", (object?)m.DeckLocalId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pj", Json.Write(m.Player));
        cmd.Parameters.AddWithValue("$oj", Json.Write(m.Opponent));
        cmd.Parameters.AddWithValue("$att", m.Attestation is null ? DBNull.Value : Json.Write(m.Attestation));
        cmd.Parameters.AddWithValue("$code", (object?)m.DeckCode ?? DBNull.Value);
        // The O format keeps the offset, which DateTimeOffset.Parse in Read restores.
        cmd.Parameters.AddWithValue("$s", m.StartedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$e", m.EndedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The ordinals follow the column order of SelectCols, so a column added to one must be added
    /// at the same position in the other. Player and opponent JSON are taken to deserialize to
    /// non-null values.
    /// </summary>
    private static Match Read(SqliteDataReader r) => new()
    {
        LocalId = r.GetString(0),
        RemoteId = r.IsDBNull(1) ? null : r.GetString(1),
        Game = new GameId(r.GetString(2)),
        Outcome = (MatchOutcome)r.GetInt32(3),
        Mode = (GameMode)r.GetInt32(4),
        Format = (DeckFormat)r.GetInt32(5),
        Source = (MatchSource)r.GetInt32(6),
        WentFirst = r.GetInt32(7) == 1,
        Turns = r.GetInt32(8),
        Duration = TimeSpan.FromSeconds(r.GetInt64(9)),
        DeckLocalId = r.IsDBNull(10) ? null : r.GetString(10),
        Player = Json.Read<MatchPlayer>(r.GetString(11))!,
        Opponent = Json.Read<MatchPlayer>(r.GetString(12))!,
        Attestation = r.IsDBNull(13) ? null : Json.Read<MatchAttestation>(r.GetString(13)),
        StartedAt = DateTimeOffset.Parse(r.GetString(14)),
        EndedAt = DateTimeOffset.Parse(r.GetString(15)),
        DeckCode = r.IsDBNull(16) ? null : r.GetString(16),
    };

    private const string SelectCols = "local_id,remote_id,game,outcome,mode,format,source,went_first,turns,duration_sec,deck_local_id,player_json,opponent_json,attestation,started_at,ended_at,deck_code";

    public async Task<IReadOnlyList<Match>> GetRecentAsync(GameId game, int take = 50)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        // Ordering compares the stored strings, which sorts by time when all values share one
        // offset. SQLite treats a negative take as no limit.
        cmd.CommandText = $"SELECT {SelectCols} FROM matches WHERE game=$g ORDER BY started_at DESC LIMIT $t";
        cmd.Parameters.AddWithValue("$g", game.Value);
        cmd.Parameters.AddWithValue("$t", take);
        return await ReadAll(cmd);
    }

    public async Task<IReadOnlyList<Match>> GetForDeckAsync(string deckLocalId)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SelectCols} FROM matches WHERE deck_local_id=$d ORDER BY started_at DESC";
        cmd.Parameters.AddWithValue("$d", deckLocalId);
        return await ReadAll(cmd);
    }

    public async Task<IReadOnlyList<Match>> GetPendingUploadAsync()
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        // Returned oldest first, so pending matches come back in the order they were played.
        cmd.CommandText = $"SELECT {SelectCols} FROM matches WHERE uploaded=0 ORDER BY started_at ASC";
        return await ReadAll(cmd);
    }

    public async Task MarkUploadedAsync(string localId, string? remoteId)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        // A null remoteId leaves any stored remote id in place. An unknown localId updates no row
        // and raises no error.
        cmd.CommandText = "UPDATE matches SET uploaded=1, remote_id=COALESCE($r, remote_id) WHERE local_id=$id";
        cmd.Parameters.AddWithValue("$r", (object?)remoteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", localId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> CountAsync(GameId game)
    {
        await using var conn = _db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM matches WHERE game=$g";
        cmd.Parameters.AddWithValue("$g", game.Value);
        // SQLite returns COUNT(*) as a 64-bit integer, hence the conversion.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// All rows are read into a list before returning because each caller disposes its connection
    /// as soon as this completes.
    /// </summary>
    private static async Task<IReadOnlyList<Match>> ReadAll(SqliteCommand cmd)
    {
        var list = new List<Match>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Read(r));
        return list;
    }
}
