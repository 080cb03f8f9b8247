using System.Text.Json;

namespace BRIDATIA.Games.WowForever.Data;

/// <summary>
/// One tracked object inside a collection (a quest, an item link, a profession,
/// a location...). <see cref="Fields"/> carries the addon's observation payload.
/// </summary>
public sealed class AddonEntry
{
    // One entry is serialized several times over a walk: dedup-hashing during
    // planning, then the batch write. The payload cannot change after parsing,
    // so the hash is computed once and reused.
    private string? _contentHash;

    public required string Name { get; init; }
    public required LuaTable Fields { get; init; }

    /// <summary>
    /// Read from the addon's "last" field; null when that field is absent.
    /// </summary>
    public long? LastSeen => Fields.Integer("last");

    /// <summary>Truncated SHA-256 of the payload serialized without timestamps, compared by the dedup ledger.</summary>
    public string ContentHash => _contentHash ??= ComputeHash();

    private string ComputeHash()
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, LuaJson.Compact))
            LuaJson.WriteEntry(writer, this, includeSighting: false);
        // GetBuffer can be longer than the data written, so only Length bytes are hashed.
        var digest = System.Security.Cryptography.SHA256.HashData(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
        // The first 8 digest bytes give 16 lowercase hex characters.
        return Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }
}
