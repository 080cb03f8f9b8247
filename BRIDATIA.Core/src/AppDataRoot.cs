using System;
using System.IO;

namespace BRIDATIA.Core;

/// <summary>
/// Where this app keeps its own data — the settings database, sync consent and
/// outbox, the migration journal, and anything else a provider asks it to hold.
/// The one place that path is decided.
/// </summary>
/// <remarks>
/// The folder carries the app's name rather than a <c>.&lt;tool&gt;</c> prefix:
/// the app is called "IxneLor Companion" and a dotted folder hides it from
/// file managers and backups. Every provider uses this to say where its data is;
/// none of them names a location of its own.
/// </remarks>
public static class AppDataRoot
{
    /// <summary>
    /// The application's data folder, on every platform: <c>%AppData%\Out of
    /// Games Companion</c> on Windows, <c>Library/Application Support/…</c> on
    /// macOS, <c>$XDG_DATA_HOME/…</c> (or <c>~/.local/share/…</c>) on Linux.
    /// Resolved once, for the life of the process.
    /// </summary>
    public static string Path { get; } = Resolve();

    /// <summary>The folder's name under the per-platform user data root.</summary>
    public const string FolderName = "IxneLor Companion";

    /// <summary>Resolves the per-platform root and appends the app's folder.</summary>
    private static string Resolve()
    {
        // Roaming %AppData%, so on Windows the folder name is exactly FolderName.
        if (OperatingSystem.IsWindows())
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);

        // On macOS and Linux, resolve the user Library and XDG_DATA_HOME
        // paths directly.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Checked before the XDG fallback, so any platform that is neither Windows nor macOS takes
        // the Linux route below.
        if (OperatingSystem.IsMacOS())
            return System.IO.Path.Combine(home, "Library", "Application Support", FolderName);

        // XDG_DATA_HOME defines the data root on Linux and friends.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty XDG_DATA_HOME counts as unset and falls back to ~/.local/share.
        var linuxRoot = string.IsNullOrEmpty(xdg)
            ? System.IO.Path.Combine(home, ".local", "share")
            : xdg;
        // Linux uses this lowercase, hyphenated name, not FolderName, so renaming FolderName does
        // not move Linux data.
        return System.IO.Path.Combine(linuxRoot, "ixnelor-companion");
    }
}
