using System.Text;

namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// Reads the metadata WoW itself reads out of an addon's .toc file.
///
/// The .toc is the addon's identity card and the one place the release number is written by hand.
/// </summary>
public sealed record TocFile(
    string? Title,
    string? Version,
    string? Notes,
    string? Author,
    string? Interface)
{
    public static TocFile Parse(byte[] content) => Parse(Encoding.UTF8.GetString(content));

    public static TocFile Parse(string text)
    {
        string? title = null, version = null, notes = null, author = null, iface = null;

        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which Trim removes.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\uFEFF'); // tolerate Windows line endings and a BOM

            if (!line.StartsWith("##", StringComparison.Ordinal))
                continue;

            // The key ends at the first colon, so the value may contain colons: "## Title: A: B"
            // gives key "Title" and value "A: B".
            var colon = line.IndexOf(':');
            if (colon < 0)
                continue;

            var key = line[2..colon].Trim();
            var value = line[(colon + 1)..].Trim();

            // The first occurrence of a key wins; later duplicates are ignored.
            if (key.Equals("Title", StringComparison.OrdinalIgnoreCase)) title ??= value;
            else if (key.Equals("Version", StringComparison.OrdinalIgnoreCase)) version ??= value;
            else if (key.Equals("Notes", StringComparison.OrdinalIgnoreCase)) notes ??= value;
            else if (key.Equals("Author", StringComparison.OrdinalIgnoreCase)) author ??= value;
            else if (key.Equals("Interface", StringComparison.OrdinalIgnoreCase)) iface ??= value;
        }

        // Only Title and Notes are stripped of colour codes; Version, Author and Interface are
        // kept as written.
        return new TocFile(StripColorCodes(title), version, StripColorCodes(notes), author, iface);
    }

    /// <summary>
    /// Null when the file is missing or can't be read.
    /// </summary>
    public static TocFile? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? Parse(File.ReadAllBytes(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes WoW colour escapes so a colourised Title or Notes reads as plain text.
    /// </summary>
    private static string? StripColorCodes(string? s)
    {
        // Example: "|cFF00FF00Hi|r" becomes "Hi". An escape cut short by the end of the string is
        // kept as text.
        if (s is null || s.IndexOf('|') < 0)
            return s;

        var sb = new StringBuilder(s.Length);

        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '|' && i + 1 < s.Length)
            {
                // |cAARRGGBB ... |r
                if ((s[i + 1] == 'c' || s[i + 1] == 'C') && i + 9 < s.Length)
                {
                    // Together with the loop's i++, this skips all ten characters of "|cAARRGGBB".
                    i += 9;
                    continue;
                }

                if ((s[i + 1] == 'r' || s[i + 1] == 'R'))
                {
                    i++;
                    continue;
                }
            }

            sb.Append(s[i]);
        }

        return sb.ToString().Trim();
    }
}
