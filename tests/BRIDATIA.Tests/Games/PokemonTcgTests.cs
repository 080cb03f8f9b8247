using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;
using BRIDATIA.Games.PokemonTcg;
using Xunit;
using static BRIDATIA.Tests.Games.GamesTestKit;

namespace BRIDATIA.Tests.Games;

[Collection(GamesCollection.Name)]
public sealed class PokemonTcgTests
{
    /// <summary>
    /// The sections add up as 8 + 40 + 12 = 60, which is the "Total Cards" figure that ParseDeck
    /// reports as totalCards.
    /// </summary>
    private const string DeckList = """
        Pokémon: 8
        4 Pikachu ex SVI 57
        4 Raichu SVI 58

        Trainer: 40
        4 Nest Ball SVI 181
        4 Ultra Ball SVI 196
        16 Professor's Research SVI 189
        16 Boss's Orders PAL 172

        Energy: 12
        12 Basic Lightning Energy SVE 4

        Total Cards: 60
        """;

    /// <summary>
    /// Three turn headers give "turns":3. The first card each player puts in the Active Spot gives
    /// myMain svi_57 and opponentMain mew_4.
    /// </summary>
    private const string BattleLog = """
        Turn # 1 - Alice's Turn
        Alice drew Pikachu ex.
        Alice played Pikachu ex SVI 57 to the Active Spot.
        Turn # 2 - Bob's Turn
        Bob drew a card.
        Bob played Charmander MEW 4 to the Active Spot.
        Turn # 3 - Alice's Turn
        Alice wins.
        """;

    /// <summary>
    /// Each service gets a fresh record directory, so nothing another test recorded counts as
    /// already seen.
    /// </summary>
    private static PtcgSyncService NewService(MockIxneLorApi api) =>
        new(new MemorySettings(), new RecordSync(TestEnvironment.NewDir(), GameId.PokemonTcg),
            new DataBatchUploader(api), () => true, () => new SyncClientInfo());

    [Fact]
    public async Task Copied_exports_are_parsed_queued_and_uploaded_once()
    {
        Assert.Equal(PtcgTextKind.DeckList, PtcgClipboardParser.Classify(DeckList));
        Assert.Equal(PtcgTextKind.BattleLog, PtcgClipboardParser.Classify(BattleLog));
        Assert.Equal(PtcgTextKind.NotOurs, PtcgClipboardParser.Classify("Meeting moved to 4 pm.\nBring the slides."));
        Assert.Contains("\"totalCards\":60", PtcgClipboardParser.ParseDeck(DeckList)!.Line);
        var match = PtcgClipboardParser.ParseBattleLog(BattleLog)!.Line;
        foreach (var part in new[] { "\"winner\":\"Alice\"", "\"turns\":3", "\"me\":0", "\"myMain\":\"svi_57\"", "\"opponentMain\":\"mew_4\"" })
            Assert.Contains(part, match);

        var api = new MockIxneLorApi();
        using var service = NewService(api);
        await service.InitializeAsync();
        // Until sharing is turned on, even a valid deck list is refused as NotOurs.
        Assert.Equal(PtcgTextKind.NotOurs, service.OfferClipboardText(DeckList));

        await service.SetSharingAsync(true);
        Assert.Equal(PtcgTextKind.DeckList, service.OfferClipboardText(DeckList));
        Assert.Equal(PtcgTextKind.BattleLog, service.OfferClipboardText(BattleLog));
        Assert.Equal(PtcgTextKind.NotOurs, service.OfferClipboardText("hello"));
        // The same deck copied again, with other blank lines, is the same record.
        Assert.Equal(PtcgTextKind.DeckList, service.OfferClipboardText("\n" + DeckList + "\n\n"));
        await service.SyncNowAsync();

        // Two records reach the API: the deck and the match. The padded repeat adds none, and a
        // sync leaves the outbox empty.
        Assert.Equal(2, api.ReceivedBatches.Values.Sum());
        Assert.Equal(0, service.Status.OutboxBatches);
    }

    [Fact]
    public async Task Presence_comes_from_the_data_folder_and_the_game_process()
    {
        // The data folder is absent at first, so creating it is what moves presence off
        // NotInstalled.
        Assert.False(PtcgLocator.IsInstalled());
        Directory.CreateDirectory(PtcgLocator.DataDir);
        var module = new PtcgModule(NewService(new MockIxneLorApi()));
        await module.InitializeAsync();
        // A game running elsewhere on the machine would show as Running.
        await WaitFor(() => module.Presence.Current != GamePresence.NotInstalled);
        await module.ShutdownAsync();

        // A fake process named PokemonTCGLive is what presence reports as Running.
        using (FakeProcess(Path.Combine(TestEnvironment.NewDir(), "PokemonTCGLive")))
        {
            module = new PtcgModule(NewService(new MockIxneLorApi()));
            await module.InitializeAsync();
            await WaitFor(() => module.Presence.Current == GamePresence.Running);
            await module.ShutdownAsync();
        }
    }
}
