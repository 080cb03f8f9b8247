using BRIDATIA.Core;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Where the game's files are under Wine/Proton: the Logs folder of an install in each prefix's
/// Program Files folders, and log.config in the first user profile of a prefix.
/// </summary>
public static class HearthstoneInstall
{
    private const string ExeName = "Hearthstone.exe";

    private static readonly object Gate = new();
    private static (string Key, DateTime At, IReadOnlyList<string> Found)? _scan;

    /// <summary>
    /// The prefix scan is cached for a minute, because presence asks every few seconds. A change of
    /// $WINEPREFIX or HOME scans again at once.
    /// </summary>
    private static IReadOnlyList<string> Prefixes()
    {
        var key = Environment.GetEnvironmentVariable("WINEPREFIX") + "|" + Environment.GetEnvironmentVariable("HOME");
        lock (Gate)
        {
            if (_scan is { } s && s.Key == key && DateTime.UtcNow - s.At < TimeSpan.FromMinutes(1)) return s.Found;
            var found = WinePrefixes.Find();
            _scan = (key, DateTime.UtcNow, found);
            return found;
        }
    }

    private static string[] LogDirsIn(string prefix) =>
    [
        Path.Combine(prefix, "drive_c", "Program Files (x86)", "Hearthstone", "Logs"),
        Path.Combine(prefix, "drive_c", "Program Files", "Hearthstone", "Logs"),
    ];

    /// <summary>
    /// log.config under the first user profile's AppData/Local/Blizzard/Hearthstone, taken from a
    /// prefix the game is installed in when there is one. Null when no prefix has a profile.
    /// </summary>
    public static string? LogConfigPath =>
        Prefixes()
            .OrderBy(p => LogDirsIn(p).Any(d => Directory.Exists(Path.GetDirectoryName(d))) ? 0 : 1)
            .Select(p => WinePrefixes.UserProfiles(p).FirstOrDefault())
            .Where(u => u is not null)
            .Select(u => Path.Combine(u!, "AppData", "Local", "Blizzard", "Hearthstone", "log.config"))
            .FirstOrDefault();

    /// <summary>Every Logs folder the game may write to, existing or not.</summary>
    public static IReadOnlyList<string> CandidateLogDirs() => Prefixes().SelectMany(LogDirsIn).ToList();

    public static string? FindPowerLog(string? dirOverride) => FindLog("Power.log", dirOverride);

    /// <summary>
    /// The file in the newest Hearthstone_* session folder that has it, else in Logs directly; across
    /// several Logs folders the most recently written one wins.
    /// </summary>
    public static string? FindLog(string fileName, string? dirOverride)
    {
        var dirs = dirOverride is not null ? [dirOverride] : CandidateLogDirs();
        return dirs.Select(d => FindIn(d, fileName))
            .Where(p => p is not null)
            .OrderByDescending(p => File.GetLastWriteTimeUtc(p!))
            .FirstOrDefault();
    }

    private static string? FindIn(string dir, string fileName)
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            // Session folder names carry their start time (Hearthstone_yyyy_MM_dd_HH_mm_ss), so
            // ordinal order is time order.
            var session = Directory.EnumerateDirectories(dir, "Hearthstone_*")
                .Select(s => Path.Combine(s, fileName))
                .Where(File.Exists)
                .OrderByDescending(p => p, StringComparer.Ordinal)
                .FirstOrDefault();
            var direct = Path.Combine(dir, fileName);
            return session ?? (File.Exists(direct) ? direct : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether a Hearthstone.exe runs under Wine/Proton now. Not cached.</summary>
    public static bool IsRunning() => WinePrefixes.RunningExePaths(ExeName).Count > 0;
}
