using System.Diagnostics;

namespace BRIDATIA.Games.MarvelSnap;

/// <summary>
/// Where this client keeps its state files.
/// </summary>
public static class SnapLocator
{
    public const string CollectionFile = "CollectionState.json";
    public const string PlayFile = "PlayState.json";
    public const string GameFile = "GameState.json";
    public const string ProfileFile = "ProfileState.json";

    /// <summary>%USERPROFILE%\AppData\LocalLow\Second Dinner\SNAP\Standalone\States — the root above all of this.</summary>
    public static string StatesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "Second Dinner", "SNAP", "Standalone", "States");

    /// <summary>
    /// The directory holding the current build's state files: the "nvprod" subdirectory
    /// of States when it exists, otherwise the most recently written subdirectory. Null
    /// when there is none or the States root is missing.
    ///
    /// BRIDATIA_SNAP_STATE_DIR overrides resolution, for testing against a fixture copy.
    /// </summary>
    public static string? FindStateDir()
    {
        try
        {
            var overridePath = Environment.GetEnvironmentVariable("BRIDATIA_SNAP_STATE_DIR");
            // When the override is set but the directory is missing, the result is null, with no
            // fallback to the real location.
            if (!string.IsNullOrEmpty(overridePath))
                return Directory.Exists(overridePath) ? overridePath : null;

            var root = StatesRoot;
            if (!Directory.Exists(root)) return null;

            // The current build lives in an "nvprod" directory.
            var nvprod = Path.Combine(root, "nvprod");
            // nvprod wins even when another subdirectory was written more recently.
            if (Directory.Exists(nvprod)) return nvprod;

            // Otherwise the newest subdirectory is the current build's.
            return Directory.GetDirectories(root)
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            // Any failure, such as access being denied, reports no state directory, and
            // IsInstalled then reports false.
            return null;
        }
    }

    /// <summary>True when a state directory exists.</summary>
    public static bool IsInstalled() => FindStateDir() != null;

    /// <summary>
    /// True when the game client is running, matched against the process names the
    /// client is known to run under.
    /// </summary>
    public static bool IsRunning()
    {
        foreach (var name in ProcessNames)
        {
            Process[] found;
            // If looking up one name fails, only that name is skipped.
            try { found = Process.GetProcessesByName(name); }
            catch { continue; }
            // Every Process returned is disposed, including on the early return.
            try { if (found.Length > 0) return true; }
            finally { foreach (var p in found) p.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Names are given without ".exe", as GetProcessesByName expects.
    /// </summary>
    private static readonly string[] ProcessNames = ["SNAP", "MARVEL SNAP", "MarvelSnap"];
}
