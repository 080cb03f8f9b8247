/*
 * Supplies the Linux values for the desktop head: fixed OS and file-manager labels, a "-linux"
 * update channel, and launch-at-login through an XDG autostart desktop entry. The autostart state
 * is only whether that entry file exists, so enabling writes the file and disabling deletes it.
 */
using System;
using System.IO;
using BRIDATIA.App.Desktop.Platform;
using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Linux.Platform;

public sealed class LinuxHead : IDesktopHead
{
    public string OsName => "Linux";
    public string FileManagerName => "file manager";
    public ILaunchAtLogin LaunchAtLogin { get; } = new XdgAutostart();
    /// <summary>
    /// For example, the channel "stable" becomes "stable-linux".
    /// </summary>
    public string UpdateChannel(string channel) => $"{channel}-linux";

    private sealed class XdgAutostart : ILaunchAtLogin
    {
        /// <summary>
        /// Uses XDG_CONFIG_HOME when it is set and non-empty, otherwise ~/.config, and recomputes
        /// the path on each access.
        /// </summary>
        private static string DesktopFile => Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } configHome
                ? configHome : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
            "autostart", "syrelio.desktop");

        /// <summary>
        /// Prefers a non-empty APPIMAGE variable, otherwise the current process path, which can be
        /// null.
        /// </summary>
        private static string? Executable =>
            Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } appImage
                ? appImage
                : Environment.ProcessPath;

        public bool IsEnabled() => File.Exists(DesktopFile);
        public void Set(bool enabled)
        {
            if (!enabled)
            {
                if (File.Exists(DesktopFile)) File.Delete(DesktopFile);
                return;
            }
            string? exe = Executable;
            // With no executable path, enabling does nothing, so IsEnabled stays false.
            if (exe is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile)!);
            // Quotes the path, escaping any embedded quotes, and passes --minimized at login.
            File.WriteAllText(DesktopFile,
                "[Desktop Entry]\nType=Application\nName=SyreLio\n" +
                $"Exec=\"{exe.Replace("\"", "\\\"")}\" --minimized\n" +
                "X-GNOME-Autostart-enabled=true\nTerminal=false\n");
        }
    }
}
