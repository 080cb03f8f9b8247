namespace BRIDATIA.Games.WowForever;

/// <summary>
/// The minimal settings surface the WoW Forever module needs: string values stored by key.
/// </summary>
public interface IWowForeverSettings
{
    /// <summary>
    /// The return type allows null, which callers must handle apart from any stored string.
    /// </summary>
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}
