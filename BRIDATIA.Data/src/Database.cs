/*
 * Builds one connection string for a SQLite file and hands out freshly opened connections set up
 * for WAL journaling and foreign-key enforcement. Initialize must run before the stores touch the
 * tables. It applies the schema, which is safe to repeat, and then adds any columns an older file
 * lacks. Each store opens its own short-lived connection through Open and disposes it, so no
 * connection is held between calls.
 */
using Microsoft.Data.Sqlite;

namespace BRIDATIA.Data;

/// <summary>
/// Local persistence for captured matches, decks, collection snapshots,
/// settings and pack counts.
/// </summary>
public sealed class Database
{
    private readonly string _connectionString;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the whole script can run on each start without
    /// touching existing data. Timestamps are TEXT holding round-trip ISO strings. The composite
    /// key on pack_stacks is what lets PackStore upsert one row per game and booster.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS matches (
            local_id      TEXT PRIMARY KEY,
            remote_id     TEXT,
            game          TEXT NOT NULL,
            outcome       INTEGER NOT NULL,
            mode          INTEGER NOT NULL,
            format        INTEGER NOT NULL DEFAULT 0,
            source        INTEGER NOT NULL,
            went_first    INTEGER NOT NULL,
            turns         INTEGER NOT NULL,
            duration_sec  INTEGER NOT NULL,
            deck_local_id TEXT,
            deck_code     TEXT,
            player_json   TEXT NOT NULL,
            opponent_json TEXT NOT NULL,
            attestation   TEXT,
            started_at    TEXT NOT NULL,
            ended_at      TEXT NOT NULL,
            uploaded      INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_matches_game ON matches(game, started_at DESC);
        CREATE INDEX IF NOT EXISTS ix_matches_deck ON matches(deck_local_id);

        CREATE TABLE IF NOT EXISTS decks (
            local_id      TEXT PRIMARY KEY,
            remote_id     TEXT,
            source_id     TEXT,
            game          TEXT NOT NULL,
            name          TEXT NOT NULL,
            class_id      TEXT NOT NULL,
            format        INTEGER NOT NULL,
            code          TEXT,
            cards_json    TEXT NOT NULL,
            share_winrate INTEGER NOT NULL DEFAULT 0,
            published     INTEGER NOT NULL DEFAULT 0,
            is_public     INTEGER NOT NULL DEFAULT 0,
            created_at    TEXT NOT NULL,
            updated_at    TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_decks_game ON decks(game);

        CREATE TABLE IF NOT EXISTS collection_snapshots (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            game         TEXT NOT NULL,
            captured_at  TEXT NOT NULL,
            content_hash TEXT NOT NULL,
            cards_json   TEXT NOT NULL,
            uploaded     INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_collection_game ON collection_snapshots(game, captured_at DESC);

        CREATE TABLE IF NOT EXISTS settings (
            key   TEXT PRIMARY KEY,
            value TEXT
        );

        CREATE TABLE IF NOT EXISTS pack_stacks (
            game         TEXT NOT NULL,
            booster_id   INTEGER NOT NULL,
            name         TEXT NOT NULL,
            unopened     INTEGER NOT NULL,
            ever_granted INTEGER NOT NULL,
            captured_at  TEXT NOT NULL,
            PRIMARY KEY (game, booster_id)
        );

        CREATE TABLE IF NOT EXISTS pack_events (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            game        TEXT NOT NULL,
            booster_id  INTEGER NOT NULL,
            name        TEXT NOT NULL,
            kind        INTEGER NOT NULL,
            delta       INTEGER NOT NULL,
            occurred_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_pack_events_game ON pack_events(game, occurred_at DESC);
        """;

    /// <summary>
    /// A null path falls back to AppPaths.DatabaseFile, whose first use runs the AppPaths static
    /// constructor and so creates the root folder. ReadWriteCreate then creates the file itself if
    /// it is missing.
    /// </summary>
    public Database(string? databaseFile = null)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile ?? AppPaths.DatabaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
    }

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    public void Initialize()
    {
        using var conn = Open();
        using (var cmd = conn.CreateCommand())
        {
            // The schema goes out as one command, and Microsoft.Data.Sqlite runs each of its
            // semicolon-separated statements in turn.
            cmd.CommandText = Schema;
            cmd.ExecuteNonQuery();
        }

        // Column-additive migrations for databases created before a column existed.
        // SQLite has no IF NOT EXISTS for ADD COLUMN, so we tolerate the failure.
        foreach (var sql in new[]
        {
            "ALTER TABLE decks ADD COLUMN source_id TEXT",
            "ALTER TABLE matches ADD COLUMN format INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE matches ADD COLUMN deck_code TEXT",
            "ALTER TABLE decks ADD COLUMN published INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE decks ADD COLUMN is_public INTEGER NOT NULL DEFAULT 0",
        })
        {
            // On a newly created file the schema already has each column, so every ALTER fails and
            // falls into the catch. On an older file only the missing columns are added, each with
            // the default that the ALTER declares.
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
                // Column already present.
            }
        }
    }
}
