using System;
using System.Collections.Generic;
using System.Linq;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Sync;

/// <summary>
/// One platform-neutral raw scan, grouped into <see cref="SyncCollection"/>s.
/// </summary>
public sealed record SyncSnapshot
{
    public required GameId Game { get; init; }
    /// <summary>The reader's program name.</summary>
    public required string ReaderName { get; init; }
    public required string ReaderVersion { get; init; }
    /// <summary>The Reader JSON schema version.</summary>
    public required int Schema { get; init; }
    public string? Flavor { get; init; }
    public string? Region { get; init; }
    public string? Locale { get; init; }
    /// <summary>
    /// Defaults to the UTC time of construction; a with-copy keeps the original value.
    /// </summary>
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.UtcNow;
    public required IReadOnlyList<SyncCollection> Collections { get; init; }

    /// <summary>
    /// Recomputed on every read by walking all collections; an empty Collections list gives zero.
    /// </summary>
    public int RecordCount => Collections.Sum(c => c.Records.Count);
}
