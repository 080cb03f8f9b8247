using System;
using System.Linq;
using System.Threading.Tasks;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>
/// Unread-news badge counting. The last-seen timestamp lives in the ISettingsStore under
/// a per-game key.
/// </summary>
public sealed class NewsBadgeService
{
    private readonly ISettingsStore _settings;
    private readonly INewsFeedClient _news;

    public NewsBadgeService(ISettingsStore settings, INewsFeedClient news)
    {
        _settings = settings;
        _news = news;
    }

    private static string Key(GameId game) => "news.seen." + game.Value;

    /// <summary>Count feed items published strictly after the last-seen timestamp. 0 on any
    /// fetch or DB error — the badge is decorative, not load-bearing.</summary>
    public async Task<int> GetUnreadAsync(GameId game)
    {
        try
        {
            DateTimeOffset lastSeen = default;
            var stored = await _settings.GetAsync(Key(game));
            // A missing or unparsable value leaves lastSeen at its default minimum, so every
            // fetched item counts as unread.
            if (stored is not null) DateTimeOffset.TryParse(stored, out lastSeen);

            // At most 20 items are fetched, so the badge never exceeds 20.
            var items = await _news.GetAsync(game, 20);
            return items.Count(a => a.PublishedAt > lastSeen);
        }
        catch
        {
            return 0;
        }
    }

    public Task MarkSeenAsync(GameId game)
        => _settings.SetAsync(Key(game), DateTimeOffset.UtcNow.ToString("O"));
}
