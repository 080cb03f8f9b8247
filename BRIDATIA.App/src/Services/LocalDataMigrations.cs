using Microsoft.Data.Sqlite;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>One-shot local data fixes, each guarded by an AppSettings marker so it
/// runs exactly once per install.</summary>
public sealed class LocalDataMigrations
{
    private Database _db;
    private ISettingsStore _settings;
    public LocalDataMigrations(Database db, ISettingsStore settings)
    {
        _db = db;
        _settings = settings;
    }

    // The old seeder's demo decks: no cards, no export code. Exact-name + empty-card
    // gate so a real deck that merely shares a name is never touched.
    private static readonly string[] DemoDeckNames = ["Frost Control DK", "Aggro Hunter", "Big-Spell Mage"];

    public async Task RunAsync()
    {
        // The marker is checked before the database is opened, so later launches cost one settings
        // read.
        if (await _settings.GetAsync("localdata.demoPurged") == "1") return;
        await using var conn = _db.Open();
        await using var tx = conn.BeginTransaction();
        // One placeholder per name, e.g. "$n0,$n1,$n2". BindDemoNames must keep the same index
        // scheme.
        var names = string.Join(",", DemoDeckNames.Select((_, i) => $"$n{i}"));
        using (var cmd = conn.CreateCommand())
        {
            // Matches go first, while the demo decks they reference can still be found by the
            // subquery.
            cmd.CommandText = "DELETE FROM matches WHERE deck_local_id IN " +
                              $"(SELECT local_id FROM decks WHERE name IN ({names}) AND cards_json = '[]')";
            // Each command has its own parameter set, so the names are bound again for every
            // statement.
            BindDemoNames(cmd); cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"DELETE FROM decks WHERE name IN ({names}) AND cards_json = '[]'";
            BindDemoNames(cmd); cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM collection_snapshots";   // derived data — rebuilt later
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        // Only after the commit — a transaction failure retries the migration next launch.
        await _settings.SetAsync("localdata.demoPurged", "1");
    }

    internal static void BindDemoNames(SqliteCommand cmd)
    {
        for (var i = 0; i < DemoDeckNames.Length; i++) cmd.Parameters.AddWithValue($"$n{i}", DemoDeckNames[i]);
    }
}
