/*
 * Persists matches, decks, pack contents, collection snapshots and settings in SQLite, with one
 * store class for each kind, plus a service that totals a deck's match outcomes. Each public
 * method opens its own connection from the shared Database, runs parameterised SQL and disposes
 * the connection before returning, so calls share no state and need no particular order.
 * Timestamps are stored as round-trip ISO text, except in the pack tables, which use Unix seconds.
 * Booleans are stored as 1 or 0 and enums as their integer values. Only the pack store compares
 * new input with stored state: it diffs page contents against the previous snapshot and logs each
 * increase, all in one transaction.
 */
using System.Data;
using Microsoft.Data.Sqlite;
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

/// <summary>
/// Maps Match objects to rows of the matches table and back, one column per property; nullable
/// properties become SQL NULL.
/// </summary>
public sealed class MatchStore(Database db) : IMatchStore
{
    /// <summary>
    /// The order of these columns is the ordinal contract for ReadAsync, where index 0 is local_id
    /// and index 15 is remote_match_id, so adding or reordering a name here means changing every
    /// ordinal read there.
    /// </summary>
    private const string Cols = "local_id,source_id,game,deck_local_id,opponent,format,rank,started_at,duration_seconds,outcome,coin_flip,turn,source,deck_snapshot_json,uploaded,remote_match_id";

