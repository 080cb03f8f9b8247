using System.IO.Compression;
using System.Text.Json.Nodes;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;
using BRIDATIA.Tests.Games;
using Xunit;

namespace BRIDATIA.Tests.Core;

public class RecordSyncTests
{
    /// <summary>
    /// Records every batch it is given and always answers with the one fixed outcome.
    /// </summary>
    private sealed class Uploader(BatchUploadOutcome outcome) : IDataBatchUploader
    {
        public List<DataBatch> Seen { get; } = [];
        public Task<BatchUploadOutcome> UploadAsync(DataBatch batch, CancellationToken ct = default)
        {
            Seen.Add(batch);
            return Task.FromResult(outcome);
        }
    }

    /// <summary>
    /// One "items" collection with a record per name, holding its value under "v".
    /// </summary>
    private static SyncSnapshot Snapshot(params (string Name, int Value)[] records) => new()
    {
        Game = GameId.WowForever, ReaderName = "test", ReaderVersion = "1", Schema = 1,
        Collections = [new SyncCollection("items", records.Select(r => SyncRecord.Create(r.Name, new JsonObject { ["v"] = r.Value })).ToList())],
    };

    [Fact]
    public async Task Queues_a_zip_batch_and_skips_unchanged_records()
    {
        // A fresh directory per test keeps outbox and change state from carrying over.
        var sync = new RecordSync(TestEnvironment.NewDir(), GameId.WowForever);
        var batch = Assert.Single(await sync.QueueAsync(Snapshot(("a", 1), ("b", 2)), new SyncClientInfo()));
        Assert.Equal(2, batch.EntryCount);
        using (var zip = ZipFile.OpenRead(batch.FilePath))
            Assert.Contains(zip.Entries, e => e.Name == "manifest.json");

        // An identical snapshot queues nothing; changing b alone queues one entry. Nothing is
        // flushed, so two batches wait.
        Assert.Empty(await sync.QueueAsync(Snapshot(("a", 1), ("b", 2)), new SyncClientInfo()));
        Assert.Equal(1, Assert.Single(await sync.QueueAsync(Snapshot(("a", 1), ("b", 3)), new SyncClientInfo())).EntryCount);
        Assert.Equal(2, sync.Outbox().Count);
    }

    /// <summary>
    /// Accepted removes the batch, Rejected moves it to "rejected", and RetryLater keeps it and
    /// reports a stall.
    /// </summary>
    [Theory]
    [InlineData(BatchUploadOutcome.Accepted, 0, 0)]
    [InlineData(BatchUploadOutcome.Rejected, 0, 1)]
    [InlineData(BatchUploadOutcome.RetryLater, 1, 0)]
    public async Task Flush_removes_sets_aside_or_keeps_the_batch(BatchUploadOutcome outcome, int left, int rejectedFiles)
    {
        var dir = TestEnvironment.NewDir();
        var sync = new RecordSync(dir, GameId.WowForever);
        await sync.QueueAsync(Snapshot(("a", 1)), new SyncClientInfo());
        var uploader = new Uploader(outcome);

        var result = await sync.FlushAsync(uploader);

        Assert.Single(uploader.Seen);
        Assert.Equal(left, result.Remaining);
        Assert.Equal(outcome == BatchUploadOutcome.RetryLater, result.Stalled);
        var rejectedDir = Path.Combine(dir, "rejected");
        Assert.Equal(rejectedFiles, Directory.Exists(rejectedDir) ? Directory.GetFiles(rejectedDir).Length : 0);
    }

    /// <summary>A game whose read waits until the test lets it go.</summary>
    private sealed class HeldGame(RecordSync sync, IDataBatchUploader uploader) : DataSyncGameService(
        GameId.WowForever, new MemorySettings(), sync, uploader, () => true, () => new SyncClientInfo())
    {
        /// <summary>
        /// The pass blocks in its read until the test completes this.
        /// </summary>
        public readonly TaskCompletionSource<IReadOnlyList<SyncSnapshot>> Read = new();
        public override DataSyncConsent Consent => new() { Title = "t", Message = "m", Details = [] };
        protected override Task<IReadOnlyList<SyncSnapshot>> ReadSnapshotsAsync(CancellationToken ct) => Read.Task;
    }

    [Fact]
    public async Task Turning_sharing_off_mid_pass_sends_nothing_and_leaves_the_outbox_empty()
    {
        var sync = new RecordSync(TestEnvironment.NewDir(), GameId.WowForever);
        var uploader = new Uploader(BatchUploadOutcome.Accepted);
        using var game = new HeldGame(sync, uploader);
        await game.SetSharingAsync(true);       // starts a pass, held in its read
        // Not awaited, so the turn-off lands while the pass is still held in its read.
        var off = game.SetSharingAsync(false);
        game.Read.SetResult([Snapshot(("a", 1))]);
        await off;
        // Waits up to 100 × 50 ms = 5 s for the pass to finish before checking.
        for (var i = 0; i < 100 && game.Status.Busy; i++) await Task.Delay(50);

        Assert.Empty(uploader.Seen);
        Assert.Empty(sync.Outbox());
    }
}
