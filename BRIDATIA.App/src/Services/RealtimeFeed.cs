using System.Text.Json;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Services;

/// <summary>In-memory feed of news published live (newest first).</summary>
public sealed class LiveNewsFeed
{
    private readonly object _sync = new();
    private readonly List<NewsItem> _items = [];

    public void Add(NewsItem item)
    {
        lock (_sync)
        {
            // A re-published item replaces its older copy and moves to the front, so Ids stay
            // unique.
            _items.RemoveAll(i => i.Id == item.Id);
            _items.Insert(0, item);
            // Keeps the 50 newest. Each call inserts one item, so removing one is enough.
            if (_items.Count > 50) _items.RemoveAt(_items.Count - 1);
        }
    }

    public IReadOnlyList<NewsItem> For(GameId game)
    {
        // Returns a copy, so callers can enumerate it outside the lock.
        lock (_sync) return _items.Where(i => i.Game == game).ToList();
    }
}

/// <summary>In-memory feed of live game status/patch notes.</summary>
public sealed class LiveGameFeed
{
    private readonly object _sync = new();
    private readonly List<GameFeedEntry> _items = [];

    public void Add(GameFeedEntry entry)
    {
        lock (_sync)
        {
            // Entries are not de-duplicated, unlike news. Only the newest 30 are kept.
            _items.Insert(0, entry);
            if (_items.Count > 30) _items.RemoveAt(_items.Count - 1);
        }
    }

    public IReadOnlyList<GameFeedEntry> Recent(int take = 10)
    {
        // A take of zero or less returns an empty list.
        lock (_sync) return _items.Take(take).ToList();
    }
}

/// <summary>Owns the realtime connection: surfaces connection status, populates the
/// live News/Games feeds, converts events into toasts, and reconnects when the
/// signed-in account changes.</summary>
public sealed class RealtimeCoordinator(IRealtimeClient client, AuthState auth, AppState state,
                                        LiveNewsFeed liveNews, LiveGameFeed liveGames, Toasts toasts)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Raised (on the UI thread) whenever live data changes.</summary>
    public event Action? Changed;

    public void Start()
    {
        client.ConnectionChanged += connected => Dispatch(() => state.RealtimeStatus = connected ? "Connected" : "Offline");
        client.MessageReceived += msg => Dispatch(() => Handle(msg));
        auth.PropertyChanged += OnAuthChanged;
        _ = client.StartAsync();
    }

    public Task StopAsync() => client.StopAsync();

    private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only an account change reconnects. The restart runs on the thread pool so the auth
        // property setter isn't blocked.
        if (e.PropertyName != nameof(AuthState.Account)) return;
        _ = Task.Run(async () =>
        {
            await client.StopAsync();
            await client.StartAsync();
        });
    }

    /// <summary>
    /// Unknown event names are ignored. Bad payloads are swallowed, so an exception never reaches
    /// the client's event.
    /// </summary>
    private void Handle(RealtimeMessage msg)
    {
        switch (msg.EventName)
        {
            case "news.published":
                try
                {
                    var item = JsonSerializer.Deserialize<NewsItem>(msg.Data, Json);
                    // A null payload returns without adding, toasting or raising Changed.
                    if (item is null) return;
                    liveNews.Add(item);
                    toasts.Show("New article published", item.Title);
                    Changed?.Invoke();
                }
                catch { }
                break;

            case "gameFeedEntry":
                try
                {
                    var entry = JsonSerializer.Deserialize<GameFeedEntry>(msg.Data, Json);
                    if (entry is null) return;
                    liveGames.Add(entry);
                    Changed?.Invoke();
                }
                catch { }
                break;

            case "notify":
                // { title, body } — server-pushed notice
                try
                {
                    // GetString throws on a non-string value, which the catch absorbs. Without a
                    // title no toast appears; the body is optional.
                    var title = msg.Data.TryGetProperty("title", out var t) ? t.GetString() : null;
                    var body = msg.Data.TryGetProperty("body", out var b) ? b.GetString() : null;
                    if (title is not null) toasts.Show(title, body);
                }
                catch { }
                break;
        }
    }

    /// <summary>Live events arrive from a background loop; AppState is UI-bound, so
    /// dispatch every mutation to the UI thread.</summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = PlatformServices.Dispatcher;
        // Runs inline on the UI thread. Otherwise it blocks the caller until the UI thread has run
        // the action.
        if (dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(() =>
        {
            action();
            return true;
        }).GetAwaiter().GetResult();
    }
}
