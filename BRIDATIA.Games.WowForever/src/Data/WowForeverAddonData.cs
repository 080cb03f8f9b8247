using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BRIDATIA.Games.WowForever.Data;

/// <summary>
/// BRIDATIA's own exports, written out by the addon as Lua: where they are found, what may be in them, how
/// they are read back, and how they are written as JSON. The parsing is about SavedVariables of a
/// World of Warcraft addon, but nothing in it is World-of-Warcraft-specific: it reads a small subset
/// of Lua, and says so when a file is written in the rest of it.
/// </summary>
//
// There is no Lua interpreter here, and nothing in a file is executed. Every character of a
// SavedVariables file was written by the game and its addons, and anyone with write access to the
// account folder can replace one. So the schema is closed (collections by name and key), anything
// outside the recognised subset is refused, and names are validated. Nesting is bounded.
public sealed record AddonCollection(string Name, IReadOnlyList<AddonEntry> Entries);

public sealed class AddonSnapshot
{
    public required string SourceFile { get; init; }
    public required DateTimeOffset WrittenAt { get; init; }
    public int Schema { get; init; }
    public string? Region { get; init; }
    public string? AddonVersion { get; init; }
    public required IReadOnlyList<AddonCollection> Collections { get; init; }

    public int Count(string collection) => Collections.FirstOrDefault(c => c.Name == collection)?.Entries.Count ?? 0;

    public int TotalEntries => Collections.Sum(c => c.Entries.Count);
}

/// <summary>
/// Reads the addon's export without trusting the folder it lives in. IxneLor.lua is SavedVariables,
/// so every character in it was written by the game and its addons, and the collection names in it
/// are data, not identifiers. So the schema is fixed (a collection list and one entry per named key),
/// and names are validated before they are used.
/// </summary>
public static partial class AddonDataReader
{
    public const string SavedVariablesFile = "IxneLor.lua";
    public const string Variable = "IxneLorDB";

    // The known keys, for files an older exporter wrote without the list.
    private static readonly string[] DefaultCollections =
    {
        "guilds", "characters",
    };

    private const int MaxCollections = 16;
    private const int MaxNameLength = 96;
    /// <summary>
    /// 256L &lt;&lt; 20 is 268,435,456 bytes (256 MiB). Larger files are refused before anything is
    /// read.
    /// </summary>
    private const long MaxFileBytes = 256L << 20;

    // Reserved by the addon's own file format.
    private static readonly HashSet<string> NeverExported = new(StringComparer.OrdinalIgnoreCase)
    {
        "settings", "export", "classRaces",
    };

