using BRIDATIA.Core.Models;
using BRIDATIA.Games.Hearthstone;
using Xunit;
using static BRIDATIA.Tests.Hearthstone.HsTestKit;

namespace BRIDATIA.Tests.Hearthstone;

public class HearthstoneLogTests
{
    // Job 3: a concede, a tie and a game cut short before any result, as the parser handles them.
    [Fact]
    public async Task ConcedeTieAndCutShortGames()
    {
        var feed = new PowerLogFeed(TestEnvironment.NewDir());
        var tracker = new HearthstoneMatchTracker(await LoadedCards(), NullMemoryReader.Instance, new HearthstonePresence(), feed);
        var matches = new List<Match>();
        tracker.MatchCompleted += (_, e) => matches.Add(e.Match);
        await tracker.StartAsync();

        var lines = Game("10:00:00.0000000", "10:09:00.0000000", "TAG_CHANGE Entity=Me#1234 tag=PLAYSTATE value=CONCEDED",
                "TAG_CHANGE Entity=Me#1234 tag=PLAYSTATE value=LOST", "TAG_CHANGE Entity=Opp#5678 tag=PLAYSTATE value=WON", Complete)
            .Concat(Game("10:10:00.0000000", "10:20:00.0000000", "TAG_CHANGE Entity=Me#1234 tag=PLAYSTATE value=TIED",
                "TAG_CHANGE Entity=Opp#5678 tag=PLAYSTATE value=TIED", Complete))
            .Concat(Game("10:30:00.0000000", "10:31:00.0000000"))          // cut short: no result, no COMPLETE
            .Concat(Game("10:40:00.0000000", "10:50:00.0000000", Won));
        foreach (var line in lines) feed.Inject(line);

        Assert.Equal([MatchOutcome.Loss, MatchOutcome.Tie, MatchOutcome.Win], matches.Select(m => m.Outcome));
        Assert.Equal(TimeSpan.FromMinutes(9), matches[0].Duration);
    }

    // Job 4: a Decks.log block sets the active deck id; the next game starts with that deck loaded.
    [Fact]
    public async Task QueuedDeckBecomesActive()
    {
        var decksLog = Path.Combine(TestEnvironment.NewDir(), "Decks.log");
        File.WriteAllText(decksLog, "I 09:00:00.0000000 Deck Contents Received:\n");
        var feed = new PowerLogFeed(TestEnvironment.NewDir());
        var live = new HearthstoneLiveTracker(await LoadedCards(), feed, () => decksLog);
        QueuedDeck? raised = null;
        live.DeckWatcher.DeckQueued += d => raised = d;
        live.Start();
        // The tailer starts at the file's end once it is up: append until it is read.
        Assert.True(await WaitUntil(() =>
        {
            File.AppendAllLines(decksLog, Queued("09:01:00.0000000", "Big Spells", "1234567", Code));
            Thread.Sleep(400);
            return live.ActiveDeckSourceId is not null;
        }));
        await live.StopAsync();
        Assert.Equal("1234567", live.ActiveDeckSourceId);
        Assert.Equal("Big Spells", raised!.Name);

        feed.Inject(P("09:02:00.0000000", "CREATE_GAME"));
        Assert.Equal("Big Spells", live.Current.MyDeckName);
        Assert.Equal(2, live.Current.MyDeck.Single(l => l.Name == "Fireball").Remaining);
        Assert.Contains(live.Current.MyDeck, l => l.CardId == "dbf:99999");

        // The local player, named, ends the mulligan; a card the opponent then makes shows as created.
        foreach (var line in new[] { P("09:02:00.0000000", "    Player EntityID=2 PlayerID=1 GameAccountId=[hi=1 lo=2]"),
                     "D 09:02:00.0000000 GameState.DebugPrintGame() - PlayerID=1, PlayerName=Me#1234",
                     P("09:02:01.0000000", "TAG_CHANGE Entity=Me#1234 tag=MULLIGAN_STATE value=DONE"),
                     P("09:03:00.0000000", "    FULL_ENTITY - Creating ID=40 CardID=CS2_029"),
                     P("09:03:00.0000000", "        tag=CONTROLLER value=2"), P("09:03:00.0000000", "        tag=ZONE value=PLAY"),
                     P("09:03:01.0000000", "TAG_CHANGE Entity=GameEntity tag=TURN value=3") })
            feed.Inject(line);
        Assert.Equal(LiveCardOrigin.Created, live.Current.OpponentSeen.Single(l => l.Name == "Fireball").Origin);
    }

