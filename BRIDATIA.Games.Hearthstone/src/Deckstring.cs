/*
 * Converts between deckstring text and a DecodedDeck. Decoding drops comment lines and
 * base64-decodes the rest, then reads a reserved byte, version, format, hero list and three card
 * sections as 7-bit varints. Encoding writes the same layout, grouping cards by copy count.
 * TryDecode returns false instead of throwing on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Manual encoder/decoder for Hearthstone deckstrings — base64 of a varint stream: reserved
/// byte, varint version, varint format, hero list, then the card sections.
/// </summary>
public sealed record DecodedDeck(
    int FormatCode,
    IReadOnlyList<int> Heroes,
    IReadOnlyList<(int CardDbf, int Count)> Cards);

public static class Deckstring
{
    public static bool TryDecode(string code, out DecodedDeck deck)
    {
        // The out value is set before any early return, so callers get format 2 and empty lists on
        // failure.
        deck = new(2, Array.Empty<int>(), Array.Empty<(int, int)>());
        if (string.IsNullOrWhiteSpace(code)) return false;

        // Takes the first non-blank line not starting with '#', so an export with a commented
        // header still decodes; if there is none, the whole trimmed input is tried.
        var trimmed = code.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#')) ?? code.Trim();
        byte[] bytes;
        try { bytes = Convert.FromBase64String(trimmed); }
        catch { return false; }

        try
        {
            var pos = 0;
            // Fewer than 3 bytes cannot hold the reserved byte, version and format; pos++ steps
            // past the reserved byte.
            if (bytes.Length < 3 || bytes[pos++] != 0) return false;  // first byte is reserved (0)
            if (ReadVarint(bytes, ref pos) != 1) return false;        // version
            var format = (int)ReadVarint(bytes, ref pos);
            var heroes = ReadList(bytes, ref pos).ToList();

            var cards = new List<(int, int)>();
            // Each "section" in the deckstring is one of {count-1, count-2, n-copies}.
            foreach (var dbf in ReadList(bytes, ref pos)) cards.Add((dbf, 1));
            foreach (var dbf in ReadList(bytes, ref pos)) cards.Add((dbf, 2));
            // The third section is a count n, then n pairs of dbf id and copy count.
            var n = (int)ReadVarint(bytes, ref pos);
            for (var i = 0; i < n; i++)
            {
                var dbf = (int)ReadVarint(bytes, ref pos);
                var count = (int)ReadVarint(bytes, ref pos);
                cards.Add((dbf, count));
            }

            deck = new DecodedDeck(format, heroes, cards);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string Encode(int formatCode, IReadOnlyList<int> heroes, IReadOnlyList<(int CardDbf, int Count)> cards)
    {
        var buf = new List<byte> { 0 };  // reserved byte
        WriteVarint(buf, 1);              // version
        WriteVarint(buf, formatCode);
        WriteList(buf, heroes);

        // Sorting each group by dbf id makes the output independent of input order; any count
        // other than 1 or 2, including 0, goes to the multi section.
        var singles = cards.Where(c => c.Count == 1).Select(c => c.CardDbf).OrderBy(x => x).ToList();
        var doubles = cards.Where(c => c.Count == 2).Select(c => c.CardDbf).OrderBy(x => x).ToList();
        var multi = cards.Where(c => c.Count is not (1 or 2)).OrderBy(c => c.CardDbf).ToList();

        WriteList(buf, singles);
        WriteList(buf, doubles);
        WriteVarint(buf, multi.Count);
        foreach (var (dbf, count) in multi)
        {
            WriteVarint(buf, dbf);
            WriteVarint(buf, count);
        }
        return Convert.ToBase64String(buf.ToArray());
    }

    private static List<int> ReadList(byte[] bytes, ref int pos)
    {
        var n = (int)ReadVarint(bytes, ref pos);
        // Every entry takes at least one byte, so a count beyond the remaining bytes is malformed.
        if (n < 0 || n > bytes.Length - pos) throw new FormatException("Invalid list length.");
        var list = new List<int>(n);
        for (var i = 0; i < n; i++) list.Add((int)ReadVarint(bytes, ref pos));
        return list;
    }

    private static void WriteList(List<byte> buf, IReadOnlyList<int> values)
    {
        WriteVarint(buf, values.Count);
        foreach (var v in values) WriteVarint(buf, v);
    }

    private static long ReadVarint(byte[] bytes, ref int pos)
    {
        long result = 0;
        var shift = 0;
        while (true)
        {
            if (pos >= bytes.Length) throw new FormatException("Truncated varint.");
            var b = bytes[pos++];
            // Worked trace: 0xAC then 0x02 gives 0x2C | (0x02 << 7) = 44 + 256 = 300.
            result |= (long)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        return result;
    }

    private static void WriteVarint(List<byte> buf, long value)
    {
        // Shifting as ulong lets a negative value end the loop, writing it as a ten-byte varint of
        // its two's-complement bits.
        var v = (ulong)value;
        do
        {
            var b = (byte)(v & 0x7f);
            v >>= 7;
            // The high bit marks that more bytes follow, so 300 is written as 0xAC, 0x02.
            if (v != 0) b |= 0x80;
            buf.Add(b);
        } while (v != 0);
    }
}
