using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>
/// Lazy disk cache for card crop images, stored under CacheDir/crops. Cache-miss pattern: TryGet
/// returns null and queues a fetch; the next render finds the file. Never throws into UI code.
/// </summary>
public sealed class CardTileCache
{
    private static readonly string Dir = Path.Combine(AppPaths.CacheDir, "crops");

    private readonly IHttpClientFactory _httpFactory;
    private readonly Func<string, string?> _cropUrlResolver; // cardId -> image URL
    private readonly HashSet<string> _pending;
    private readonly object _sync;

    public CardTileCache(IHttpClientFactory httpFactory, Func<string, string?> cropUrlResolver)
    {
        _httpFactory = httpFactory;
        _cropUrlResolver = cropUrlResolver;
        _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _sync = new object();
    }

    /// <summary>Cached frozen bitmap when available; otherwise kicks a background fetch and returns
    /// null (callers show a placeholder this frame).</summary>
    public BitmapImage? TryGet(string cardId)
    {
        var path = Path.Combine(Dir, cardId + ".png");
        if (File.Exists(path))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the file fully during EndInit, so the file is not held open, and
                // Freeze lets the bitmap be used from any thread.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        var url = _cropUrlResolver(cardId);
        if (url is null) return null;

        // The pending set is case-insensitive, so ids differing only in case share one in-flight
        // fetch; a duplicate request returns null at once.
        lock (_sync) { if (!_pending.Add(cardId)) return null; }

        _ = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var bytes = await _httpFactory.CreateClient("cards").GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(path, bytes);
                // The id leaves the pending set only on success; after a failed download it stays
                // pending, so that card is not fetched again in this process.
                lock (_sync) { _pending.Remove(cardId); }
            }
            catch
            {
                // best effort; never retried automatically
            }
        });
        return null;
    }
}
