using BRIDATIA.Core;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using Xunit;

namespace BRIDATIA.Tests.Data;

public class StoreTests
{
    /// <summary>
    /// Each database gets its own file; Initialize creates the schema.
    /// </summary>
    private static Database NewDb()
    {
        var db = new Database(Path.Combine(TestEnvironment.NewDir(), "t.db"));
        db.Initialize();
        return db;
    }

    private static Match NewMatch(string id, MatchOutcome outcome, string? deck = "d1", MatchSource source = MatchSource.Client, MatchAttestation? att = null) => new()
    {
        LocalId = id, Game = GameId.Hearthstone, Outcome = outcome, Source = source, DeckLocalId = deck,
        Attestation = att, StartedAt = DateTimeOffset.UtcNow.AddMinutes(-10), EndedAt = DateTimeOffset.UtcNow,
    };

    [Fact]
    public void Initialize_creates_database_under_app_data_root_and_runs_again()
    {
        // Default paths sit under the test root, so the parameterless Database stays out of real
        // user data.
        Assert.StartsWith(AppDataRoot.Path, AppPaths.DatabaseFile);
        Assert.StartsWith(TestEnvironment.Root, AppDataRoot.Path);
        var db = new Database();
        db.Initialize();
        // A second Initialize on an existing file must succeed.
        db.Initialize();
        Assert.True(File.Exists(AppPaths.DatabaseFile));
    }

    [Fact]
    public async Task Deck_store_keeps_published_public_and_remote_id_across_reload()
    {
        var db = NewDb();
        var store = new DeckStore(db);
        var deck = new Deck
        {
            LocalId = "a", Game = GameId.Hearthstone, Name = "Aggro", RemoteId = "r-1", Published = true, IsPublic = true,
            Cards = [new DeckCard("CS2_029", 2)],
        };
        await store.UpsertAsync(deck);
        // A second deck for another game: GetAllAsync(Hearthstone) must return only "a", and
        // deleting "a" must leave "b".
        await store.UpsertAsync(deck with { LocalId = "b", Game = GameId.MarvelSnap, Published = false, IsPublic = false, RemoteId = null });

        // A new store on the same database proves the values come from the database.
        var reloaded = await new DeckStore(db).GetAsync("a");
        Assert.NotNull(reloaded);
        Assert.True(reloaded!.Published);
        Assert.True(reloaded.IsPublic);
        Assert.Equal("r-1", reloaded.RemoteId);
        // CardCount counts copies: one card × 2 = 2.
        Assert.Equal(2, reloaded.CardCount);
        Assert.Single(await store.GetAllAsync(GameId.Hearthstone));

        await store.DeleteAsync("a");
        Assert.Null(await store.GetAsync("a"));
        Assert.False((await store.GetAsync("b"))!.Published);
    }

    [Fact]
    public async Task Match_store_keeps_deck_code_and_attestation_and_tracks_uploads()
    {
        var db = NewDb();
        var store = new MatchStore(db);
        var att = new MatchAttestation { Sig = "c2ln", SignedAt = 42 };
        await store.AddAsync(NewMatch("m1", MatchOutcome.Win, att: att) with { DeckCode = "AAECAQ" });
        await store.AddAsync(NewMatch("m2", MatchOutcome.Loss));

        var m1 = (await new MatchStore(db).GetRecentAsync(GameId.Hearthstone)).Single(m => m.LocalId == "m1");
        Assert.Equal("AAECAQ", m1.DeckCode);
        Assert.Equal(att, m1.Attestation);
        Assert.Equal(2, (await store.GetPendingUploadAsync()).Count);

        await store.MarkUploadedAsync("m1", "remote-1");
        var pending = await store.GetPendingUploadAsync();
        Assert.Equal("m2", Assert.Single(pending).LocalId);
        Assert.Equal("remote-1", (await store.GetForDeckAsync("d1")).Single(m => m.LocalId == "m1").RemoteId);
        // Re-adding an uploaded match keeps its uploaded flag.
        await store.AddAsync(m1);
        Assert.Single(await store.GetPendingUploadAsync());
    }

