namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// GetStatus checks in this order: folder missing, then no manifest (NotInstalled or Unmanaged),
/// then the version comparison, then the byte match.
/// </summary>
public enum AddonState
{
    /// <summary>Not in the AddOns folder at all.</summary>
    NotInstalled,

    /// <summary>Present and byte-matches the version this companion ships.</summary>
    UpToDate,

    /// <summary>Ours, but older than or different from what this companion ships.</summary>
    UpdateAvailable,

    /// <summary>Ours, but newer than this companion ships (user got it some other way).</summary>
    NewerInstalled,

    /// <summary>
    /// Present, but there is no record of it being one of ours — someone made this folder before the
    /// companion did, or its manifest was deleted. Installing into it would silently claim it.
    /// </summary>
    Unmanaged,
}

/// <summary>
/// Apply performs every Create and Replace before any Delete.
/// </summary>
public enum FileChangeKind
{
    Create,
    Replace,
    Delete,
}

public static class AddonPaths
{
    /// <summary>
    /// Paths inside a package are always "/" separated and relative to the AddOns directory,
    /// regardless of host OS, so the same file never looks like two different files.
    /// </summary>
    public static string Normalize(string relative) => relative.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// SHA-256 as lowercase hex with nothing else — no prefix, no separators.
    /// </summary>
    public static string Hash(byte[] content) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>
    /// A package-relative path must look like "Folder/Whatever" with nothing that could climb out.
    /// Since the manifest of the file we're about to delete comes from disk, this is what stops a
    /// hand-edited manifest pointing the remover at files outside the addon folders.
    /// </summary>
    public static bool IsSafeRelative(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
            return false;

        var norm = relative.Replace('\\', '/');

        // The colon check rules out drive letters such as "C:".
        if (norm.StartsWith('/') || norm.Contains(':'))
            return false;

        var parts = norm.Split('/');
        // Example: "Folder/x.lua" passes; "x.lua" does not.
        if (parts.Length < 2) // must live inside an addon folder, never at the AddOns root
            return false;

        foreach (var p in parts)
        {
            if (p.Length == 0 || p == "." || p == "..")
                return false;
            // Which characters count as invalid depends on the host OS.
            if (p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            if (p.EndsWith(' ') || p.EndsWith('.')) // Windows strips these, which could alias another name
                return false;
        }

        return true;
    }

    /// <summary>Compares addon versions numerically ("1.9" &lt; "1.10"); falls back to ordinal for anything non-numeric.</summary>
    public static int CompareVersions(string? a, string? b)
    {
        // A leading "v" is dropped, and missing parts count as "0", so "v1.2" equals "1.2.0".
        var pa = SplitVersion(a);
        var pb = SplitVersion(b);

        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";

            // When one side is non-numeric, the parts compare as text: "2" sorts before "rc" and
            // "alpha" before "beta".
            var cmp = long.TryParse(x, out var nx) && long.TryParse(y, out var ny)
                ? nx.CompareTo(ny)
                : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);

            if (cmp != 0)
                return cmp;
        }

        return 0;
    }

    private static string[] SplitVersion(string? v) =>
        (v ?? "").Trim().TrimStart('v', 'V').Split(['.', '-', '+', ' '], StringSplitOptions.RemoveEmptyEntries);
}
