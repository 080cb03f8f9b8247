using Microsoft.Win32;

namespace BRIDATIA.App.Services;

/// <summary>
/// Run at login with `--minimized`, via the per-user registry Run key (no elevation).
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Set and IsEnabled must use the same value name; renaming it would leave an old entry behind.
    /// </summary>
    private const string ValueName = "SyreLio";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only whether the value exists is checked, not whether it points at this executable.
            return key?.GetValue(ValueName) is not null;
        }
        catch
        {
            // Read failures count as disabled.
            return false;
        }
    }

    public static void Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null) return;
            if (enabled)
            {
                var exePath = Environment.ProcessPath;
                // The path is quoted so that a path containing spaces still runs with the flag as
                // a separate argument.
                if (exePath is not null)
                    key.SetValue(ValueName, "\"" + exePath + "\" --minimized");
            }
            else
            {
                // Turning off an entry that does not exist is not an error.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // best-effort; ignore
        }
    }
}