    /// <summary>
    /// Writes every column in one statement; if a row conflicts on a unique column, INSERT OR
    /// REPLACE deletes that row and inserts this one, so saving an existing match overwrites all of
    /// its fields rather than merging them.
    /// </summary>
    public async Task AddAsync(Match m)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO matches
              (local_id, source_id, game, deck_local_id, opponent, format, rank,
               started_at, duration_seconds, outcome, coin_flip, turn, source,
               deck_snapshot_json, uploaded, remote_match_id)
            VALUES ($id,$sid,$game,$deck,$opp,$fmt,$rank,$at,$dur,$out,$coin,$turn,$src,$snap,$up,$rid);
            """;
        cmd.Parameters.AddWithValue("$id", m.LocalId);
        cmd.Parameters.AddWithValue("$sid", (object?)m.SourceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$game", m.Game.Value);
        cmd.Parameters.AddWithValue("$deck", (object?)m.DeckLocalId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$opp", (object?)m.Opponent ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fmt", (object?)m.Format ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rank", (object?)m.Rank ?? DBNull.Value);
        // The "O" format keeps the offset and fractional seconds, and ReadAsync parses this text
        // back with DateTimeOffset.Parse.
        cmd.Parameters.AddWithValue("$at", m.StartedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$dur", (object?)m.DurationSeconds ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$out", (int)m.Outcome);
        cmd.Parameters.AddWithValue("$coin", (object?)m.CoinFlip ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$turn", (object?)m.Turn ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$src", (int)m.Source);
        cmd.Parameters.AddWithValue("$snap", (object?)m.DeckSnapshotJson ?? DBNull.Value);
        // Stored as 1 or 0, and ReadAsync treats only 1 as true; GetPendingUploadAsync selects the
        // rows holding 0.
        cmd.Parameters.AddWithValue("$up", m.Uploaded ? 1 : 0);
        cmd.Parameters.AddWithValue("$rid", (object?)m.RemoteMatchId ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Newest first and at most take rows; SQLite treats a negative LIMIT as no limit.
    /// </summary>
    public Task<IReadOnlyList<Match>> GetRecentAsync(GameId game, int take = 50)
        => ReadAsync($"SELECT {Cols} FROM matches WHERE game=$g ORDER BY started_at DESC LIMIT $t",
            ("$g", game.Value), ("$t", take));

    public Task<IReadOnlyList<Match>> GetForDeckAsync(string deckLocalId)
        => ReadAsync($"SELECT {Cols} FROM matches WHERE deck_local_id=$d ORDER BY started_at DESC",
            ("$d", deckLocalId));

    /// <summary>
    /// Oldest first, so uploads go out in the order the matches started; a row leaves this list
    /// once MarkUploadedAsync sets uploaded to 1.
    /// </summary>
    public Task<IReadOnlyList<Match>> GetPendingUploadAsync()
        => ReadAsync($"SELECT {Cols} FROM matches WHERE uploaded=0 ORDER BY started_at ASC");

    /// <summary>
    /// Sets the flag and the remote id together; an unknown localId matches no row and changes
    /// nothing, without an error.
    /// </summary>
    public async Task MarkUploadedAsync(string localId, string remoteId)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE matches SET uploaded=1, remote_match_id=$r WHERE local_id=$l";
        cmd.Parameters.AddWithValue("$r", remoteId);
        cmd.Parameters.AddWithValue("$l", localId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> CountAsync(GameId game)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM matches WHERE game=$g";
        cmd.Parameters.AddWithValue("$g", game.Value);
        // COUNT(*) always yields one row holding an integer, so the scalar is never null here; the
        // conversion throws OverflowException past int.MaxValue.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Shared reader for the select queries: binds each name and value pair, then builds the whole
    /// list before the reader and connection are disposed, so callers get results that no longer
    /// depend on the connection. With no pairs, the SQL must contain no parameters.
    /// </summary>
    private async Task<IReadOnlyList<Match>> ReadAsync(string sql, params (string, object)[] ps)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Each pair is bound as given, so the value must be a type the SQLite provider can bind,
        // such as string or int.
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        var list = new List<Match>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new Match
            {
                LocalId = r.GetString(0),
                SourceId = r.IsDBNull(1) ? null : r.GetString(1),
                Game = new GameId(r.GetString(2)),
                DeckLocalId = r.IsDBNull(3) ? null : r.GetString(3),
                Opponent = r.IsDBNull(4) ? null : r.GetString(4),
                Format = r.IsDBNull(5) ? null : r.GetString(5),
                Rank = r.IsDBNull(6) ? null : r.GetString(6),
                StartedAt = DateTimeOffset.Parse(r.GetString(7)),
                DurationSeconds = r.IsDBNull(8) ? null : r.GetDouble(8),
                Outcome = (MatchOutcome)r.GetInt32(9),
                CoinFlip = r.IsDBNull(10) ? null : r.GetBoolean(10),
                Turn = r.IsDBNull(11) ? null : r.GetInt32(11),
                Source = (MatchSource)r.GetInt32(12),
                DeckSnapshotJson = r.IsDBNull(13) ? null : r.GetString(13),
                Uploaded = r.GetInt32(14) == 1,
                RemoteMatchId = r.IsDBNull(15) ? null : r.GetString(15),
            });
        // An empty result gives an empty list, not null.
        return list;
    }
}

public interface IDeckStore
{
    Task UpsertAsync(Deck deck);
    Task<IReadOnlyList<Deck>> GetAllAsync(GameId game);
    Task<Deck?> GetAsync(string localId);
    Task DeleteAsync(string localId);
}

/// <summary>
/// Stores decks the same way MatchStore stores matches; the card list is saved as JSON text in one
/// column, not as separate rows.
/// </summary>
public sealed class DeckStore(Database db) : IDeckStore
{
    /// <summary>
    /// Column order must match the ordinals used in Read, from 0 for local_id to 12 for updated_at.
    /// </summary>
    private const string Cols = "local_id,source_id,game,name,class_id,format,code,cards_json,share_winrate,published,is_public,created_at,updated_at";

    /// <summary>
    /// Insert or replace on conflict, so this both creates and fully overwrites a deck; name, class
    /// and cards are bound without a null check.
    /// </summary>
    public async Task UpsertAsync(Deck d)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO decks
              (local_id, source_id, game, name, class_id, format, code, cards_json,
               share_winrate, published, is_public, created_at, updated_at)
            VALUES ($id,$sid,$game,$name,$cls,$fmt,$code,$cards,$share,$pub,$vis,$created,$updated);
            """;
        cmd.Parameters.AddWithValue("$id", d.LocalId);
        cmd.Parameters.AddWithValue("$sid", (object?)d.SourceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$game", d.Game.Value);
        cmd.Parameters.AddWithValue("$name", d.Name);
        cmd.Parameters.AddWithValue("$cls", d.ClassId);
        cmd.Parameters.AddWithValue("$fmt", (int)d.Format);
        cmd.Parameters.AddWithValue("$code", (object?)d.Code ?? DBNull.Value);
        // The whole card list is serialized into cards_json, and Read deserializes it as a List of
        // DeckCard.
        cmd.Parameters.AddWithValue("$cards", Json.Write(d.Cards));
        cmd.Parameters.AddWithValue("$share", d.ShareWinrate ? 1 : 0);
        cmd.Parameters.AddWithValue("$pub", d.Published ? 1 : 0);
        cmd.Parameters.AddWithValue("$vis", d.IsPublic ? 1 : 0);
        cmd.Parameters.AddWithValue("$created", d.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$updated", d.UpdatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Turns the reader's current row into a Deck; the caller must already have advanced the reader
    /// and selected the columns in Cols order.
    /// </summary>
    private static Deck Read(SqliteDataReader r) => new()
    {
        LocalId = r.GetString(0),
        SourceId = r.IsDBNull(1) ? null : r.GetString(1),
        Game = new GameId(r.GetString(2)),
        Name = r.GetString(3),
        ClassId = r.GetString(4),
        Format = (DeckFormat)r.GetInt32(5),
        Code = r.IsDBNull(6) ? null : r.GetString(6),
        Cards = Json.Read<List<DeckCard>>(r.GetString(7)),
        ShareWinrate = r.GetInt32(8) == 1,
        Published = r.GetInt32(9) == 1,
        IsPublic = r.GetInt32(10) == 1,
        CreatedAt = DateTimeOffset.Parse(r.GetString(11)),
        UpdatedAt = DateTimeOffset.Parse(r.GetString(12)),
    };

    public async Task<IReadOnlyList<Deck>> GetAllAsync(GameId game)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        // Ordered by the updated_at text, so the most recently updated decks come first.
        cmd.CommandText = $"SELECT {Cols} FROM decks WHERE game=$g ORDER BY updated_at DESC";
        cmd.Parameters.AddWithValue("$g", game.Value);
        var list = new List<Deck>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Read(r));
        return list;
    }