    // A collection name is only ever a plain identifier; this is checked where the file is read,
    // because the file is not something the addon necessarily wrote.
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]{0,31}$")]
    private static partial Regex CollectionName();

    public static IReadOnlyList<string> FindFiles(WowForeverInstall install)
    {
        try
        {
            if (!Directory.Exists(install.AccountsDir))
            {
                return Array.Empty<string>();
            }

            return Directory.GetDirectories(install.AccountsDir)
                .Select(account => Path.Combine(account, "SavedVariables", SavedVariablesFile))
                .Where(File.Exists)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Every account's SavedVariables directory, whether or not it already holds an export.</summary>
    public static IReadOnlyList<string> FindSavedVariablesDirs(WowForeverInstall install)
    {
        try
        {
            return Directory.Exists(install.AccountsDir)
                ? Directory.GetDirectories(install.AccountsDir)
                    .Select(account => Path.Combine(account, "SavedVariables"))
                    .Where(Directory.Exists)
                    .ToList()
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static async Task<AddonSnapshot?> ReadAsync(string path, CancellationToken ct = default)
    {
        // Each failed attempt waits 400, 800, 1200, then 1600 ms, so a file that keeps failing
        // costs about 4 s before null is returned.
        const int attempts = 4;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    return null;
                }

                // A file this large is not this addon's output.
                if (info.Length > MaxFileBytes)
                {
                    return null;
                }

                // Sharing read, write and delete lets the game keep writing or replacing the file
                // while it is read here.
                await using FileStream fs = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1 << 16, useAsync: true);
                var data = new byte[fs.Length];
                // If the file shrinks after opening, ReadExactlyAsync throws EndOfStreamException,
                // an IOException, so that case is retried too.
                await fs.ReadExactlyAsync(data, ct).ConfigureAwait(false);
                return Parse(data, path, info.LastWriteTimeUtc);
            }
            catch (OperationCanceledException)
            {
                // This must come before the catch-all below, or cancellation, including from
                // Task.Delay, would turn into a quiet null.
                throw;
            }
            catch (Exception ex) when (ex is IOException or LuaParseException)
            {
                // Mid-write or partially synced. Retry briefly, then give up quietly.
                await Task.Delay(400 * (attempt + 1), ct).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    public static AddonSnapshot? Parse(byte[] data, string sourceFile, DateTime writtenAtUtc)
    {
        // A syntax error throws LuaParseException here, which ReadAsync treats as a file caught
        // mid-write and retries.
        var saved = LuaSavedVariables.Parse(data);
        if (!saved.TryGetValue(Variable, out var root) || root is not LuaTable db)
        {
            return null;
        }

        // What the file says it holds. The list is data, so every name in it is checked below
        // before it is used.
        var names = new List<string>();
        // The list is used only when it is an array of 1..n. Non-string items in it are skipped.
        if (db.Table("export") is { IsArray: true } listed)
        {
            for (long i = 1; i <= listed.Count; i++)
            {
                if (listed[i] is string s)
                {
                    names.Add(s);
                }
            }
        }

        // This also applies when the list existed but held no strings.
        if (names.Count == 0)
        {
            names.AddRange(DefaultCollections);
        }

        var collections = new List<AddonCollection>();
        // Duplicates are removed before the cap, so they never use up one of the 16 slots. Names
        // that later fail validation still count toward it.
        foreach (var name in names.Distinct(StringComparer.Ordinal).Take(MaxCollections))
        {
            // NeverExported ignores case, so "Settings" is refused even though it matches the
            // pattern.
            if (NeverExported.Contains(name) || !CollectionName().IsMatch(name)
                || db.Table(name) is not { } table)
            {
                continue;
            }

            var entries = new List<AddonEntry>(table.Count);
            foreach (var (key, value) in table)
            {
                if (key is not (string or long))
                {
                    continue;
                }

                // Positional slots become "1", "2", and so on.
                var entryName = key switch
                {
                    string s => s,
                    var n => ((long)n).ToString(CultureInfo.InvariantCulture),
                };
                if (!IsUsableName(entryName))
                {
                    continue;
                }

                // A nil or false value still yields an entry, with empty fields. True becomes {
                // value = true }.
                var fields = value as LuaTable ?? new LuaTable();
                if (value is not LuaTable && value is not null and not false)
                {
                    // A non-table value (true from an old export, or a number or string) is kept
                    // as the entry's only field.
                    fields["value"] = value;
                }

                entries.Add(new AddonEntry { Name = entryName, Fields = fields });
            }

            // Ordinal order puts "10" before "2".
            entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            collections.Add(new AddonCollection(name, entries));
        }

        return new AddonSnapshot
        {
            SourceFile = sourceFile,
            WrittenAt = new DateTimeOffset(DateTime.SpecifyKind(writtenAtUtc, DateTimeKind.Utc)),
            Schema = (int)(db.Integer("schema") ?? 0),
            Region = Clean(db.String("region"), 8),
            AddonVersion = Clean(db.String("version"), 32),
            Collections = collections,
        };
    }

    /// <summary>The portal setting from the game's own config file.</summary>
    public static string? ReadRegion(WowForeverInstall install) => ReadConfigValue(install, "portal");

    public static string? ReadLocale(WowForeverInstall install) => ReadConfigValue(install, "textLocale");

    private static string? ReadConfigValue(WowForeverInstall install, string setting)
    {
        try
        {
            if (!File.Exists(install.ConfigPath))
            {
                return null;
            }

            foreach (var raw in File.ReadLines(install.ConfigPath))
            {
                // One setting per line: SET, the name, then the value.
                var parts = raw.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && parts[0].Equals("SET", StringComparison.OrdinalIgnoreCase)
                    && parts[1].Equals(setting, StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching line wins. Values longer than 8 characters are dropped by
                    // Clean.
                    return Clean(parts[2].Trim().Trim('"'), 8);
                }
            }
        }
        catch
        {
        }

        return null;
    }

    // No control characters or replacement characters: a name is printed, and these do not belong
    // in one.
    private static bool IsUsableName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength)
        {
            return false;
        }

        foreach (var c in name)
        {
            // U+FFFD is what invalid UTF-8 in a Lua string decodes to, so it marks a name whose
            // bytes were not text.
            if (char.IsControl(c) || c == '\uFFFD')
            {
                return false;
            }
        }

        return true;
    }

    private static string? Clean(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        return value.Length <= maxLength && !value.Any(char.IsControl) ? value : null;
    }
}

