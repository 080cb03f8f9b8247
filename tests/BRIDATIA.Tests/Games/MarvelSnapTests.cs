using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;
using BRIDATIA.Games.MarvelSnap;
using Xunit;
using static BRIDATIA.Tests.Games.GamesTestKit;

namespace BRIDATIA.Tests.Games;

[Collection(GamesCollection.Name)]
public sealed class MarvelSnapTests
{
    /// <summary>
    /// Process-wide, which is why this class is in the shared games collection.
    /// </summary>
    private const string StateDirVariable = "BRIDATIA_SNAP_STATE_DIR";

    /// <summary>A state folder as the client writes it: an object graph with $id/$ref point-backs.</summary>
    private static string MakeStateDir()
    {
        var dir = TestEnvironment.NewDir();
        // Iceman's second entry is a $ref to "2", so it must read as two split copies.
        File.WriteAllText(Path.Combine(dir, SnapLocator.CollectionFile), """
            {"ServerState":{
              "Cards":{"$id":"1","$values":[
                {"CardDefId":"Hulk","ArtVariantDefId":"Hulk_03","TimeCreated":"2024-05-01T10:00:00Z"},
                {"$id":"2","CardDefId":"Iceman","Split":true},
                {"$ref":"2"}]},
              "CardDefStats":{"Stats":{"Hulk":{"Boosters":12}}},
              "Decks":[{"Id":"d1","Name":"Smash","Cards":[{"CardDefId":"Hulk"},{"CardDefId":"Iceman"}]}]}}
            """);
        File.WriteAllText(Path.Combine(dir, SnapLocator.ProfileFile), """
            {"ServerState":{"Account":{"Level":30,"Name":"Snapper"},"CollectionLevel":500,"Rank":{"Rank":40,"Points":3}}}
            """);
        File.WriteAllText(Path.Combine(dir, SnapLocator.GameFile), """
            {"RemoteGame":{"GameState":{"Id":"g1","Winner":{"AccountId":"a1"},"TotalTurns":6,"CubeValue":2,
              "Players":[{"AccountId":"a1","Deck":{"Cards":[{"CardDefId":"Hulk"}]}},{"Account":{"Id":"a2"}}],
              "Locations":[{"LocationDefId":"Xavier","Cards":[{"CardDefId":"Thor","Owner":{"AccountId":"a2"}}]}]}}}
            """);
        return dir;
    }

    private static SnapSyncService NewService(MockIxneLorApi api) =>
        new(new MemorySettings(), new RecordSync(TestEnvironment.NewDir(), GameId.MarvelSnap),
            new DataBatchUploader(api), () => true, () => new SyncClientInfo());

    [Fact]
    public async Task Reads_state_files_and_uploads_them_only_while_sharing_is_on()
    {
        Environment.SetEnvironmentVariable(StateDirVariable, MakeStateDir());
        try
        {
            var snapshot = SnapStateReader.Read(SnapLocator.FindStateDir()!)!;
            // Collections come in this fixed order; later indexes rely on it.
            Assert.Equal(["cards", "decks", "profile", "matches"], snapshot.Collections.Select(c => c.Name));
            var cards = snapshot.Collections[0].Records;
            Assert.Equal("""{"name":"Iceman","copies":[{"split":true},{"split":true}]}""", cards.Single(r => r.Name == "Iceman").Line);
            Assert.Contains("\"boosters\":12", cards.Single(r => r.Name == "Hulk").Line);
            // Thor is owned by a2, not the player a1, so it counts as an opponent card.
            Assert.Contains("\"opponentCards\":[\"Thor\"]", snapshot.Collections[3].Records[0].Line);

            var api = new MockIxneLorApi();
            using var service = NewService(api);
            await service.InitializeAsync();
            // Sharing is off by default: nothing is uploaded and nothing is queued.
            await service.SyncNowAsync();
            Assert.Empty(api.ReceivedBatches);
            Assert.Equal(0, service.Status.OutboxBatches);

            await service.SetSharingAsync(true);
            await service.SyncNowAsync();
            // One batch whose entry count equals the snapshot's record count, and the outbox is
            // emptied.
            Assert.Equal(snapshot.RecordCount, Assert.Single(api.ReceivedBatches).Value);
            Assert.Equal(0, service.Status.OutboxBatches);
        }
        finally
        {
            Environment.SetEnvironmentVariable(StateDirVariable, null);
        }
    }

    [Fact]
    public async Task Presence_comes_from_the_state_folder_and_the_client_process()
    {
        // A state folder that does not exist must read as not installed.
        Environment.SetEnvironmentVariable(StateDirVariable, Path.Combine(TestEnvironment.NewDir(), "missing"));
        try
        {
            Assert.False(SnapLocator.IsInstalled());
            Environment.SetEnvironmentVariable(StateDirVariable, MakeStateDir());
            var module = new SnapModule(NewService(new MockIxneLorApi()));
            await module.InitializeAsync();
            // A client running elsewhere on the machine would show as Running.
            await WaitFor(() => module.Presence.Current != GamePresence.NotInstalled);
            await module.ShutdownAsync();

            // Named SNAP so a lookup by process name sees a running client.
            using (FakeProcess(Path.Combine(TestEnvironment.NewDir(), "SNAP")))
            {
                Assert.True(SnapLocator.IsRunning());
                module = new SnapModule(NewService(new MockIxneLorApi()));
                await module.InitializeAsync();
                await WaitFor(() => module.Presence.Current == GamePresence.Running);
                await module.ShutdownAsync();
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(StateDirVariable, null);
        }
    }
}