    public async Task<Deck?> GetAsync(string localId)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Cols} FROM decks WHERE local_id=$id";
        cmd.Parameters.AddWithValue("$id", localId);
        using var r = await cmd.ExecuteReaderAsync();
        // Only the first row is read; when no deck has this id, the method returns null instead of
        // throwing.
        return await r.ReadAsync() ? Read(r) : null;
    }

    /// <summary>
    /// Removes only the deck row; an unknown id deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(string localId)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM decks WHERE local_id=$id";
        cmd.Parameters.AddWithValue("$id", localId);
        await cmd.ExecuteNonQueryAsync();
    }
}

public interface IPackStore
{
    /// <summary>Diff the open packs against the last snapshot, insert cards gained.</summary>
    Task<IReadOnlyList<PackEvent>> UpdateAsync(GameId game, IReadOnlyList<PackStack> stacks);
    Task<IReadOnlyList<PackStack>> GetAllAsync(GameId game);
    Task<IReadOnlyList<PackEvent>> GetRecentEventsAsync(GameId game, int take = 30);
    Task<DateTimeOffset?> GetLastCapturedAsync(GameId game);
}

/// <summary>
/// Keeps one snapshot of pack contents for each game in pack_cards, keyed by page and card,
/// together with a log of gains in pack_events and a capture time in pack_state.
/// </summary>
public sealed class PackStore(Database db) : IPackStore
{
    /// <summary>
    /// Builds the incoming counts and reads the stored snapshot, then records an event for each
    /// (page, card) whose count went up. For example, a stored 2 and an incoming 3 give one event,
    /// a new card with count 1 gives one, and a drop or an equal count gives none. A rise from 1 to
    /// 5 is still one event. The snapshot is then replaced and the events are logged.
    /// </summary>
    public async Task<IReadOnlyList<PackEvent>> UpdateAsync(GameId game, IReadOnlyList<PackStack> stacks)
    {
        using var conn = db.Open();
        // One timestamp is taken for the whole update, so every event from this call carries the
        // same observed second.
        var now = DateTimeOffset.UtcNow;

        // Current count per (page, card).
        var current = new Dictionary<(int, string), int>();
        foreach (var s in stacks)
        foreach (var c in s.Cards)
            current[(s.PageIndex, c.CardId)] = c.Count;

        // Diff against the snapshot.
        var queryCmd = conn.CreateCommand();
        queryCmd.CommandText = "SELECT page_index, card_id, count FROM pack_cards WHERE game=$g";
        queryCmd.Parameters.AddWithValue("$g", game.Value);
        var previous = new Dictionary<(int, string), int>();
        using var rd = await queryCmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            previous[(rd.GetInt32(0), rd.GetString(1))] = rd.GetInt32(2);

        var events = new List<PackEvent>();
        foreach (var entry in current)
            if (entry.Value > previous.GetValueOrDefault(entry.Key))
                events.Add(new PackEvent
                {
                    Game = game,
                    ObservedAt = now,
                    PageIndex = entry.Key.Item1,
                    CardId = entry.Key.Item2,
                });

        // Replace snapshot + log the gains.
        using var tx = conn.BeginTransaction();
        // The delete, the reinsertion of the snapshot, the state row and the event log are meant
        // to commit together; if anything throws before Commit, disposing the uncommitted
        // transaction rolls it back.
        var clear = conn.CreateCommand();
        clear.CommandText = "DELETE FROM pack_cards WHERE game=$g";
        clear.Parameters.AddWithValue("$g", game.Value);
        clear.ExecuteNonQuery();

        // ON CONFLICT sums the count: a card already in the snapshot arrives as
        // a separate stack on a later page and would otherwise overwrite it.
        var upsert = conn.CreateCommand();
        upsert.CommandText = """
            INSERT INTO pack_cards (game, page_index, card_id, count) VALUES ($g,$p,$c,$n)
            ON CONFLICT (game, page_index, card_id) DO UPDATE SET count = count + $n
            """;
        upsert.Parameters.AddWithValue("$g", game.Value);
        // The parameters are created once and only their values change for each row, so the single
        // command runs once for each entry.
        var p = upsert.Parameters.Add("$p", SqliteType.Integer);
        var c = upsert.Parameters.Add("$c", SqliteType.Text);
        var n = upsert.Parameters.Add("$n", SqliteType.Integer);
        foreach (var (key, count) in current)
        {
            p.Value = key.Item1;
            c.Value = key.Item2;
            n.Value = count;
            upsert.ExecuteNonQuery();
        }

        var meta = conn.CreateCommand();
        meta.CommandText = """
            INSERT INTO pack_state (game, last_captured, pages) VALUES ($g,$at,$n)
            ON CONFLICT (game) DO UPDATE SET last_captured = $at, pages = $n
            """;
        meta.Parameters.AddWithValue("$g", game.Value);
        meta.Parameters.AddWithValue("$at", now.ToUnixTimeSeconds());
        // Records the number of stacks passed in, not the number of distinct cards.
        meta.Parameters.AddWithValue("$n", stacks.Count);
        meta.ExecuteNonQuery();

        var log = conn.CreateCommand();
        log.CommandText = "INSERT INTO pack_events (game, observed_at, page_index, card_id) VALUES ($g,$at,$p,$c)";
        log.Parameters.AddWithValue("$g", game.Value);
        var at = log.Parameters.Add("$at", SqliteType.Integer);
        var page = log.Parameters.Add("$p", SqliteType.Integer);
        var card = log.Parameters.Add("$c", SqliteType.Text);
        foreach (var e in events)
        {
            at.Value = e.ObservedAt.ToUnixTimeSeconds();
            page.Value = e.PageIndex;
            card.Value = e.CardId;
            log.ExecuteNonQuery();
        }

        tx.Commit();
        // Returns the same events that were logged, so callers can react without reading them
        // back.
        return events;
    }