/// <summary>
/// Serialises a parsed Lua table as JSON. Tables that are arrays become JSON arrays, all other tables
/// become JSON objects with their keys sorted by name, so the same data always writes the same bytes.
/// </summary>
public static class LuaJson
{
    public static readonly JsonWriterOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void WriteEntry(Utf8JsonWriter writer, AddonEntry entry, bool includeSighting = true)
    {
        writer.WriteStartObject();
        writer.WriteString("name", entry.Name);
        foreach (var (key, value) in Sorted(entry.Fields))
        {
            // The name is already written; last/at are sighting time and go together.
            if (key == "name" || !includeSighting && key is "last" or "at")
            {
                continue;
            }

            writer.WritePropertyName(key);
            WriteValue(writer, value);
        }

        writer.WriteEndObject();
    }

    public static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string s:
                writer.WriteStringValue(s);
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            case long l:
                writer.WriteNumberValue(l);
                break;
            // JSON has no number for infinity or NaN, so those are written as null below.
            case double d when double.IsFinite(d):
                writer.WriteNumberValue(d);
                break;
            case double:
                writer.WriteNullValue();
                break;
            case LuaTable table when table.IsArray:
                writer.WriteStartArray();
                // IsArray guarantees every index from 1 to Count is present.
                for (long i = 1; i <= table.Count; i++)
                {
                    WriteValue(writer, table[i]);
                }

                writer.WriteEndArray();
                break;
            case LuaTable table:
                writer.WriteStartObject();
                foreach (var (key, subValue) in Sorted(table))
                {
                    writer.WritePropertyName(key);
                    WriteValue(writer, subValue);
                }

                writer.WriteEndObject();
                break;
            default:
                writer.WriteNullValue();
                break;
        }
    }

    private static IEnumerable<(string Key, object? Value)> Sorted(LuaTable table) =>
        table.Select(kv => (kv.Key is string s ? s : Convert.ToString(kv.Key, CultureInfo.InvariantCulture) ?? "",
                kv.Value))
            .OrderBy(p => p.Item1, StringComparer.Ordinal);
}

public sealed class LuaTable : Dictionary<object, object?>
{
    public object? Get(string key) => TryGetValue(key, out var v) ? v : null;

    public LuaTable? Table(string key) => Get(key) as LuaTable;

    public string? String(string key) => Get(key) as string;

    public long? Integer(string key) => Get(key) switch
    {
        long l => l,
        double d when Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < 9e15 => (long)Math.Round(d),
        _ => null,
    };

