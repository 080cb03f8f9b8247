using System.Text.Json;
using BRIDATIA.Api;
using BRIDATIA.App.Services;
using BRIDATIA.App.ViewModels;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;
using BRIDATIA.Games.PokemonTcg;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BRIDATIA.Tests.App.AppHost;

namespace BRIDATIA.Tests.App;

/// <summary>
/// The App collection shares process-wide AppHost state (Backend.News, Clipboard, Login), so these
/// tests never run in parallel with each other.
/// </summary>
[Collection("App")]
public class PageTests
{
    /// <summary>A realtime connection the test speaks through.</summary>
    private sealed class LiveClient : IRealtimeClient
    {
        /// <summary>
        /// Always connected; StartAsync raises ConnectionChanged(true) synchronously, so
        /// RealtimeStatus reads "Connected" as soon as the coordinator starts.
        /// </summary>
        public bool IsConnected => true;
        public event Action<bool>? ConnectionChanged;
        public event Action<RealtimeMessage>? MessageReceived;
        public Task StartAsync(CancellationToken ct = default) { ConnectionChanged?.Invoke(true); return Task.CompletedTask; }
        public Task StopAsync() => Task.CompletedTask;
        /// <summary>
        /// Delivers the message on the caller's thread. Clone keeps the element valid independently
        /// of the parsed document.
        /// </summary>
        public void Send(string evt, string json) => MessageReceived?.Invoke(new RealtimeMessage(evt, JsonDocument.Parse(json).RootElement.Clone()));
    }

    // Job 5: realtime messages become a live feed row, a News item and toasts; the news badge,
    // asked at start, counts the backend's article and is reset by opening News.
    [Fact]
    public async Task Realtime_messages_reach_the_live_feed_the_news_badge_and_toasts()
    {
        var live = new LiveClient();
        // Set before StartAsync because the news badge is asked for at start. The finally block
        // puts "[]" back so later tests see no articles.
        AppHost.Backend.News = $$"""[{"id":7,"title":"Patch day","url":"https://news.example/7","published_at":"{{DateTimeOffset.UtcNow.AddMinutes(-1):O}}"}]""";
        try
        {
            // Replaces the default realtime client with this test's LiveClient.
            using var sp = await StartAsync(more: s => s.AddSingleton<IRealtimeClient>(live));
            var main = sp.GetRequiredService<MainViewModel>();
            // No wait is needed here because LiveClient reports the connection inside StartAsync.
            sp.GetRequiredService<RealtimeCoordinator>().Start();
            Assert.Equal("Connected", main.State.RealtimeStatus);
            Assert.IsType<DashboardViewModel>(main.CurrentPage);

            live.Send("gameFeedEntry", """{"game":"hearthstone","player":"Ann","playerClass":"MAGE","opponentClass":"WARRIOR","winner":"player","at":"2026-01-01T00:00:00Z"}""");
            var dashboard = sp.GetRequiredService<DashboardViewModel>();
            Assert.True(await WaitUntil(() => dashboard.LiveFeed.Any(r => r.IsWin && r.Text.StartsWith("Ann"))));

            live.Send("news.published", """{"id":"8","game":"hearthstone","title":"Hotfix","url":"https://news.example/8"}""");
            // The count arrives asynchronously, so this polls instead of asserting at once.
            Assert.True(await WaitUntil(() => main.UnreadNews == 1));
            main.NavigateCommand.Execute(AppSection.News);
            // Opening News clears the local badge synchronously.
            Assert.Equal(0, main.UnreadNews);
            var news = sp.GetRequiredService<NewsViewModel>();
            Assert.True(await WaitUntil(() => news.Items.Any(i => i.Title == "Hotfix") && news.Items.Any(i => i.Title == "Patch day")));
            // The backend-side unread count resets asynchronously, hence the polling.
            Assert.True(await WaitUntil(async () => await sp.GetRequiredService<NewsBadgeService>().GetUnreadAsync(GameId.Hearthstone) == 0));

            live.Send("notify", """{"title":"Maintenance tonight","body":"Back soon"}""");
            // Asserted without waiting: the notify toast must be added during Send itself.
            Assert.Contains(sp.GetRequiredService<Toasts>().Items, t => t.Title == "Maintenance tonight");
        }
        finally { AppHost.Backend.News = "[]"; }
    }

