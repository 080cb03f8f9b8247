using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRIDATIA.Games.MarvelSnap;

/// <summary>
/// A read-only view over one state file: parses the document into a JsonDocument and
/// resolves its $id/$ref graph.
///
/// The files are an object graph. Anything recorded more than once is emitted once with
/// an "$id", and every later use is a { "$ref": "<id>" } point-back. JsonDocument has
/// no object identity, so every "$id" node is indexed when the document is loaded and
/// the $refs are resolved by hand.
/// </summary>
public sealed class SnapDoc : IDisposable
{
    private readonly JsonDocument _doc;
    private readonly Dictionary<string, JsonElement> _byId = new(StringComparer.Ordinal);

    private SnapDoc(JsonDocument doc)
    {
        _doc = doc;
        // Indexing runs before anything can call Deref, so a root that is itself a $ref already
        // finds its target.
        Index(doc.RootElement);
    }

    /// <summary>
    /// Read a state file. Returns null when it cannot be read or parsed.
    ///
    /// The file is opened with full share so the game's writer is never disturbed; a
    /// read that fails on I/O is retried once.
    /// </summary>
    public static SnapDoc? Load(string path)
    {
        // Two attempts at most. An IOException waits 150 ms and tries once more; a second one
        // falls through to null.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Parse reads the whole stream, so the document stays usable after the stream
                // closes. It holds pooled memory until Dispose.
                var doc = JsonDocument.Parse(stream);   // parse before the stream is disposed
                return new SnapDoc(doc);
            }
            catch (IOException)
            {
                Thread.Sleep(150);
            }
            catch
            {
                return null;                            // torn or corrupt: try again next tick
            }
        }
        return null;
    }

    /// <summary>The document root, resolved through $id/$ref if the root is itself a graph node.</summary>
    public JsonElement Root => Deref(_doc.RootElement);

    // ------------------------------------------------------------------ graph

    private void Index(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject())
                {
                    if (prop.NameEquals("$id") && prop.Value.ValueKind == JsonValueKind.String)
                        _byId.TryAdd(prop.Value.GetString()!, element);
                    Index(prop.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                    Index(child);
                break;
        }
    }

    /// <summary>
    /// If <paramref name="element"/> is a { "$ref": "..." } point-back, the node it
    /// names. Otherwise the element itself.
    /// </summary>
    public JsonElement Deref(JsonElement element)
    {
        // A $ref whose id was never indexed is returned unchanged, as the { "$ref" } object
        // itself. Only one level is followed.
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("$ref", out var refProp)
            && refProp.ValueKind == JsonValueKind.String
            && _byId.TryGetValue(refProp.GetString()!, out var target))
        {
            return target;
        }
        return element;
    }

    // ------------------------------------------------------------------ access

    /// <summary>
    /// A property by name, resolved through $id/$ref, or false when the property is
    /// absent or null.
    /// </summary>
    public bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        obj = Deref(obj);
        value = default;
        if (obj.ValueKind != JsonValueKind.Object) return false;
        if (!obj.TryGetProperty(name, out var raw)) return false;
        value = Deref(raw);
        // A property that is present but null reports false, the same as a missing one. Callers
        // cannot tell the two apart.
        return value.ValueKind != JsonValueKind.Null;
    }

    /// <summary>
    /// Enumerate a collection. Arrays may be stored as
    /// { "$id", "$values": [...] }; a plain array is accepted too.
    /// </summary>
    public IEnumerable<JsonElement> Items(JsonElement element)
    {
        element = Deref(element);
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("$values", out var values))
        {
            element = Deref(values);
        }
        // Any other shape yields nothing rather than throwing, including a $values that is not an
        // array.
        if (element.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in element.EnumerateArray())
            yield return Deref(item);
    }

    /// <summary>A string property, resolved through $id/$ref, or null.</summary>
    public string? Str(JsonElement obj, string name)
        => TryGet(obj, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>An integer property, resolved through $id/$ref, or null.</summary>
    public long? Int(JsonElement obj, string name)
        => TryGet(obj, name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n : null;

    /// <summary>A boolean property, resolved through $id/$ref, or null.</summary>
    public bool? Bool(JsonElement obj, string name)
        => TryGet(obj, name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;

    /// <summary>
    /// Every JsonElement from this document, including Root and the indexed nodes, becomes unusable
    /// after this call.
    /// </summary>
    public void Dispose() => _doc.Dispose();
}