    /// <summary>True when every key is 1..n, so it serialises as a JSON array.</summary>
    public bool IsArray
    {
        get
        {
            // An empty table is written as {} and not [].
            if (Count == 0)
            {
                return false;
            }

            // Count is the number of keys, so when 1..Count are all present there are no other
            // keys. For { 1, 2, x = 3 }, Count is 3, key 3 is missing, and the table is an object.
            for (long i = 1; i <= Count; i++)
            {
                if (!ContainsKey(i))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

public sealed class LuaParseException(string message, int line) : Exception(message)
{
    public int Line { get; } = line;
}

/// <summary>
/// A reader for the subset of Lua that `SavedVariables` uses, and nothing more: assignments at the
/// root of the file, with table constructors, string, number, boolean and nil values.
///
/// It does not interpret anything. Identifiers are only legal as table keys, as the names assigned at
/// the root, and as the literal words true, false, nil, inf and nan.
///
/// Depth is bounded: a file that nests this deeply is not one the addon wrote.
/// </summary>
public sealed class LuaSavedVariables
{
    private const int MaxDepth = 64;

    private readonly byte[] _data;
    private int _pos;

    private LuaSavedVariables(byte[] data)
    {
        _data = data;
        // A UTF-8 byte order mark is skipped so the first name reads cleanly.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            _pos = 3;
        }
    }

    /// <summary>The assignments at the root of the file, each one a value (usually a table).</summary>
    public static Dictionary<string, object?> Parse(byte[] data)
    {
        var parser = new LuaSavedVariables(data);
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Peek skips whitespace and comments, so trailing blank lines or comments end the loop
        // cleanly.
        while (parser.Peek() >= 0)
        {
            var name = parser.Identifier();
            parser.Expect('=');
            // A name assigned twice keeps its last value.
            result[name] = parser.Value(0);
        }

        return result;
    }

    private LuaParseException Error(string message)
    {
        var line = 1;
        // The line number is counted only when an error is raised, so parsing itself never tracks
        // lines.
        for (var i = 0; i < _pos && i < _data.Length; i++)
        {
            if (_data[i] == '\n')
            {
                line++;
            }
        }

        return new LuaParseException(message, line);
    }

    private void SkipTrivia()
    {
        while (_pos < _data.Length)
        {
            var b = _data[_pos];
            if (b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
            {
                _pos++;
            }
            else if (b == '-' && _pos + 1 < _data.Length && _data[_pos + 1] == '-')
            {
                while (_pos < _data.Length && _data[_pos] != '\n')
                {
                    _pos++;
                }
            }
            else
            {
                break;
            }
        }
    }

    private int Peek()
    {
        SkipTrivia();
        return _pos < _data.Length ? _data[_pos] : -1;
    }

    private void Expect(char c)
    {
        if (Peek() != c)
        {
            throw Error($"expected '{c}'");
        }

        _pos++;
    }

    private static bool IsIdentStart(int c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';

    private static bool IsIdentPart(int c) => IsIdentStart(c) || c is >= '0' and <= '9';

    private string Identifier()
    {
        SkipTrivia();
        var start = _pos;
        while (_pos < _data.Length && IsIdentPart(_data[_pos]))
        {
            _pos++;
        }

        if (start == _pos)
        {
            throw Error("expected a name");
        }

        // Identifiers are ASCII only, as IsIdentPart admits nothing else.
        return Encoding.ASCII.GetString(_data, start, _pos - start);
    }

    private object? Value(int depth)
    {
        var c = Peek();
        if (c < 0)
        {
            throw Error("unexpected end of file");
        }

        return c switch
        {
            '{' => Table(depth),
            '"' or '\'' => String(),
            >= '0' and <= '9' or '-' or '.' => Number(),
            _ => Identifier() switch
            {
                "true" => true,
                "false" => false,
                "nil" => null,
                "inf" => double.PositiveInfinity,
                "nan" => double.NaN,
                var w => throw Error($"unexpected '{w}'"),
            },
        };
    }

    private LuaTable Table(int depth)
    {
        // Bracketed keys also go down a level, so deep nesting inside keys is bounded as well.
        if (depth >= MaxDepth)
        {
            throw Error("tables nested too deeply");
        }

        Expect('{');
        var result = new LuaTable();
        // Only positional values advance this counter, so { "a", x = 1, "b" } puts "a" at 1 and
        // "b" at 2.
        long nextIndex = 1;
        while (true)
        {
            var c = Peek();
            if (c < 0)
            {
                throw Error("unterminated table");
            }

            if (c == '}')
            {
                _pos++;
                return result;
            }

            // A key is `[value] =`, `name =`, or absent, which means the next array slot.
            object? key;
            if (c == '[')
            {
                _pos++;
                key = Value(depth + 1);
                Expect(']');
                Expect('=');
            }
            else if (IsIdentStart(c) && TryNamedKey(out var name))
            {
                key = name;
            }
            else
            {
                key = nextIndex++;
            }

            var value = Value(depth + 1);
            // The value is parsed even when its key is dropped, so the position stays correct.
            if (NormalizeKey(key) is { } normalized)
            {
                // A repeated key keeps its last value.
                result[normalized] = value;
            }

            c = Peek();
            if (c is ',' or ';')
            {
                _pos++;
            }
        }
    }

    // `name = value` rather than a value that happens to be an identifier: look past the name.
    private bool TryNamedKey(out string name)
    {
        var save = _pos;
        name = Identifier();
        // The second '=' check keeps `a == b` from being read as a key. Peek has already moved
        // _pos onto the '='.
        if (Peek() == '=' && !(_pos + 1 < _data.Length && _data[_pos + 1] == '='))
        {
            _pos++;
            return true;
        }

        // Rewinding lets the word be parsed again as a value, such as true or nil.
        _pos = save;
        name = "";
        return false;
    }

    // Only the key kinds the rest of this reader understands are kept.
    // Whole floats become integers, so `[2.0]` and `[2]` are the same slot.
    private static object? NormalizeKey(object? key) => key switch
    {
        string or long => key,
        double d when Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < 9e15 => (long)Math.Round(d),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => null,
    };

    private string String()
    {
        // The caller has already seen the opening quote through Peek. The same byte must close the
        // string.
        var quote = _data[_pos++];
        var result = new MemoryStream();
        while (true)
        {
            if (_pos >= _data.Length)
            {
                throw Error("unterminated string");
            }

            var b = _data[_pos];
            if (b == quote)
            {
                _pos++;
                break;
            }

            if (b != '\\')
            {
                result.WriteByte(b);
                _pos++;
                continue;
            }

            _pos++;
            if (_pos >= _data.Length)
            {
                throw Error("unterminated string");
            }

            var escape = _data[_pos];
            // Up to three decimal digits form one byte. \65 gives 65, and \300 keeps the low 8
            // bits, giving 44.
            if (escape is >= (byte)'0' and <= (byte)'9')
            {
                var value = 0;
                int i;
                for (i = _pos; i < _pos + 3 && i < _data.Length
                                             && _data[i] is >= (byte)'0' and <= (byte)'9'; i++)
                {
                    value = (value * 10) + (_data[i] - '0');
                }

                result.WriteByte((byte)(value & 0xFF));
                _pos = i;
                continue;
            }

            // Any other escaped byte stands for itself, which covers \\, \" and \'.
            result.WriteByte(escape switch
            {
                (byte)'n' => (byte)'\n',
                (byte)'r' => (byte)'\r',
                (byte)'t' => (byte)'\t',
                (byte)'a' => (byte)'\a',
                (byte)'b' => (byte)'\b',
                (byte)'f' => (byte)'\f',
                (byte)'v' => (byte)'\v',
                _ => escape,
            });
            _pos++;
        }

        // Bytes are collected raw and decoded once, so multibyte characters written as \ddd
        // escapes join up. Invalid sequences become U+FFFD.
        return Encoding.UTF8.GetString(result.GetBuffer(), 0, (int)result.Length);
    }

    private object Number()
    {
        var start = _pos;
        if (_pos < _data.Length && _data[_pos] == '-')
        {
            _pos++;
        }

        // After a minus, only inf and nan are words. Anything else is an error.
        if (_pos < _data.Length && IsIdentStart(_data[_pos]))
        {
            // `-inf` and `-nan`, which are all the words the value parser accepts after a minus.
            return Identifier() switch
            {
                "inf" => double.NegativeInfinity,
                "nan" => double.NaN,
                var other => throw Error($"bad number '-{other}'"),
            };
        }

        while (_pos < _data.Length)
        {
            var c = _data[_pos];
            // 'e' is a hex letter, so exponents such as 1e5 scan through this branch. A sign is
            // taken only right after e or E.
            if (c is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'a' and <= (byte)'f')
                or (>= (byte)'A' and <= (byte)'F') or (byte)'.' or (byte)'x' or (byte)'X')
            {
                _pos++;
            }
            else if (c is (byte)'+' or (byte)'-' && _pos > 0
                     && _data[_pos - 1] is (byte)'e' or (byte)'E')
            {
                _pos++;
            }
            else
            {
                break;
            }
        }

        var text = Encoding.ASCII.GetString(_data, start, _pos - start);
        var negative = text.StartsWith('-');
        var digits = negative ? text[1..] : text;
        // The sign is applied after the hex digits are parsed. For example, -0x10 gives -16.
        if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(digits[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                    out var hex)
                ? negative ? -hex : hex
                : throw Error($"bad number '{text}'");
        }

        // Integers are tried first, so 3 stays a long while 3.0 becomes a double. An integer too
        // large for long falls through to double.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
        {
            return integer;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var floating))
        {
            return floating;
        }

        throw Error($"bad number '{text}'");
    }
}
