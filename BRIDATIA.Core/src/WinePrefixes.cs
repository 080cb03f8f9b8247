using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BRIDATIA.Core;

/// <summary>
/// Where to look for a game's Windows files under Wine and Proton. On Linux and
/// Steam Deck a game's process runs inside a prefix; <see cref="ToUnixPath"/>
/// turns the Windows path a settings file records into the Unix path this
/// actually is.
/// </summary>
/// <remarks>
/// Several prefix managers coexist on the same machine:
/// <list type="bullet">
/// <item><description>Plain Wine uses <c>~/.wine</c> by default, or a
/// directory named by <c>$WINEPREFIX</c>.</description></item>
/// <item><description>Lutris writes one prefix per game under <c>~/Games</c>.</description></item>
/// <item><description>Steam Proton assigns every game a prefix inside its app-id
/// directory, <c>steamapps/compatdata/&lt;appid&gt;/pfx</c>, which is where its
/// saves actually go — not under the shared <c>~/.wine</c> a plain install uses.</description></item>
/// <item><description>Bottles keeps its prefixes under its own data folder,
/// native or Flatpak.</description></item>
/// </list>
/// </remarks>
public static class WinePrefixes
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Known prefixes on this machine: $WINEPREFIX, ~/.wine, ~/Games
    /// children, and compatdata/Bottles children. Existing directories only,
    /// deduplicated. Pure filesystem scans. Callers should cache.</summary>
    public static IReadOnlyList<string> Find()
    {
        // Insertion order is search order: $WINEPREFIX, ~/.wine, Lutris, Steam, Bottles. A prefix
        // reached twice keeps its first position.
        var found = new List<string>();
        void Add(string? dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                // Normalised before the duplicate check, so "/home/u/.wine/" and "/home/u/.wine"
                // count once. Only directories holding drive_c count as prefixes.
                var full = Path.GetFullPath(dir).TrimEnd('/');
                if (Directory.Exists(Path.Combine(full, "drive_c")) && !found.Contains(full))
                    found.Add(full);
            }
            catch { /* unreadable */ }
        }
        // Scans one level only. For Proton the prefix is a fixed subfolder of each child:
        // compatdata/<appid>/pfx.
        void AddChildren(string container, string? suffix = null)
        {
            try
            {
                if (!Directory.Exists(container)) return;
                foreach (var d in Directory.EnumerateDirectories(container))
                    Add(suffix is null ? d : Path.Combine(d, suffix));
            }
            catch { /* unreadable */ }
        }

        // An unset variable gives null, which Add ignores.
        Add(Environment.GetEnvironmentVariable("WINEPREFIX"));
        Add(Path.Combine(Home, ".wine"));
        AddChildren(Path.Combine(Home, "Games"));

        // Native Steam in both usual locations, then Flatpak Steam.
        var steamRoots = new[]
        {
            Path.Combine(Home, ".steam", "steam"),
            Path.Combine(Home, ".local", "share", "Steam"),
            Path.Combine(Home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"),
        };
        foreach (var steam in steamRoots)
            AddChildren(Path.Combine(steam, "steamapps", "compatdata"), suffix: "pfx");

        AddChildren(Path.Combine(Home, ".local", "share", "bottles", "bottles"));
        AddChildren(Path.Combine(Home, ".var", "app", "com.usebottles.bottles", "data", "bottles", "bottles"));

        return found;
    }

    /// <summary>
    /// A Windows path as the process mapped into <paramref name="prefix"/> sees
    /// it: <c>C:\…</c> is <c>drive_c/…</c>, <c>Z:\…</c> is the host filesystem
    /// root, any other letter is a dosdevices drive. Null for relative or
    /// drive-less paths.
    /// </summary>
    public static string? ToUnixPath(string prefix, string windowsPath)
    {
        // Needs a drive letter, a colon and one more character. The third character is taken to be
        // the separator and is skipped.
        if (windowsPath.Length < 3 || windowsPath[1] != ':') return null;
        // Lowercased so "c:" and "C:" map alike.
        var drive = char.ToLowerInvariant(windowsPath[0]);
        var rest = windowsPath[3..].Replace('\\', '/');
        var driveRoot = drive switch
        {
            'c' => Path.Combine(prefix, "drive_c"),
            // Unknown drive letters are dosdevices entries on every real prefix.
            'z' => "/",
            _ => Path.Combine(prefix, "dosdevices", $"{drive}:"),
        };
        return Path.Combine(driveRoot, rest);
    }

    /// <summary>
    /// Paths of running processes whose executable is <paramref name="exeName"/>,
    /// found by reading /proc — works for anything launched by Wine/Proton, whose
    /// processes are plain Linux processes carrying a Windows-syntax argv0.
    /// Covers native games too: their executable in the working directory.
    /// Empty off Linux/Steam Deck.
    /// </summary>
    public static IReadOnlyList<string> RunningExePaths(string exeName)
    {
        var found = new List<string>();
        if (!OperatingSystem.IsLinux()) return found;
        IEnumerable<string> pids;
        // Only numeric entries are processes. The list is a snapshot, so a process may exit before
        // it is read; the per-process catch covers that.
        try { pids = Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Where(n => n!.All(char.IsDigit))!; }
        catch { return found; }
        foreach (var pid in pids)
        {
            try
            {
                // cmdline is NUL-separated with a trailing NUL, which RemoveEmptyEntries drops.
                // For "game.exe", the tokens "C:\G\game.exe" and "/opt/game.exe" match and
                // "notgame.exe" does not.
                var argv = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries);
                // First argv element carrying the expected exe name. Plain string
                // tests only — never Unix file APIs on the Windows-syntax tokens.
                var raw = argv.FirstOrDefault(a =>
                    a.EndsWith(exeName, StringComparison.OrdinalIgnoreCase)
                    && (a.Length == exeName.Length || a[a.Length - exeName.Length - 1] is '/' or '\\'));
                if (raw is null) continue;
                string? exe = null;
                if (raw.StartsWith('/'))
                    exe = raw;
                else if (raw.Length > 2 && raw[1] == ':')
                    // Resolve against the prefix in the process's environment; the
                    // cwd probe below wins if the exists-check fails.
                    exe = ToUnixPath(ReadEnv(pid, "WINEPREFIX") ?? Path.Combine(Home, ".wine"), raw);
                // Also reached when the token is relative, or when its mapped path does not exist.
                if (exe is null || !File.Exists(exe))
                {
                    // Native: the executable in the process's working directory.
                    var cwd = new DirectoryInfo($"/proc/{pid}/cwd").ResolveLinkTarget(false)?.FullName;
                    // This guesses that the exe sits in the working directory. The File.Exists
                    // check below drops the guess when it does not.
                    if (cwd is not null) exe = Path.Combine(cwd, exeName);
                }
                // Several processes can resolve to the same file, but each path is listed once.
                if (exe is not null && File.Exists(exe) && !found.Contains(exe)) found.Add(exe);
            }
            catch { /* process exited or unreadable */ }
        }
        return found;
    }

    private static string? ReadEnv(string pid, string name)
    {
        try
        {
            // Matching "NAME=" as a prefix keeps the name from matching a longer variable name.
            // Any read failure gives null.
            foreach (var entry in File.ReadAllText($"/proc/{pid}/environ").Split('\0'))
                if (entry.StartsWith(name + "=", StringComparison.Ordinal)) return entry[(name.Length + 1)..];
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The user profile folders under <paramref name="prefix"/>'s
    /// <c>drive_c/users</c>, skipping Public: the current user's first, then
    /// <c>steamuser</c>, then the rest. Empty when missing or unreadable.
    /// </summary>
    public static IReadOnlyList<string> UserProfiles(string prefix)
    {
        try
        {
            var users = Path.Combine(prefix, "drive_c", "users");
            if (!Directory.Exists(users)) return Array.Empty<string>();
            var me = Environment.UserName;
            // OrderBy is stable, so profiles after steamuser keep enumeration order. The user and
            // steamuser tests are case-sensitive; the Public test is not.
            return Directory.EnumerateDirectories(users)
                .Where(d => !string.Equals(Path.GetFileName(d), "Public", StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => Path.GetFileName(d) == me ? 0 : Path.GetFileName(d) == "steamuser" ? 1 : 2)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>The places <see cref="Find"/> looks, in words for the user.</summary>
    public static IReadOnlyList<string> Places { get; } = new[]
    {
        "$WINEPREFIX and ~/.wine",
        "Lutris prefixes in ~/Games (one level)",
        "Steam Proton prefixes in steamapps/compatdata (native and Flatpak Steam)",
        "Bottles (native and Flatpak)",
    };
}
