using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.Games.PokemonTcg;

/// <summary>What kind of export a piece of clipboard text is. Pokémon TCG Live's data surfaces
/// are its two copy-to-clipboard exports, so the data backend reads exactly these and ignores
/// anything else copied to the clipboard.</summary>
public enum PtcgTextKind
{
    NotOurs,
    DeckList,
    BattleLog
}

/// <summary>Parses the two exports Pokémon TCG Live produces into sync records. Players can copy
/// the same deck or export the same match twice — content-hashed names make that dedup upstream.
/// Text that does not yield a complete record is rejected in full.</summary>
public static class PtcgClipboardParser
{
    /// <summary>
    /// A line such as "4 Some Card ABC 12" gives count 4, name "Some Card", set "ABC" and number
    /// "12". The count is one or two digits, so each line adds at most 99 cards.
    /// </summary>
    private static readonly Regex CardLine =
        new(@"^\s*(?<count>\d{1,2})\s+(?<name>.+?)\s+(?<set>[A-Za-z0-9-]{2,8})\s+(?<number>\d{1,4}[a-zA-Z]?)\s*$",
            RegexOptions.Compiled);

    private static readonly Regex SectionHeader = new(
        @"^\s*(?<section>Pok[ée]mon|Trainer|Energy)\s*:\s*(?<count>\d{1,3})\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex TurnHeader = new(
        @"^\s*Turn\s*#\s*(?<turn>\d{1,3})\s*-\s*(?<player>.+?)'s\s+Turn\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // "<name> win(s)" with any leading periods; concessions ("X conceded, ...") are handled
    // separately by the caller.
    private static readonly Regex WinnerLine = new(
        @"^\s*(?:\.*\s*)?(?<player>.+?)\s+win(?:s|s!|s\.)?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex DrewLine = new(
        @"^\s*(?<player>.+?)\s+drew\s+(?<what>.+?)\.?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex UnnamedDraw = new(
        @"^(?:a\s+card|\d{1,2}\s+cards?)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // First Pokémon each side puts into the Active Spot, reduced to the {set_id}_{number} form
    // through the next regexes.
    private static readonly Regex PlayedToActive = new(
        @"^\s*(?<player>.+?)\s+played\s+(?<card>.+?)\s+(?:to|into)\s+the\s+Active(?:\s+Spot)?\.?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex CardRefToken = new(
        @"\b(?<set>[A-Za-z0-9]{2,8})_(?<num>[A-Za-z0-9]{1,6})\b", RegexOptions.Compiled);
    private static readonly Regex TrailingSetNumber = new(
        @"\s+(?<set>[A-Za-z0-9]{2,8})\s+(?<num>\d{1,4}[a-zA-Z]?)$", RegexOptions.Compiled);
    private static readonly Regex RefShape = new(
        @"^[a-z0-9]{2,8}_[a-z0-9]{1,6}$", RegexOptions.Compiled);

    public static PtcgTextKind Classify(string text)
    {
        // Text over two million characters is rejected before any line is scanned.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 2_000_000)
        {
            return PtcgTextKind.NotOurs;
        }

        var sections = 0;
        var cards = 0;
        var turns = 0;
        foreach (var line in Lines(text))
        {
            // Because of the else, a section header is never also counted as a card line. Turn
            // headers are counted separately.
            if (SectionHeader.IsMatch(line))
            {
                sections++;
            }
            else if (CardLine.IsMatch(line))
            {
                cards++;
            }

            if (TurnHeader.IsMatch(line))
            {
                turns++;
            }

            // This returns as soon as a threshold is reached, so a long text is not read to the
            // end. The deck test runs first on each line, so if one line meets both thresholds the
            // text counts as a deck list.
            if (sections >= 2 && cards >= 5)
            {
                return PtcgTextKind.DeckList;
            }

            if (turns >= 2)
            {
                return PtcgTextKind.BattleLog;
            }
        }

        return PtcgTextKind.NotOurs;
    }

    public static SyncRecord? ParseDeck(string text)
    {
        var cards = new JsonArray();
        var sections = new JsonObject();
        var section = "";
        var total = 0;
        foreach (var line in Lines(text))
        {
            var sectionMatch = SectionHeader.Match(line);
            if (sectionMatch.Success)
            {
                // Lower-casing and dropping the accent make "Pokémon", "POKEMON" and "pokemon" the
                // same key. A repeated header overwrites the earlier count.
                section = sectionMatch.Groups["section"].Value.ToLowerInvariant().Replace("é", "e");
                sections[section] = int.Parse(sectionMatch.Groups["count"].Value);
                continue;
            }

            var cardMatch = CardLine.Match(line);
            if (!cardMatch.Success)
            {
                continue;
            }

            var count = int.Parse(cardMatch.Groups["count"].Value);
            total += count;
            cards.Add(new JsonObject
            {
                ["count"] = count,
                ["cardName"] = cardMatch.Groups["name"].Value.Trim(),
                ["set"] = cardMatch.Groups["set"].Value,
                ["number"] = cardMatch.Groups["number"].Value,
                ["section"] = section.Length > 0 ? section : null
            });
        }

        // A deck needs at least 5 card lines and 40 to 100 cards in total. For example, 20 lines
        // of 3 gives 60 and passes. Card lines before any header get a null section.
        if (cards.Count < 5 || total < 40 || total > 100)
        {
            return null;
        }

        var payload = new JsonObject { ["cards"] = cards, ["totalCards"] = total };
        if (sections.Count > 0)
        {
            payload["sections"] = sections;
        }

        // The name comes from the text's content, so copying the same export again produces the
        // same record name.
        return SyncRecord.Create("deck-" + ContentId(text), payload);
    }

    public static SyncRecord? ParseBattleLog(string text)
    {
        var players = new List<string>();
        var turns = 0;
        string? winner = null;
        var drewPlayers = new HashSet<string>(StringComparer.Ordinal);
        var firstActive = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var line in Lines(text))
        {
            var turn = TurnHeader.Match(line);
            if (turn.Success)
            {
                // This keeps the highest turn number seen, not the number of headers. A log whose
                // only header is "Turn # 0" ends with turns 0 and is rejected.
                turns = Math.Max(turns, int.Parse(turn.Groups["turn"].Value));
                var name = turn.Groups["player"].Value.Trim();
                // Players are kept in the order of their first turn header, and that order decides
                // the "me" index below.
                if (name.Length > 0 && !players.Contains(name, StringComparer.Ordinal))
                {
                    players.Add(name);
                }

                continue;
            }

            var played = PlayedToActive.Match(line);
            if (played.Success)
            {
                var name = played.Groups["player"].Value.Trim();
                // Only the first played-to-Active line per player counts. A reference that reduces
                // to null is still stored, so that player's later lines are ignored.
                if (!firstActive.ContainsKey(name))
                {
                    firstActive[name] = ExtractCardRef(played.Groups["card"].Value.Trim());
                }

                continue;
            }

            var drew = DrewLine.Match(line);
            // Draws of "a card" or "2 cards" are not named, so they do not mark a player as a
            // drawer.
            if (drew.Success && !UnnamedDraw.IsMatch(drew.Groups["what"].Value.Trim()))
            {
                drewPlayers.Add(drew.Groups["player"].Value.Trim());
            }

            // The Contains check is a cheap filter before the regex. A winner is accepted only if
            // their name already appeared in a turn header, and a later win line replaces an
            // earlier one.
            if (line.Contains("win", StringComparison.OrdinalIgnoreCase))
            {
                var win = WinnerLine.Match(line);
                if (win.Success)
                {
                    var name = win.Groups["player"].Value.Trim();
                    if (players.Contains(name, StringComparer.Ordinal))
                    {
                        winner = name;
                    }
                }
            }

            // The loser is the first listed player whose name starts the line. If one name is a
            // prefix of the other, the earlier-listed player is taken.
            if (line.Contains("conceded", StringComparison.OrdinalIgnoreCase) && players.Count == 2)
            {
                var loser = players.FirstOrDefault(p => line.StartsWith(p, StringComparison.Ordinal));
                if (loser is not null)
                {
                    winner = players.First(p => p != loser);
                }
            }
        }

        // A log without two players, a known winner and a turn above zero yields no record.
        if (players.Count < 2 || winner is null || turns == 0)
        {
            return null;
        }

        var payload = new JsonObject
        {
            ["players"] = new JsonArray(players.Select(p => (JsonNode?)p).ToArray()),
            ["winner"] = winner,
            ["turns"] = turns
        };

        // When exactly one of the two players drew a named card during the match, that is the
        // person who copied the log. Both players' first active Pokémon come along with it. A
        // match with two drawers or none carries neither field and stays outcome-only.
        if (players.Count == 2 && drewPlayers.Count > 0)
        {
            var first = drewPlayers.Contains(players[0]);
            var second = drewPlayers.Contains(players[1]);
            if (first != second)
            {
                var me = first ? 0 : 1;
                payload["me"] = me;
                if (firstActive.TryGetValue(players[me], out var mine) && mine is not null)
                {
                    payload["myMain"] = mine;
                }

                if (firstActive.TryGetValue(players[1 - me], out var theirs) && theirs is not null)
                {
                    payload["opponentMain"] = theirs;
                }
            }
        }

        return SyncRecord.Create("log-" + ContentId(text), payload);
    }

    /// <summary>Turns a card reference — either a "{set}_{number}" token or a trailing
    /// "{set} {number}" pair — into the lower-case {set_id}_{number} card id ("one_177").
    /// Returns null for anything that does not reduce to that shape.</summary>
    private static string? ExtractCardRef(string cardText)
    {
        string? set = null;
        string? number = null;
        // The "{set}_{number}" token takes priority over a trailing set and number pair. For
        // example, "Some Card ABC 12" becomes "abc_12".
        var token = CardRefToken.Match(cardText);
        if (token.Success)
        {
            set = token.Groups["set"].Value;
            number = token.Groups["num"].Value;
        }
        else
        {
            var trailing = TrailingSetNumber.Match(cardText);
            if (trailing.Success)
            {
                set = trailing.Groups["set"].Value;
                number = trailing.Groups["num"].Value;
            }
        }

        if (set is null || number is null)
        {
            return null;
        }

        var reference = $"{set}_{number}".ToLowerInvariant();
        // In .NET, \d matches any Unicode decimal digit. This ASCII-only shape check drops
        // references built from other digits.
        return RefShape.IsMatch(reference) ? reference : null;
    }

    private static IEnumerable<string> Lines(string text)
    {
        // StringReader splits on "\r", "\n" and "\r\n", so exports with any line ending read the
        // same.
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    /// <summary>Stable id from the trimmed, non-empty lines, so surrounding whitespace and blank
    /// lines do not make the same export look new.</summary>
    private static string ContentId(string text)
    {
        // For example, "  a\r\n\r\nb " becomes "a\nb" before hashing.
        var canonical = string.Join('\n',
            Lines(text).Select(l => l.Trim()).Where(l => l.Length > 0));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Only the first 8 bytes of the hash are kept, as 16 lower-case hex characters, for
        // example "deck-" followed by 16 hex digits.
        return Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }
}
