using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using BRIDATIA.App.Platform;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>Raw bytes on disk, decodes shared in memory. The dashboard carousel, the news
/// page and its hero are rebuilt on every navigation — without this each rebuild
/// re-downloaded and re-decoded the same PNGs. Keyed on the URL, content-immutable, so
/// the disk side never needs invalidating; the rare server overwrite of an image just
/// means deleting %APPDATA%/BRIDATIA/cache/news.</summary>
public static class NewsImageCache
{
    private static readonly string Dir = Path.Combine(AppPaths.CacheDir, "news");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The load task is cached, not its result, so concurrent callers for one URL share a single
    /// download and decode.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<object?>> Loads = new();

    /// <summary>
    /// Under a race GetOrAdd may invoke LoadAsync more than once, but only one task is stored and
    /// handed back.
    /// </summary>
    public static Task<object?> GetAsync(string url) => Loads.GetOrAdd(url, LoadAsync);

    private static async Task<object?> LoadAsync(string url)
    {
        try
        {
            // SHA1 of the URL gives a fixed-length, filename-safe name: 40 hex chars plus ".img".
            var file = Path.Combine(Dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".img");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(Dir);
                var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                var tmp = file + ".tmp";   // write-then-move so a half-download never reads as cached
                await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
                File.Move(tmp, file, overwrite: true);
            }
            // The decode must not run on the UI thread.
            return await Task.Run(() => PlatformServices.Images.Decode(file)).ConfigureAwait(false);
        }
        catch
        {
            Loads.TryRemove(url, out _);   // don't pin failures — let the next caller retry
            return null;
        }
    }
}
