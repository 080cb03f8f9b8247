using BRIDATIA.Api;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.Services;

/// <summary>In-memory news items received over realtime since the app connected; newest first,
/// capped at 50.</summary>
public sealed class LiveNewsFeed
{
    private readonly object _sync = new();
    private readonly List<NewsItem> _items = new();

    public void Add(NewsItem item)
    {
        lock (_sync)
        {
            // Drops any earlier copy with the same Id first, so a re-sent item moves to the top
            // instead of appearing twice.
            _items.RemoveAll(i => i.Id == item.Id);
            _items.Insert(0, item);
            // At most one item is added per call, so removing one from the end keeps the list at
            // 50.
            if (_items.Count > 50) _items.RemoveAt(_items.Count - 1);
        }
    }

    public IReadOnlyList<NewsItem> For(GameId game)
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Add runs on
        // another thread.
        lock (_sync) return _items.Where(i => i.Game == game).ToList();
    }
}

/// <summary>Rolling log of recent live game feed entries (match results etc.).
/// Kept in memory; newest first.</summary>
public sealed class LiveGameFeed
{
    private readonly object _sync = new();
    private readonly List<GameFeedEntry> _items = new();

    public void Add(GameFeedEntry entry)
    {
        lock (_sync)
        {
            // No Id check here, unlike the news feed: a repeated entry is kept twice.
            _items.Insert(0, entry);
            // Keeps 30 entries, while Recent returns 10 by default.
            if (_items.Count > 30) _items.RemoveAt(_items.Count - 1);
        }
    }

    public IReadOnlyList<GameFeedEntry> Recent(int take = 10)
    {
        // A take larger than the count returns everything there is; zero or less returns an empty
        // list.
        lock (_sync) return _items.Take(take).ToList();
    }
}

/// <summary>
/// Owns the live <see cref="IRealtimeClient"/>: connect on Start, feed every message into
/// <see cref="AppState"/>/<see cref="LiveNewsFeed"/>/<see cref="LiveGameFeed"/> and toasts.
/// Reconnects when the signed-in account changes.
/// </summary>
public sealed class RealtimeCoordinator
{
    private readonly IRealtimeClient Client;
    private readonly AuthState Auth;
    private readonly AppState State;
    private readonly LiveNewsFeed LiveNews;
    private readonly LiveGameFeed LiveGames;
    private readonly Toasts Toasts;

    public RealtimeCoordinator(IRealtimeClient client, AuthState auth, AppState state,
        LiveNewsFeed liveNews, LiveGameFeed liveGames, Toasts toasts)
    {
        Client = client;
        Auth = auth;
        State = state;
        LiveNews = liveNews;
        LiveGames = liveGames;
        Toasts = toasts;
    }

    public event Action? Changed;

    public void Start()
    {
        // Both handlers hop onto the UI thread, because AppState, the feeds' listeners and Changed
        // subscribers are driven from there.
        Client.ConnectionChanged += connected => Dispatch(() => State.RealtimeStatus = connected ? "Connected" : "Offline");
        Client.MessageReceived += msg => Dispatch(() => Handle(msg));
        // Subscribed before the first connect, so an account change during startup still restarts
        // the connection.
        Auth.PropertyChanged += OnAuthChanged;
        // Not awaited; connection state is reported through ConnectionChanged.
        _ = Client.StartAsync();
    }

    public Task StopAsync() => Client.StopAsync();

    private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to any other property of AuthState leave the connection alone.
        if (e.PropertyName != nameof(AuthState.Account)) return;
        // Stop finishes before start, so the old and new sessions never overlap. Errors in this
        // task are not observed.
        _ = Task.Run(async () => { await Client.StopAsync(); await Client.StartAsync(); });
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private void Handle(RealtimeMessage msg)
    {
        switch (msg.EventName)
        {
            case "gameFeedEntry":
                try
                {
                    // A payload that does not fit GameFeedEntry throws and is dropped by the empty
                    // catch, so one bad message cannot break the handler. Unknown event names are
                    // ignored.
                    var entry = msg.Data.Deserialize<GameFeedEntry>(Json);
                    if (entry is null) break;
                    LiveGames.Add(entry);
                    Changed?.Invoke();
                }
                catch { }
                break;
            case "news.published":
                try
                {
                    var news = msg.Data.Deserialize<NewsItem>(Json);
                    if (news is null) break;
                    LiveNews.Add(news);
                    Toasts.Show("New article published", news.Title);
                    Changed?.Invoke();
                }
                catch { }
                break;
            case "notify":
                try
                {
                    // A missing or non-string title means no toast; body may be null.
                    var title = msg.Data.TryGetProperty("title", out var t) ? t.GetString() : null;
                    var body = msg.Data.TryGetProperty("body", out var b) ? b.GetString() : null;
                    if (title is not null) Toasts.Show(title, body);
                }
                catch { }
                break;
        }
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a running Application, for example during shutdown, the action runs on the
        // calling thread.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
}
