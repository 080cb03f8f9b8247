using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>Unread-news badge for the game tabs.
///
/// Counts articles newer than a remembered per-game marker, capped at the page size the
/// badge endpoint asks for. Once the user has seen the page, every older article leaves
/// the window together and the count drops to zero in one step, which is what "mark all
/// as read" should feel like.
/// </summary>
public sealed class NewsBadgeService
{
    private ISettingsStore _settings;
    private INewsFeedClient _news;
    public NewsBadgeService(ISettingsStore settings, INewsFeedClient news)
    {
        _settings = settings;
        _news = news;
    }

    private static string Key(GameId game) => "news.seen." + game.Value;

    public async Task<int> GetUnreadAsync(GameId game)
    {
        try
        {
            // Nothing stored, or a marker that fails to parse, means every fetched article counts
            // as unread.
            var lastSeen = DateTimeOffset.MinValue;
            var raw = await _settings.GetAsync(Key(game));
            if (raw is not null && DateTimeOffset.TryParse(raw, out var parsed)) lastSeen = parsed;

            // 20 caps the badge: with no marker it reads at most 20, never the feed's full length.
            var items = await _news.GetAsync(game, 20);
            // Strictly newer: an article published exactly at the marker time counts as seen.
            return items.Count(a => a.PublishedAt > lastSeen);
        }
        catch { return 0; }   // a badge is decoration — never let it throw into a hydrate path
    }

    /// Call when the game's news page is shown; the badge reads zero afterwards.
    public Task MarkSeenAsync(GameId game)
        => _settings.SetAsync(Key(game), DateTimeOffset.UtcNow.ToString("O"));
}
