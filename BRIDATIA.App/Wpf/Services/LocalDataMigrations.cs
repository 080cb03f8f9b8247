using System.Linq;
using System.Threading.Tasks;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>
/// One-shot startup cleanup of the local store: removes the seeded demo decks (matched by name and
/// only while their card list is empty) together with their matches, and clears the collection
/// snapshots. Gated by a settings flag so it runs once.
/// </summary>
public sealed class LocalDataMigrations
{
    private static readonly string[] DemoDeckNames = { "Frost Control DK", "Aggro Hunter", "Big-Spell Mage" };

    private readonly Database _db;
    private readonly ISettingsStore _settings;

    public LocalDataMigrations(Database db, ISettingsStore settings)
    {
        _db = db;
        _settings = settings;
    }

    public async Task RunAsync()
    {
        if (await _settings.GetAsync("localdata.demoPurged") == "1") return;

        await using var conn = _db.Open();
        await using var tx = conn.BeginTransaction();

        // Builds a placeholder list such as "$n0,$n1,$n2" for the three names; Bind must add the
        // same names on every command that uses it.
        var names = string.Join(",", DemoDeckNames.Select((_, i) => $"$n{i}"));

        // Matches first, so none is left pointing at a removed demo deck.
        await using (var del = conn.CreateCommand())
        {
            // Matches are deleted first, while the demo decks still exist for the subquery to
            // find.
            del.CommandText =
                "DELETE FROM matches WHERE deck_local_id IN (" +
                $"SELECT local_id FROM decks WHERE name IN ({names}) AND cards_json = '[]')";
            Bind(del);
            await del.ExecuteNonQueryAsync();
        }
        await using (var del = conn.CreateCommand())
        {
            del.CommandText =
                $"DELETE FROM decks WHERE name IN ({names}) AND cards_json = '[]'";
            Bind(del);
            await del.ExecuteNonQueryAsync();
        }

        await using (var del = conn.CreateCommand())
        {
            del.CommandText = "DELETE FROM collection_snapshots";
            await del.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        // The flag is set only after commit, so a failure before it reruns the whole cleanup on
        // next start.
        await _settings.SetAsync("localdata.demoPurged", "1");
    }

    internal static void Bind(Microsoft.Data.Sqlite.SqliteCommand cmd)
    {
        for (var i = 0; i < DemoDeckNames.Length; i++) cmd.Parameters.AddWithValue($"$n{i}", DemoDeckNames[i]);
    }
}
