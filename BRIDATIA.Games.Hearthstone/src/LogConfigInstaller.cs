using System.Text;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Makes sure Hearthstone's own logger is listening on the zones we read.
/// </summary>
public static class LogConfigInstaller
{
    /// <summary>Zones and the lines that switch them on.</summary>
    private static readonly (string Zone, string[] Lines)[] RequiredZones =
    {
        ("Power",
         new[] { "LogLevel=1", "FilePrinting=true", "ConsolePrinting=false",
                 "ScreenPrinting=false", "Verbose=true" }),
        ("LoadingScreen",
         new[] { "LogLevel=1", "FilePrinting=true", "ConsolePrinting=false",
                 "ScreenPrinting=false" }),
        ("Decks",
         new[] { "LogLevel=1", "FilePrinting=true", "ConsolePrinting=false",
                 "ScreenPrinting=false" }),
    };

    public static bool IsInstalled()
    {
        // Only the zone headers are checked, not their lines, so a zone the user configured
        // differently still counts as installed.
        var path = HearthstoneInstall.LogConfigPath;
        if (!File.Exists(path)) return false;

        var content = File.ReadAllText(path);
        return RequiredZones.All(z => content.Contains($"[{z.Zone}]"));
    }

    /// <summary>
    /// Appends any missing zone. Never rewrites the zones already there —
    /// the user may have turned something up that we shouldn't turn down.
    ///
    /// Returns true if something was written.
    /// </summary>
    public static bool Install()
    {
        var path = HearthstoneInstall.LogConfigPath;
        // The game's folder may not have created its config directory yet, and the write below
        // would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;

        // Trailing whitespace is trimmed so each appended block is set off by exactly one blank
        // line.
        var sb = new StringBuilder(existing.TrimEnd());
        var changed = false;

        foreach (var (zone, lines) in RequiredZones)
        {
            // Presence is tested against the original text, so a zone header already there is left
            // untouched, whatever its settings.
            if (existing.Contains($"[{zone}]")) continue;

            if (sb.Length > 0) sb.AppendLine().AppendLine();
            sb.AppendLine($"[{zone}]");
            foreach (var line in lines) sb.AppendLine(line);
            changed = true;
        }

        // The file is only rewritten when a zone was added, so an already complete config is never
        // touched.
        if (changed) File.WriteAllText(path, sb.ToString());
        return changed;
    }
}
