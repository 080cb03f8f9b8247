/*
 * Keeps string settings by key in an SQLite table, with one short-lived connection per call and no
 * caching.
 */
namespace BRIDATIA.Data;

public interface ISettingsStore
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string? value);
}

public sealed class SettingsStore : ISettingsStore
{
    private readonly Database _db;
    public SettingsStore(Database db) => _db = db;

    public async Task<string?> GetAsync(string key)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            // A missing key makes ExecuteScalarAsync return null, and a stored NULL comes back as
            // DBNull, which the as-cast also turns into null, so the two cases look the same to
            // callers.
            return await cmd.ExecuteScalarAsync() as string;
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task SetAsync(string key, string? value)
    {
        var conn = _db.Open();
        try
        {
            var cmd = conn.CreateCommand();
            // An existing key has its value overwritten; passing null stores NULL instead of
            // removing the row.
            cmd.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ($k,$v)";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        finally { await conn.DisposeAsync(); }
    }
}
