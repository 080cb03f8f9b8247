using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRIDATIA.Core.Sync;

/// <summary>One record, ready to append to a collection file: a single NDJSON line plus
/// the identity data the sender needs without re-parsing it.
///
/// <c>Line</c> is canonical -- the <c>name</c> key first, every other key sorted -- so the
/// same fields always produce the same bytes. That is what lets <see cref="ContentHash"/>
/// decide idempotency: a record is re-sent only when its content genuinely changed.</summary>
public sealed record SyncRecord
{
    /// <summary>The record's natural key within its collection.</summary>
    public required string Name { get; init; }

    /// <summary>One line of JSON: <c>name</c> plus the record's own fields.</summary>
    public required string Line { get; init; }

    /// <summary>SHA-256 of the canonical line minus any keys that are <i>expected</i> to
    /// change between snapshots; <see cref="Line"/> itself still carries them.</summary>
    public required string ContentHash { get; init; }

    /// <summary>Unix time of the record's last activity, or 0 if it has none. Drives the
    /// TTL refresh in <see cref="RecordSync"/>; it is not part of <see cref="Line"/>.</summary>
    public long LastSeen { get; init; }

    public static SyncRecord Create(
        string name, JsonObject fields, IReadOnlyCollection<string>? volatileKeys = null,
        long lastSeen = 0)
    {
        // Line always carries every field, including volatile ones. When no volatile keys are
        // given, the hash covers exactly this string.
        string canonical = WriteCanonical(name, fields, null);

        // Strip the volatile keys for the hash only; the line keeps them.
        string stable = volatileKeys is { Count: > 0 }
            ? WriteCanonical(name, fields, volatileKeys)
            : canonical;

        // The hash is 64 lowercase hex characters, compared ordinally in IsPending.
        string hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(stable))).ToLowerInvariant();

        return new SyncRecord
        {
            Name = name,
            Line = canonical,
            ContentHash = hash,
            LastSeen = lastSeen,
        };
    }

    /// <summary>Write <c>{ "name": ..., field: value, ... }</c> with fields in ordinal
    /// order, skipping <paramref name="excludeKeys"/>.</summary>
    private static string WriteCanonical(
        string name, JsonObject fields, IReadOnlyCollection<string>? excludeKeys)
    {
        using var stream = new MemoryStream();
        // Default writer options mean no indentation, which keeps the record on one line.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("name", name);

            foreach (var key in OrderedKeys(fields))
            {
                // A "name" key inside fields is dropped, and the name argument is what gets
                // written.
                if (key == "name")
                    continue;                       // already written, first in the object
                // Exclusion applies to top-level keys only. Keys of nested objects are always
                // kept.
                if (excludeKeys is not null && excludeKeys.Contains(key, StringComparer.Ordinal))
                    continue;

                w.WritePropertyName(key);
                WriteNode(w, fields[key]);
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteNode(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;

            case JsonObject obj:
                writer.WriteStartObject();
                // Nested object keys are sorted too, so the bytes do not depend on insertion order
                // at any depth.
                foreach (var key in OrderedKeys(obj))
                {
                    writer.WritePropertyName(key);
                    WriteNode(writer, obj[key]);
                }
                writer.WriteEndObject();
                break;

            case JsonArray arr:
                // Array element order is content and is kept as given.
                writer.WriteStartArray();
                foreach (var item in arr)
                    WriteNode(writer, item);
                writer.WriteEndArray();
                break;

            default:
                node.WriteTo(writer);
                break;
        }
    }

    /// <summary>Ordinal, not <see cref="StringComparison.InvariantCulture"/>: culture
    /// compare is linguistic and not stable across platforms, which would move hashes.</summary>
    private static IEnumerable<string> OrderedKeys(JsonObject obj)
    {
        var keys = new List<string>(obj.Count);
        foreach (var p in obj)
            keys.Add(p.Key);
        keys.Sort(StringComparer.Ordinal);
        return keys;
    }
}

/// <summary>A named group of records, i.e. one collection file.</summary>
public sealed record SyncCollection(string Name, IReadOnlyList<SyncRecord> Records);