    [Fact]
    public async Task Deck_stats_count_wins_losses_and_verified_games()
    {
        var db = NewDb();
        var matches = new MatchStore(db);
        var att = new MatchAttestation { Sig = "s" };
        await matches.AddAsync(NewMatch("1", MatchOutcome.Win, att: att));
        await matches.AddAsync(NewMatch("2", MatchOutcome.Win));
        await matches.AddAsync(NewMatch("3", MatchOutcome.Loss, att: att));
        await matches.AddAsync(NewMatch("4", MatchOutcome.Win, source: MatchSource.Manual, att: att));
        await matches.AddAsync(NewMatch("5", MatchOutcome.Tie, att: att));
        await matches.AddAsync(NewMatch("6", MatchOutcome.Win, deck: "other"));

        // For d1: wins 1, 2 and 4 = 3, loss 3 = 1, tie 5 ignored, 6 is another deck, winrate 3/4 =
        // 0.75. Verified needs Client source plus attestation, so only 1 and 3 count; 4 is Manual.
        var stats = await new DeckStatsService(db).ComputeAsync("d1");
        Assert.Equal(3, stats.Wins);
        Assert.Equal(1, stats.Losses);
        Assert.Equal(0.75, stats.Winrate);
        Assert.Equal(1, stats.VerifiedWins);
        Assert.Equal(1, stats.VerifiedLosses);
        // An unknown deck yields zero games rather than failing.
        Assert.Equal(0, (await new DeckStatsService(db).ComputeAsync("none")).Games);
    }

    [Fact]
    public async Task Collection_store_returns_latest_snapshot_per_game()
    {
        var store = new CollectionStore(NewDb());
        Assert.Null(await store.GetLatestAsync(GameId.Hearthstone));
        var t = DateTimeOffset.UtcNow;
        await store.SaveAsync(new CollectionSnapshot { Game = GameId.Hearthstone, CapturedAt = t.AddHours(-1), ContentHash = "old", Cards = [new CollectionCard { CardId = "x", Normal = 1 }] });
        await store.SaveAsync(new CollectionSnapshot { Game = GameId.Hearthstone, CapturedAt = t, ContentHash = "new", Cards = [new CollectionCard { CardId = "x", Normal = 2, Golden = 1 }, new CollectionCard { CardId = "y" }] });

        var latest = await store.GetLatestAsync(GameId.Hearthstone);
        Assert.Equal("new", latest!.ContentHash);
        // Latest snapshot: x has 2 normal + 1 golden = 3 cards, and y has none, so unique owned is
        // 1.
        Assert.Equal(1, latest.UniqueCardsOwned);
        Assert.Equal(3, latest.TotalCards);
        Assert.Null(await store.GetLatestAsync(GameId.MarvelSnap));
    }

    [Fact]
    public async Task Pack_store_turns_two_snapshots_into_opened_and_acquired_events()
    {
        var store = new PackStore(NewDb());
        PackStack Stack(int unopened, int granted) => new() { Game = GameId.Hearthstone, BoosterId = 1, Name = "Classic", Unopened = unopened, EverGranted = granted };

        // The first snapshot is only a baseline, so no events come from it.
        Assert.Empty(await store.UpdateAsync(GameId.Hearthstone, [Stack(5, 10)]));
        // Unopened 5→4 and granted 10→12: acquired 2, opened 5 + 2 − 4 = 3.
        var events = await store.UpdateAsync(GameId.Hearthstone, [Stack(4, 12)]);

        Assert.Equal(2, Assert.Single(events, e => e.Kind == PackEventKind.Acquired).Delta);
        Assert.Equal(3, Assert.Single(events, e => e.Kind == PackEventKind.Opened).Delta);
        Assert.Equal(2, (await store.GetRecentEventsAsync(GameId.Hearthstone)).Count);
        Assert.Equal(4, Assert.Single(await store.GetAllAsync(GameId.Hearthstone)).Unopened);
    }
}
