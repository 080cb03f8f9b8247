/*
 * Builds the dashboard for the current game: on activation it loads recent matches, decks with
 * their stats, the latest collection snapshot, live feed entries and news, and turns them into
 * counters and observable collections for the view to bind to. All loading runs inside the base
 * class's RunAsync. Each section clears its collection before refilling it, so activating again
 * replaces rows instead of adding to them. The Greeting is raised by hand after loading because it
 * depends on the clock and the account, not on a stored field.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly AuthState _auth;
    private readonly IMatchStore _matches;
    private readonly IDeckStore _decks;
    private readonly IDeckStatsService _statsService;
    private readonly ICollectionStore _collection;
    private readonly CardDatabase _cards;
    private readonly LiveGameFeed _liveFeed;
    private readonly INewsFeedClient _newsClient;

    public DashboardViewModel(
        AppState state,
        AuthState auth,
        IMatchStore matches,
        IDeckStore decks,
        IDeckStatsService statsService,
        ICollectionStore collection,
        CardDatabase cards,
        LiveGameFeed liveFeed,
        INewsFeedClient newsClient)
    {
        _auth = auth;
        _matches = matches;
        _decks = decks;
        _statsService = statsService;
        _collection = collection;
        _cards = cards;
        _liveFeed = liveFeed;
        _newsClient = newsClient;
        State = state;

        RecentMatches = new ObservableCollection<MatchRowViewModel>();
        TopDecks = new ObservableCollection<DeckRowViewModel>();
        LiveFeed = new ObservableCollection<LiveFeedRowViewModel>();
        TopNews = new ObservableCollection<NewsCardViewModel>();
    }

    public AppState State { get; }
    public ObservableCollection<MatchRowViewModel> RecentMatches { get; }
    public ObservableCollection<DeckRowViewModel> TopDecks { get; }
    public ObservableCollection<LiveFeedRowViewModel> LiveFeed { get; }
    public ObservableCollection<NewsCardViewModel> TopNews { get; }

    public string Greeting
    {
        get
        {
            var name = _auth.Account?.DisplayName;
            var hour = DateTime.Now.Hour;
            // Hours 0–4 give "Up late", 5–11 morning, 12–17 afternoon and 18–23 evening; for
            // example, hour 17 still reads "Good afternoon".
            var salutation = hour < 5 ? "Up late" : hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
            // The name is left out when it is null, empty or exactly the placeholder "Linked
            // account".
            return !string.IsNullOrEmpty(name) && name != "Linked account" ? $"{salutation}, {name}!" : $"{salutation}!";
        }
    }

    [ObservableProperty]
    private bool _hasLiveFeed;

    [ObservableProperty]
    private bool _hasNews;

    [ObservableProperty]
    private int _winsToday;

    [ObservableProperty]
    private int _lossesToday;

    [ObservableProperty]
    private double _winrate;

    [ObservableProperty]
    private string _winratePct = "—";

    [ObservableProperty]
    private int _gamesTracked;

    [ObservableProperty]
    private string _streakText = "—";

    [ObservableProperty]
    private int _collectionOwned;

    [ObservableProperty]
    private int _collectionTotal;

    [ObservableProperty]
    private double _collectionPct;

    [ObservableProperty]
    private bool _hasMatches;

    /// <summary>
    /// The generated OpenArticleCommand passes the bound card, and its Url goes to
    /// MainViewModel.OpenUrl.
    /// </summary>
    [RelayCommand]
    private void OpenArticle(NewsCardViewModel card) => MainViewModel.OpenUrl(card.Url);

    public override async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            var game = State.CurrentGame;

            // Match stats
            var matches = await _matches.GetRecentAsync(game, 250);
            RecentMatches.Clear();
            // Only six rows are shown, but every statistic below uses the whole fetched list.
            foreach (var row in matches.Take(6))
                RecentMatches.Add(new MatchRowViewModel(row));
            HasMatches = matches.Count > 0;

            var wins = matches.Count(m => m.Outcome == MatchOutcome.Win);
            var losses = matches.Count(m => m.Outcome == MatchOutcome.Loss);
            // Only wins and losses count toward the rate. For example, 7 wins, 3 losses and 2
            // other outcomes give 0.7, "70%" and GamesTracked 12. With no wins or losses, the rate
            // is 0 and the text is a dash.
            Winrate = (wins + losses) == 0 ? 0.0 : (double)wins / (wins + losses);
            WinratePct = (wins + losses) == 0 ? "—" : $"{Winrate * 100:0}%";
            GamesTracked = matches.Count;

            var today = DateTimeOffset.Now.Date;
            // The local calendar date of EndedAt is compared with today's local date.
            WinsToday = matches.Count(m => m.Outcome == MatchOutcome.Win && m.EndedAt.LocalDateTime.Date == today);
            LossesToday = matches.Count(m => m.Outcome == MatchOutcome.Loss && m.EndedAt.LocalDateTime.Date == today);

            StreakText = ComputeStreak(matches);

            // Top decks by games played
            TopDecks.Clear();
            var decks = await _decks.GetAllAsync(game);
            var deckStatsRows = new List<DeckRowViewModel>();
            foreach (var deck in decks)
            {
                // Stats are awaited one deck at a time, so the loop costs one call per deck.
                var stats = await _statsService.ComputeAsync(deck.LocalId);
                deckStatsRows.Add(new DeckRowViewModel(deck, stats, null));
            }
            // OrderByDescending is stable, so decks with equal game counts keep the store's order.
            foreach (var row in deckStatsRows.OrderByDescending(r => r.Games).Take(4))
                TopDecks.Add(row);

            // Collection
            var snapshot = await _collection.GetLatestAsync(game);
            // The total is zero while the card database is not loaded, and the check below then
            // gives 0% instead of dividing by zero.
            CollectionTotal = _cards.IsLoaded ? _cards.AllCollectible.Count : 0;
            CollectionOwned = snapshot?.UniqueCardsOwned ?? 0;
            // For example, 450 owned out of 1800 gives 25.0.
            CollectionPct = CollectionTotal == 0 ? 0.0 : (double)CollectionOwned / CollectionTotal * 100;

            // Live game feed
            LiveFeed.Clear();
            // The game filter runs after Recent(8), so fewer than eight rows appear when entries
            // from other games are among them.
            foreach (var entry in _liveFeed.Recent(8).Where(f => f.Game == game.Value))
                LiveFeed.Add(new LiveFeedRowViewModel(entry));
            HasLiveFeed = LiveFeed.Count > 0;

            // Refresh greeting
            OnPropertyChanged(nameof(Greeting));

            // News
            try
            {
                // Any exception from the news request is swallowed, and the cards are cleared
                // instead.
                var items = await _newsClient.GetAsync(game, 3);
                TopNews.Clear();
                foreach (var item in items)
                    TopNews.Add(new NewsCardViewModel(item));
            }
            catch { TopNews.Clear(); }
            // Set outside the try; a failed news request clears the cards, so no other game's stay.
            HasNews = TopNews.Count > 0;
        });
    }

    private static string ComputeStreak(IReadOnlyList<Match> recent)
    {
        // Outcomes other than wins and losses are skipped, not counted as breaks. For example, W,
        // W, draw, W, L gives "W3", counted from the list's first entry.
        var withOutcome = recent.Where(m => m.Outcome is MatchOutcome.Win or MatchOutcome.Loss).ToList();
        if (withOutcome.Count == 0) return "—";
        var first = withOutcome[0].Outcome;
        var count = withOutcome.TakeWhile(m => m.Outcome == first).Count();
        var marker = first == MatchOutcome.Win ? "W" : "L";
        return $"{marker}{count}";
    }
}
