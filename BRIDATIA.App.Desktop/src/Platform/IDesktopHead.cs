using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Desktop.Platform;

/// <summary>
/// Interface for desktop-specific platform operations.
/// </summary>
public interface IDesktopHead
{
    /// <summary>
    /// The operating system name (macOS, Windows, Linux).
    /// </summary>
    string OsName { get; }

    /// <summary>
    /// The platform file manager (Finder, Explorer, Files, etc.).
    /// </summary>
    string FileManagerName { get; }

    /// <summary>
    /// Launch at OS login management.
    /// </summary>
    ILaunchAtLogin LaunchAtLogin { get; }

    /// <summary>
    /// Queries updates for the named channel, such as stable or preview; callers must handle a null
    /// result.
    /// </summary>
    string? UpdateChannel(string channel);
}
