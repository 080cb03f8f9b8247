using System.Web;
using BRIDATIA.Api;
using BRIDATIA.App.Platform;
using BRIDATIA.App.Services;
using BRIDATIA.App.ViewModels;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using BRIDATIA.Tests.Hearthstone;
using static BRIDATIA.Tests.App.AppHost;

namespace BRIDATIA.Tests.App;

[Collection("App")]
public class CompanionServicesTests
{
    // Job 1: migrations (the old seeder's empty demo deck goes, a real deck of the same name stays),
    // saved preferences, the saved session, then the profile refresh in the background.
    [Fact]
    public async Task StartUp_migrates_loads_preferences_and_restores_the_session()
    {
        using var sp = Build();
        sp.GetRequiredService<Database>().Initialize();
        var settings = sp.GetRequiredService<ISettingsStore>();
        await settings.SetAsync("uploads.enabled", "0");
        await settings.SetAsync("localdata.demoPurged", null);
        var decks = sp.GetRequiredService<IDeckStore>();
        var demo = new Deck { LocalId = Guid.NewGuid().ToString("N"), Game = GameId.Hearthstone, Name = "Aggro Hunter" };
        var real = demo with { LocalId = Guid.NewGuid().ToString("N"), Cards = [new DeckCard("CS2_029", 2)] };
        await decks.UpsertAsync(demo);
        await decks.UpsertAsync(real);
        new TokenStore().Save(Tokens, Account with { DisplayName = "Old name" });

        var auth = sp.GetRequiredService<AuthState>();
        var seen = new List<(string? Name, bool OnUi)>();
        auth.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AuthState.Account)) lock (seen) seen.Add((auth.Account?.DisplayName, UiMark.OnUi)); };
        var ui = PlatformServices.Dispatcher;
        PlatformServices.Dispatcher = new UiMark();
        try
        {
            await CompanionServices.InitializeAsync(sp);
            Assert.True(await WaitUntil(() => auth.Account?.DisplayName == "Tess Ter"));
        }
        finally { PlatformServices.Dispatcher = ui; }

        Assert.True(auth.IsAuthenticated);
        Assert.False(sp.GetRequiredService<Preferences>().UploadsEnabled);
        Assert.Null(await decks.GetAsync(demo.LocalId));
        Assert.NotNull(await decks.GetAsync(real.LocalId));
        Assert.True(Requested("GET /api/v2/me Bearer at-0"));
        // The refreshed account arrives through the UI thread.
        lock (seen) Assert.Contains(("Tess Ter", true), seen);
    }

    /// <summary>A UI thread that is wherever work is handed to it: it marks the work as on it.</summary>
    private sealed class UiMark : IUiDispatcher
    {
        [ThreadStatic] public static bool OnUi;
        public bool CheckAccess() => OnUi;
        public void Post(Action action) => InvokeAsync(() => { action(); return 0; });
        public Task<T> InvokeAsync<T>(Func<T> work)
        {
            var was = OnUi;
            OnUi = true;
            try { return Task.FromResult(work()); }
            finally { OnUi = was; }
        }
    }

    // Job 2: a game in Power.log, played with the deck Decks.log says was queued. The pasted deck
    // has no game deck id: a game queued with other cards stays off it, one queued with its cards
    // gives it the logged id and is filed under it.
    [Fact]
    public async Task Completed_match_is_stored_with_its_deck_signed_uploaded_counted_and_shared()
    {
        var logs = TestEnvironment.NewDir();
        string Power = Path.Combine(logs, "Power.log"), Decks = Path.Combine(logs, "Decks.log");
        File.WriteAllText(Power, "");
        File.WriteAllText(Decks, "");
        using var sp = await StartAsync(signedIn: true, hsLogDir: logs);
        var code = Deckstring.Encode(2, [637], [(315, 2), (906, 2)]);
        var deck = new Deck
        {
            LocalId = Guid.NewGuid().ToString("N"), Game = GameId.Hearthstone, Name = "Big Spells", Code = code,
            Published = true, ShareWinrate = true,
        };
        var decks = sp.GetRequiredService<IDeckStore>();
        await decks.UpsertAsync(deck);
        var store = sp.GetRequiredService<IMatchStore>();
        CompanionServices.Start(sp);
        try
        {
            var hs = sp.GetRequiredService<GameCatalog>().Module(GameId.Hearthstone)!;
            async Task Play(string id, string queued, string[] ending)
            {
                // The tailers start at each file's end once the module is up: append until it is read.
                Assert.True(await WaitUntil(() =>
                {
                    File.AppendAllLines(Decks, HsTestKit.Queued("10:00:00.0000000", "Big Spells", id, queued));
                    Thread.Sleep(400);
                    return hs.LiveTracker!.ActiveDeckSourceId == id;
                }));
                await Task.Delay(500);
                var before = await store.CountAsync(GameId.Hearthstone);
                File.AppendAllLines(Power, HsTestKit.Game("10:00:00.0000000", "10:00:00.0000000", ending));
                Assert.True(await WaitUntil(async () => await store.CountAsync(GameId.Hearthstone) == before + 1));
            }

            await Play("999", Deckstring.Encode(2, [637], [(315, 2), (77, 2)]),
                ["TAG_CHANGE Entity=Me#1234 tag=PLAYSTATE value=LOST", "TAG_CHANGE Entity=Opp#5678 tag=PLAYSTATE value=WON", HsTestKit.Complete]);
            Assert.Empty(await store.GetForDeckAsync(deck.LocalId));
            await Play("1234567", Deckstring.Encode(2, [637], [(906, 2), (315, 2)]), HsTestKit.Won);
            Assert.Equal("1234567", (await decks.GetAllAsync(GameId.Hearthstone)).Single(d => d.LocalId == deck.LocalId).SourceId);

            Match? match = null;
            Assert.True(await WaitUntil(async () => (match = (await store.GetForDeckAsync(deck.LocalId)).FirstOrDefault()) is not null));
            Assert.Equal(MatchOutcome.Win, match!.Outcome);
            Assert.NotNull(match.Attestation);
            Assert.True(await WaitUntil(async () => (await store.GetPendingUploadAsync()).All(m => m.LocalId != match.LocalId)));
            Assert.Equal(1, (await sp.GetRequiredService<IDeckStatsService>().ComputeAsync(deck.LocalId)).Wins);
            Assert.True(await WaitUntil(() => Requested("POST /api/gamestats/feed/")));
            // The lost game's entry may be the one seen first; the won game's follows.
            Assert.True(await WaitUntil(() => Requested("\"playerClass\":\"MAGE\",\"opponentClass\":\"WARRIOR\",\"winner\":\"player\"")));
        }
        finally { await CompanionServices.StopAsync(sp); }
    }

    /// <summary>The companion API with a set answer per kind of upload, writing down what was sent.</summary>
    private sealed class ScriptedApi : IIxneLorApi
    {
        public List<string> Calls { get; } = [];
        private Task<UploadResult> Answer(string call, BatchUploadOutcome outcome)
        {
            Calls.Add(call);
            return Task.FromResult(new UploadResult(outcome, "r-" + call));
        }
        public Task<UploadResult> UploadMatchAsync(Match match, CancellationToken ct = default) => Answer("match", BatchUploadOutcome.Accepted);
        public Task<UploadResult> PublishDeckAsync(Deck deck, DeckStats stats, string opId, CancellationToken ct = default) => Answer("publish", BatchUploadOutcome.Rejected);
        public Task<UploadResult> UpdateDeckStatsAsync(string localId, DeckStats stats, string opId, CancellationToken ct = default) => Answer("stats", BatchUploadOutcome.RetryLater);
        public Task<UploadResult> UploadPacksAsync(GameId game, IReadOnlyList<PackStack> stacks, CancellationToken ct = default) => Answer("packs", BatchUploadOutcome.Accepted);
        public Task<UploadResult> UploadCollectionAsync(CollectionSnapshot snapshot, CancellationToken ct = default) => Answer("collection", BatchUploadOutcome.Accepted);
        public Task<UploadResult> DeleteDeckAsync(string localId, string opId, CancellationToken ct = default) => Answer("delete", BatchUploadOutcome.Accepted);
        public Task<UploadResult> SetDeckVisibilityAsync(string localId, bool isPublic, string opId, CancellationToken ct = default) => Answer("visibility", BatchUploadOutcome.Accepted);
        public Task<UploadResult> UploadMatchesAsync(IReadOnlyList<Match> matches, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<DeviceLogin> BeginLoginAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AuthTokens?> PollLoginAsync(string deviceCode, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AuthTokens?> RefreshAsync(string refreshToken, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<UserAccount?> GetMeAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<DeckRemoteInfo?> GetDeckInfoAsync(string localId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<BatchUploadOutcome> UploadDataBatchAsync(DataBatch batch, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<NewsItem>> GetNewsAsync(GameId game, int take = 20, CancellationToken ct = default) => throw new NotSupportedException();
    }

    // Job 3: the queue sends in order while signed in with uploads on; Accepted marks and drops,
    // Rejected sets aside, RetryLater keeps the item and everything after it.
    [Fact]
    public async Task Upload_queue_sends_only_when_allowed_and_follows_each_outcome()
    {
        var api = new ScriptedApi();
        using var sp = await StartAsync(more: s => s.AddSingleton<IIxneLorApi>(api));
        string outbox = Path.Combine(AppPaths.Root, "hearthstone", "outbox"), rejected = Path.Combine(AppPaths.Root, "hearthstone", "rejected");
        foreach (var f in Directory.GetFiles(outbox).Concat(Directory.GetFiles(rejected))) File.Delete(f);
        var queue = sp.GetRequiredService<UploadQueue>();
        var matches = sp.GetRequiredService<IMatchStore>();
        var match = new Match { LocalId = Guid.NewGuid().ToString("N"), Game = GameId.Hearthstone, Outcome = MatchOutcome.Win };
        await matches.AddAsync(match);
        var deck = new Deck { LocalId = Guid.NewGuid().ToString("N"), Game = GameId.Hearthstone, Name = "D" };
        await queue.EnqueueMatchAsync(match);
        await queue.EnqueueDeckPublishAsync(deck, new DeckStats { DeckLocalId = deck.LocalId });
        await queue.EnqueueDeckStatsAsync(deck.Game, deck.LocalId, new DeckStats { DeckLocalId = deck.LocalId, Wins = 1 });
        await queue.EnqueuePacksAsync(GameId.Hearthstone, [new PackStack { Game = GameId.Hearthstone, BoosterId = 1, Name = "Classic", EverGranted = 3 }]);

        await queue.FlushAsync();
        sp.GetRequiredService<AuthState>().SignIn(Tokens, Account);
        var prefs = sp.GetRequiredService<Preferences>();
        prefs.UploadsEnabled = false;
        await queue.FlushAsync();
        Assert.Empty(api.Calls);

        prefs.UploadsEnabled = true;
        await queue.FlushAsync();
        Assert.Equal(["match", "publish", "stats"], api.Calls);
        Assert.DoesNotContain(await matches.GetPendingUploadAsync(), m => m.LocalId == match.LocalId);
        Assert.EndsWith("deckpublish.json", Assert.Single(Directory.GetFiles(rejected)));
        Assert.Equal(2, Directory.GetFiles(outbox).Length);
        foreach (var f in Directory.GetFiles(outbox)) File.Delete(f);
    }

    // Job 4: sign-in approved in the (test's) browser, account fetched with the new token and saved;
    // sign-out clears both.
    [Fact]
    public async Task Sign_in_saves_the_account_and_sign_out_clears_it()
    {
        using (TestEnvironment.RecordOpenedUrls(out var url))
        {
            using var sp = await StartAsync();
            var auth = sp.GetRequiredService<AuthState>();
            var main = sp.GetRequiredService<MainViewModel>();
            main.NavigateCommand.Execute(AppSection.Matches);
            var connect = sp.GetRequiredService<LoginViewModel>().ConnectCommand.ExecuteAsync(null);
            Assert.True(await WaitUntil(() => File.Exists(url)));
            var q = HttpUtility.ParseQueryString(new Uri(File.ReadAllText(url)).Query);
            using (var browser = new HttpClient()) await browser.GetAsync($"{q["redirect_uri"]}?code=c0de&state={q["state"]}");
            await connect;

            Assert.Equal("tester", auth.Account?.Username);
            Assert.True(Requested("POST /oauth/token/") && Requested("code=c0de") && Requested("GET /api/v2/me Bearer at-1"));
            Assert.Equal("at-1", new TokenStore().Load()?.Tokens.AccessToken);
            // Signing in goes Home; a later profile change while signed in leaves the page alone.
            Assert.Equal(AppSection.Home, main.CurrentSection);
            main.NavigateCommand.Execute(AppSection.Matches);
            auth.Account = auth.Account! with { DisplayName = "Tess T." };
            Assert.Equal(AppSection.Matches, main.CurrentSection);

            sp.GetRequiredService<SettingsViewModel>().SignOutCommand.Execute(null);
            Assert.False(auth.IsAuthenticated);
            Assert.Null(new TokenStore().Load());
        }
    }
}
