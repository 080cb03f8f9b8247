namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Persistence abstraction for remembered settings. A seam for later SQLite
/// (or other per-platform) implementations; null/empty = unset.
/// </summary>
public interface IKeyValueSettings
{
    Task<string?> GetAsync(string key);

    /// <summary>
    /// Pass null to clear a key; empty also counts as unset.
    /// </summary>
    Task SetAsync(string key, string? value);
}