    // Job 6a: Dashboard and Matches figures for one game; Settings toggles land in the settings
    // store; launch at login goes to the platform.
    [Fact]
    public async Task Dashboard_matches_and_settings_pages()
    {
        using var sp = await StartAsync();
        // A fresh game id keeps matches stored by other tests out of these counts.
        var game = new GameId("app-test-" + Guid.NewGuid().ToString("N"));
        sp.GetRequiredService<AppState>().CurrentGame = game;
        var store = sp.GetRequiredService<IMatchStore>();
        var i = 0;
        // StartedAt runs -29, -28, -27 minutes, so the two newest are wins. That gives streak W2
        // and winrate 2 of 3 = "67%".
        foreach (var outcome in new[] { MatchOutcome.Loss, MatchOutcome.Win, MatchOutcome.Win })
            await store.AddAsync(new Match
            {
                LocalId = Guid.NewGuid().ToString("N"), Game = game, Outcome = outcome,
                StartedAt = DateTimeOffset.Now.AddMinutes(++i - 30), EndedAt = DateTimeOffset.Now,
            });

        var dashboard = sp.GetRequiredService<DashboardViewModel>();
        await dashboard.ActivateAsync();
        Assert.Equal((2, 1, "67%", 3, "W2"), (dashboard.WinsToday, dashboard.LossesToday, dashboard.WinratePct, dashboard.GamesTracked, dashboard.StreakText));
        var matches = sp.GetRequiredService<MatchesViewModel>();
        // The filter narrows only the list; the totals still cover all three matches.
        await matches.SetFilterCommand.ExecuteAsync("losses");
        Assert.Equal((2, 1, "67%"), (matches.Wins, matches.Losses, matches.WinratePct));
        Assert.Equal(MatchOutcome.Loss, Assert.Single(matches.Matches).Outcome);

        var settings = sp.GetRequiredService<SettingsViewModel>();
        var saved = sp.GetRequiredService<ISettingsStore>();
        settings.UploadsEnabled = false;
        settings.FeedShareAnonymously = true;
        // Settings are written asynchronously and stored as "0"/"1" strings.
        Assert.True(await WaitUntil(async () => await saved.GetAsync("uploads.enabled") == "0" && await saved.GetAsync("feed.share.anonymous") == "1"));
        Assert.False(sp.GetRequiredService<Preferences>().UploadsEnabled);
        settings.FeedShareAnonymously = false;
        settings.LaunchOnStartup = true;
        // Login is the platform fake; the toggle reaches it synchronously.
        Assert.True(Login.On);
        settings.LaunchOnStartup = false;
        Assert.False(Login.On);
    }

    // Job 6b: the Decks page lists the store's decks with stats and named cards; import from the
    // clipboard, copy code, publish, make public, unpublish, delete.
    [Fact]
    public async Task Decks_page_imports_copies_publishes_and_deletes()
    {
        using var sp = await StartAsync(signedIn: true);
        var page = sp.GetRequiredService<DecksViewModel>();
        var api = sp.GetRequiredService<IIxneLorApi>();
        var store = sp.GetRequiredService<IDeckStore>();
        // Format 2, one hero, three cards with counts. One of the two-copy cards must resolve to
        // "Fireball".
        var code = Deckstring.Encode(2, [637], [(315, 2), (77, 1), (906, 2)]);
        Clipboard.Text = code;
        await page.ImportFromClipboardCommand.ExecuteAsync(null);
        // Looks the row up again each time because commands may rebuild the row list.
        DeckRowViewModel Row() => page.Decks.Single(r => r.Deck.Code == code);
        Assert.Contains(Row().CardRows, c => c.Name == "Fireball" && c.CountText == "×2");
        Assert.Equal(0, Row().Games);

        // Cleared so the next assert proves CopyCode wrote the code.
        Clipboard.Text = "";
        await page.CopyCodeCommand.ExecuteAsync(Row());
        Assert.Equal(code, Clipboard.Text);

        var id = Row().Deck.LocalId;
        await page.PublishCommand.ExecuteAsync(Row());
        Assert.True(await WaitUntil(async () => await api.GetDeckInfoAsync(id) is not null));
        Assert.True(Row().IsPublished);
        await page.TogglePublicCommand.ExecuteAsync(Row());
        Assert.True(await WaitUntil(async () => (await api.GetDeckInfoAsync(id))?.Public == true));
        // The public URL is only expected after reloading the page once the deck is public.
        await page.ActivateAsync();
        Assert.True(await WaitUntil(() => Row().PublicUrl is not null));

        await page.UnpublishCommand.ExecuteAsync(Row());
        Assert.True(await WaitUntil(async () => await api.GetDeckInfoAsync(id) is null));
        // Unpublishing keeps the local deck but clears Published. Only Delete removes it from the
        // store and the page.
        Assert.False((await store.GetAsync(id))!.Published);
        await page.DeleteCommand.ExecuteAsync(Row());
        Assert.Null(await store.GetAsync(id));
        Assert.DoesNotContain(page.Decks, r => r.Deck.LocalId == id);
    }