    public async Task<IReadOnlyList<PackStack>> GetAllAsync(GameId game)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT page_index, card_id, count FROM pack_cards WHERE game=$g ORDER BY page_index";
        cmd.Parameters.AddWithValue("$g", game.Value);

        // The SortedDictionary groups rows by page and yields the pages in ascending order,
        // whatever order the rows arrive in.
        var byPage = new SortedDictionary<int, List<PackCard>>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var page = r.GetInt32(0);
            if (!byPage.TryGetValue(page, out var cards))
                byPage[page] = cards = [];
            cards.Add(new PackCard { CardId = r.GetString(1), Count = r.GetInt32(2) });
        }
        // One PackStack per page that has stored cards; a game with no snapshot gives an empty
        // list.
        return [.. byPage.Select(kv => new PackStack { PageIndex = kv.Key, Cards = kv.Value })];
    }

    /// <summary>
    /// Newest first, at most take rows; events from one update share the same observed_at, so their
    /// order among themselves is not fixed by this query.
    /// </summary>
    public async Task<IReadOnlyList<PackEvent>> GetRecentEventsAsync(GameId game, int take = 30)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT observed_at, page_index, card_id FROM pack_events WHERE game=$g ORDER BY observed_at DESC LIMIT $t";
        cmd.Parameters.AddWithValue("$g", game.Value);
        cmd.Parameters.AddWithValue("$t", take);
        var list = new List<PackEvent>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PackEvent
            {
                Game = game,
                ObservedAt = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)),
                PageIndex = r.GetInt32(1),
                CardId = r.GetString(2),
            });
        return list;
    }

    public async Task<DateTimeOffset?> GetLastCapturedAsync(GameId game)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_captured FROM pack_state WHERE game=$g";
        cmd.Parameters.AddWithValue("$g", game.Value);
        var value = await cmd.ExecuteScalarAsync();
        // No row gives a null scalar and a NULL column gives DBNull, and neither matches long, so
        // both return null; an integer column comes back as long.
        return value is long seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    }
}

