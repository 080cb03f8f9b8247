using System.IO.Compression;
using System.Text.Json.Nodes;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;
using Xunit;

namespace BRIDATIA.Tests.Core;

public class RecordSyncTests
{
    private sealed class Uploader(BatchUploadOutcome outcome) : IDataBatchUploader
    {
        public List<DataBatch> Seen { get; } = [];
        public Task<BatchUploadOutcome> UploadAsync(DataBatch batch, CancellationToken ct = default)
        {
            Seen.Add(batch);
            return Task.FromResult(outcome);
        }
    }

    private static SyncSnapshot Snapshot(params (string Name, int Value)[] records) => new()
    {
        Game = GameId.WowForever, ReaderName = "test", ReaderVersion = "1", Schema = 1,
        Collections = [new SyncCollection("items", records.Select(r => SyncRecord.Create(r.Name, new JsonObject { ["v"] = r.Value })).ToList())],
    };

    [Fact]
    public async Task Queues_a_zip_batch_and_skips_unchanged_records()
    {
        var sync = new RecordSync(TestEnvironment.NewDir(), GameId.WowForever);
        var batch = Assert.Single(await sync.QueueAsync(Snapshot(("a", 1), ("b", 2)), new SyncClientInfo()));
        Assert.Equal(2, batch.EntryCount);
        using (var zip = ZipFile.OpenRead(batch.FilePath))
            Assert.Contains(zip.Entries, e => e.Name == "manifest.json");

        Assert.Empty(await sync.QueueAsync(Snapshot(("a", 1), ("b", 2)), new SyncClientInfo()));
        Assert.Equal(1, Assert.Single(await sync.QueueAsync(Snapshot(("a", 1), ("b", 3)), new SyncClientInfo())).EntryCount);
        Assert.Equal(2, sync.Outbox().Count);
    }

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
}