    // Job 5: session folders that began after `since` give their matches, each with the deck queued
    // before it, on the session's day (the second game runs past midnight).
    [Fact]
    public async Task CatchUpReplaysNewerSessions()
    {
        var logs = TestEnvironment.NewDir();
        File.WriteAllLines(SessionFile(logs, "2026_02_01_10_00_00", "Power.log"), Game("10:01:00.0000000", "10:09:00.0000000", Won));
        File.WriteAllLines(SessionFile(logs, "2026_03_14_23_50_00", "Decks.log"),
            Queued("23:54:00.0000000", "Big Spells", "111", Code).Concat(Queued("00:05:00.0000000", "Other", "222", Code)));
        File.WriteAllLines(SessionFile(logs, "2026_03_14_23_50_00", "Power.log"),
            Game("23:55:00.0000000", "23:58:00.0000000", Won).Concat(Game("00:10:00.0000000", "00:20:00.0000000",
                "TAG_CHANGE Entity=Me#1234 tag=PLAYSTATE value=LOST", "TAG_CHANGE Entity=Opp#5678 tag=PLAYSTATE value=WON", Complete)));

        var scanner = new HearthstoneCatchUpScanner(await LoadedCards(), logs);
        var found = await scanner.ScanAsync(new DateTimeOffset(new DateTime(2026, 3, 1)));

        Assert.Equal(["111", "222"], found.Select(r => r.DeckSourceId));
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 3, 14, 23, 55, 0)), found[0].Match.StartedAt);
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 3, 15, 0, 10, 0)), found[1].Match.StartedAt);
        Assert.Equal([MatchOutcome.Win, MatchOutcome.Loss], found.Select(r => r.Match.Outcome));
    }

    // Job 6: deckstrings round-trip in the game's layout; a pasted code imports with card names.
    [Fact]
    public async Task DeckCodesDecodeEncodeAndImport()
    {
        Assert.StartsWith("AAECAf0E", Code);   // reserved 0, version 1, standard, one hero: dbf 637
        Assert.True(Deckstring.TryDecode("### Big Spells\n# comment\n" + Code, out var decoded));
        Assert.Equal([637], decoded.Heroes);
        Assert.Equal([(77, 1), (99999, 1), (315, 2), (906, 2)], decoded.Cards);
        Assert.Equal(Code, Deckstring.Encode(decoded.FormatCode, decoded.Heroes, decoded.Cards));

        var service = new HearthstoneDeckService(await LoadedCards(), NullMemoryReader.Instance);
        Assert.True(service.TryImportCode(Code, "Big Spells", out var deck));
        Assert.Equal("mage", deck!.ClassId);
        Assert.Equal(DeckFormat.Standard, deck.Format);
        Assert.Equal(5, deck.CardCount);   // the card the database lacks is left out
        Assert.Contains(new DeckCard("CS2_029", 2), deck.Cards);
        Assert.False(service.TryImportCode("not a deck code", "x", out _));
    }

    // Job 7: the card database reads each class pool from the card API at the origin it is given
    // and keeps them in its cache; with the fetch failing it loads that cache. Unknown ids resolve to null.
    [Fact]
    public async Task CardDatabaseLoadsThePoolsAndFallsBackToItsCache()
    {
        var asked = new List<string>();
        var dir = TestEnvironment.NewDir();
        using var api = BRIDATIA.Tests.Api.FakeHandler.Client(r =>
        {
            lock (asked) asked.Add(r.RequestUri!.AbsoluteUri);
            return Task.FromResult(BRIDATIA.Tests.Api.FakeHandler.Json(r.RequestUri.Query switch
            {
                "?hsclass=mage" => """[{"id_dbf":"315","name":"Fireball","cost":4,"rarity_name":"Common","hsclass_name":"Mage","type_name":"Spell","image":"/cards/final/CS2_029/en.png","collectible":true}]""",
                "?hsclass=neutral" => """[{"id_dbf":"1","name":"Token","image":"/cards/final/T_1/en.png","collectible":false}]""",
                _ => "[]",
            }));
        });
        await new CardDatabase(api, dir, "http://127.0.0.1:9/").LoadAsync();
        Assert.Equal(12, asked.Count);
        Assert.Contains("http://127.0.0.1:9/realms/hearthstone/deckbuilder/api/cards/?hsclass=demon-hunter", asked);

        var offline = new CardDatabase(new HttpClient(new NoNetwork()), dir);
        await offline.LoadAsync();
        var module = new HearthstoneModule(offline, NullMemoryReader.Instance, TestEnvironment.NewDir());

        Assert.Equal(("Fireball", "mage"), (module.ResolveCard("CS2_029")?.Name, module.ResolveCard("CS2_029")?.ClassId));
        Assert.Equal(315, module.ResolveCard("cs2_029")?.NumericId);
        Assert.Null(module.ResolveCard("T_1"));
        Assert.Null(module.ResolveCard("NOT_A_CARD"));
    }
}