    // Job 7: navigation follows each game's capabilities and comes back where it was left.
    [Fact]
    public async Task Navigation_follows_capabilities_and_restores_the_last_screen()
    {
        using (var sp = await StartAsync())
        {
            var main = sp.GetRequiredService<MainViewModel>();
            await Task.Delay(500);   // the last screen is restored (here: nothing) before choices are saved
            GameTileViewModel Tile(GameId id) => main.Games.Single(g => g.Descriptor.Id == id);

            main.SelectGameCommand.Execute(Tile(GameId.WowForever));
            Assert.IsType<WowForeverViewModel>(main.CurrentPage);
            Assert.True(main.ShowAddonsNav && main.ShowNewsNav && main.HasGameSettings);
            Assert.False(main.ShowDecksNav || main.ShowCollectionNav);
            main.NavigateCommand.Execute(AppSection.Decks);
            // Decks is not offered for WowForever, so navigating there leaves the section at Home.
            Assert.Equal(AppSection.Home, main.CurrentSection);

            main.SelectGameCommand.Execute(Tile(GameId.MarvelSnap));
            Assert.IsType<GameSyncViewModel>(main.CurrentPage);
            Assert.False(main.ShowAddonsNav || main.HasGameSettings);

            main.SelectGameCommand.Execute(Tile(GameId.Hearthstone));
            Assert.IsType<DashboardViewModel>(main.CurrentPage);
            Assert.True(main.ShowDecksNav && main.ShowPacksNav && main.ShowMatchesNav && main.HasGameSettings);

            main.SelectGameCommand.Execute(Tile(GameId.PokemonTcg));
            Assert.IsType<GameSyncViewModel>(main.CurrentPage);
            main.NavigateCommand.Execute(AppSection.News);
            Assert.IsType<NewsViewModel>(main.CurrentPage);
            var saved = sp.GetRequiredService<ISettingsStore>();
            Assert.True(await WaitUntil(async () => await saved.GetAsync("ui.lastSection") == "News"));
        }

        // A second host on the same settings store must restore the last game and section.
        using var again = Build();
        await CompanionServices.InitializeAsync(again);
        var restored = again.GetRequiredService<MainViewModel>();
        Assert.True(await WaitUntil(() => restored.State.CurrentGame == GameId.PokemonTcg && restored.CurrentSection == AppSection.News));
    }

    private static readonly string DeckList = "Pokémon: 2\n4 Pikachu ex SVI 57\n4 Raichu PAL 63\nTrainer: 3\n"
        + "12 Professor's Research SVI 189\n10 Nest Ball SVI 181\n10 Ultra Ball SVI 196\nEnergy: 1\n20 Basic Lightning Energy SVE 4\n";

    // Job 8: a data-contributor game's page shares only after a yes; then a deck list copied while
    // the game runs is picked up from the clipboard and Sync now uploads it.
    [Fact]
    public async Task Game_sync_page_asks_consent_then_clipboard_exports_are_uploaded()
    {
        // Makes the Pokémon TCG client look running so clipboard exports are accepted. It is
        // process-wide, so the finally block clears it.
        Environment.SetEnvironmentVariable("BRIDATIA_PTCGL_FAKE_RUNNING", "1");
        try
        {
            using var sp = await StartAsync(signedIn: true);
            var ptcg = sp.GetRequiredService<PtcgSyncService>();
            // Start with sharing off so the first toggle has to ask for consent.
            await ptcg.SetSharingAsync(false);
            sp.GetRequiredService<AppState>().CurrentGame = GameId.PokemonTcg;
            var page = sp.GetRequiredService<GameSyncViewModel>();
            await page.ActivateAsync();
            var prompts = (Prompts)sp.GetRequiredService<IUserPrompts>();

            // A declined prompt leaves sharing off.
            prompts.Answer = false;
            await page.ToggleSharingCommand.ExecuteAsync(null);
            Assert.False(page.SharingEnabled);
            prompts.Answer = true;
            await page.ToggleSharingCommand.ExecuteAsync(null);
            Assert.True(page.SharingEnabled);
            Assert.Equal(ptcg.Consent.Title, prompts.Asked[^1].Title);

            Clipboard.Text = DeckList;
            // Polled directly rather than waiting for the watcher's own schedule.
            await sp.GetRequiredService<PtcgClipboardWatcher>().PollAsync();
            await page.SyncNowCommand.ExecuteAsync(null);
            var backend = sp.GetRequiredService<MockIxneLorApi>();
            Assert.True(await WaitUntil(() => backend.ReceivedBatches.Count == 1));

            // A third toggle turns sharing off in the service as well.
            await page.ToggleSharingCommand.ExecuteAsync(null);
            Assert.False(ptcg.SharingEnabled);
        }
        finally { Environment.SetEnvironmentVariable("BRIDATIA_PTCGL_FAKE_RUNNING", null); }
    }
}
