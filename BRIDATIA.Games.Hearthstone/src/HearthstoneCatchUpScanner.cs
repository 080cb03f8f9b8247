using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BRIDATIA.Core.Abstractions;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Recovers matches from the log session folders (Logs/Hearthstone_yyyy_MM_dd_HH_mm_ss) that began
/// at or after <c>since</c>: each folder's Power.log is replayed through a fresh PowerLogParser and
/// the match factory, and each match is paired with the deck last queued before it in that
/// folder's Decks.log.
/// </summary>
public sealed partial class HearthstoneCatchUpScanner(CardDatabase cards, string? logDirOverride = null)
    : IMatchCatchUpSource
{
    [GeneratedRegex(@"^[DWEI] (\d{2}:\d{2}:\d{2}\.\d+)")]
    private static partial Regex TimeRx();

    public Task<IReadOnlyList<RecoveredMatch>> ScanAsync(DateTimeOffset since, CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<RecoveredMatch>>(() =>
        {
            var found = new List<RecoveredMatch>();
            var dirs = logDirOverride is not null ? [logDirOverride] : HearthstoneInstall.CandidateLogDirs();
            foreach (var dir in dirs.Where(Directory.Exists))
                foreach (var session in Directory.EnumerateDirectories(dir, "Hearthstone_*").Order(StringComparer.Ordinal))
                {
                    ct.ThrowIfCancellationRequested();
                    // Log lines carry only the time of day; the folder name gives the day.
                    if (!DateTime.TryParseExact(Path.GetFileName(session)["Hearthstone_".Length..], "yyyy_MM_dd_HH_mm_ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var start)
                        || new DateTimeOffset(start) < since)
                        continue;
                    var power = Path.Combine(session, "Power.log");
                    if (File.Exists(power)) found.AddRange(ScanSession(session, power, start));
                }
            return found;
        }, ct);

    private IEnumerable<RecoveredMatch> ScanSession(string session, string power, DateTime start)
    {
        var queued = new List<(DateTime At, string DeckId)>();
        var decksLog = Path.Combine(session, "Decks.log");
        if (File.Exists(decksLog))
        {
            var watcher = new ActiveDeckWatcher(() => null);
            var at = start;
            watcher.DeckQueued += d => queued.Add((at, d.DeckId));
            foreach (var line in ReadLines(decksLog))
            {
                if (TimeRx().Match(line) is { Success: true } t
                    && TimeSpan.TryParse(t.Groups[1].Value, CultureInfo.InvariantCulture, out var ts))
                    at = OnSessionDay(start, ts);
                watcher.Consume(line);
            }
        }

        var games = new List<ParsedGame>();
        var parser = new PowerLogParser();
        parser.GameCompleted += games.Add;
        foreach (var line in ReadLines(power)) parser.Consume(line);

        foreach (var g in games)
        {
            // The parser dates its times today; they are moved onto the session's day.
            var game = new ParsedGame
            {
                Players = g.Players, Turns = g.Turns, Mode = g.Mode, Format = g.Format,
                StartedAt = OnSessionDay(start, g.StartedAt.TimeOfDay),
                EndedAt = OnSessionDay(start, g.EndedAt.TimeOfDay),
            };
            var deckId = queued.LastOrDefault(q => q.At <= game.StartedAt).DeckId;
            yield return new RecoveredMatch(HearthstoneMatchFactory.Create(game, cards, null), deckId);
        }
    }

    /// <summary>
    /// A time of day before the session's start time is on the next day; a minute's leeway allows
    /// for the folder being named a moment after the first line.
    /// </summary>
    private static DateTime OnSessionDay(DateTime start, TimeSpan timeOfDay)
    {
        var at = start.Date + timeOfDay;
        return at < start.AddMinutes(-1) ? at.AddDays(1) : at;
    }

    /// <summary>Read while the game may still hold the file open for writing.</summary>
    private static List<string> ReadLines(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs, Encoding.UTF8);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }
}