public interface ICollectionStore
{
    Task SaveAsync(CollectionSnapshot snapshot);
    Task<CollectionSnapshot?> GetLatestAsync(GameId game);
}

/// <summary>
/// Keeps every saved collection snapshot as its own row, with the card list as JSON.
/// </summary>
public sealed class CollectionStore(Database db) : ICollectionStore
{
    /// <summary>
    /// A plain INSERT, so each save adds a history row and never replaces one; uploaded always
    /// starts at 0.
    /// </summary>
    public async Task SaveAsync(CollectionSnapshot s)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO collection_snapshots (game, captured_at, content_hash, cards_json, uploaded)
            VALUES ($g,$c,$h,$cards,0);
            """;
        cmd.Parameters.AddWithValue("$g", s.Game.Value);
        cmd.Parameters.AddWithValue("$c", s.CapturedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$h", s.ContentHash);
        cmd.Parameters.AddWithValue("$cards", Json.Write(s.Cards));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<CollectionSnapshot?> GetLatestAsync(GameId game)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        // Picks the single newest row by the captured_at text; the Game of the result is taken
        // from the argument rather than read back.
        cmd.CommandText = "SELECT captured_at, content_hash, cards_json FROM collection_snapshots WHERE game=$g ORDER BY captured_at DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$g", game.Value);
        using var r = await cmd.ExecuteReaderAsync();
        // No snapshot for the game returns null.
        if (!await r.ReadAsync()) return null;
        return new CollectionSnapshot
        {
            Game = game,
            CapturedAt = DateTimeOffset.Parse(r.GetString(0)),
            ContentHash = r.GetString(1),
            Cards = Json.Read<List<CollectionCard>>(r.GetString(2)),
        };
    }
}

public interface ISettingsStore
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string? value);
}

/// <summary>
/// Key and value text storage for settings.
/// </summary>
public sealed class SettingsStore(Database db) : ISettingsStore
{
    public async Task<string?> GetAsync(string key)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing key yields null and a NULL value yields DBNull, so the as-cast makes both come
        // back as null.
        return (await cmd.ExecuteScalarAsync()) as string;
    }

    /// <summary>
    /// Insert or replace on conflict, so a null value is stored as NULL rather than deleting the
    /// key; GetAsync then returns null for it, the same as for a missing key.
    /// </summary>
    public async Task SetAsync(string key, string? value)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ($k,$v)";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }
}

public interface IDeckStatsService
{
    Task<DeckStats> ComputeAsync(string deckLocalId);
}

public sealed class DeckStatsService(Database db) : IDeckStatsService
{
    /// <summary>
    /// One aggregate pass over the deck's matches: outcome 1 counts as a win and 2 as a loss, and
    /// the verified totals count only rows whose source is 0. Other outcome values count toward
    /// neither total.
    /// </summary>
    public async Task<DeckStats> ComputeAsync(string deckLocalId)
    {
        using var conn = db.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT
              SUM(CASE WHEN outcome=1 THEN 1 ELSE 0 END),
              SUM(CASE WHEN outcome=2 THEN 1 ELSE 0 END),
              SUM(CASE WHEN outcome=1 AND source=0 THEN 1 ELSE 0 END),
              SUM(CASE WHEN outcome=2 AND source=0 THEN 1 ELSE 0 END)
            FROM matches WHERE deck_local_id=$d;
            """;
        cmd.Parameters.AddWithValue("$d", deckLocalId);
        using var r = await cmd.ExecuteReaderAsync();
        // An aggregate query without GROUP BY always returns one row, so this read is not checked.
        await r.ReadAsync();
        // SUM over zero rows is NULL, so a deck with no matches gets zero for all four totals
        // instead of a cast error.
        int SumOrZero(int i) => r.IsDBNull(i) ? 0 : r.GetInt32(i);
        return new DeckStats
        {
            DeckLocalId = deckLocalId,
            Wins = SumOrZero(0),
            Losses = SumOrZero(1),
            VerifiedWins = SumOrZero(2),
            VerifiedLosses = SumOrZero(3),
        };
    }
}
