namespace BRIDATIA.Games.WowForever;

/// <summary>
/// Counters and last-sync status sent to the UI. Collection entries are keyed by
/// section name (for example guilds and characters).
/// </summary>
public sealed record WowForeverStats
{
    public static readonly WowForeverStats Empty = new();

    public IReadOnlyDictionary<string, int> Collections { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// Absent sections read as 0, so Empty and any stats without these keys report zero guilds and
    /// characters.
    /// </summary>
    public int Guilds => Collections.GetValueOrDefault("guilds");
    public int Characters => Collections.GetValueOrDefault("characters");
    public int Files { get; init; }
    public DateTimeOffset? LastSavedAt { get; init; }

    public int Pending { get; init; }
    public int OutboxBatches { get; init; }
    public DateTimeOffset? LastUploadAt { get; init; }
    public string? LastError { get; init; }
}

/// <summary>
/// One add-on moved from FromVersion to ToVersion.
/// </summary>
public sealed record AddonAutoUpdate(string AddonId, string Title, string FromVersion, string ToVersion);
