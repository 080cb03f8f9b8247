using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Services;

/// <summary>Launch-at-login switch, routed through the platform layer.</summary>
public static class StartupManager
{
    public static bool IsEnabled()
    {
        // Any platform failure reads as "off", and Set ignores errors, so re-read IsEnabled to
        // learn the real state.
        try { return PlatformServices.LaunchAtLogin.IsEnabled(); }
        catch { return false; }
    }

    public static void Set(bool enabled)
    {
        try { PlatformServices.LaunchAtLogin.Set(enabled); }
        catch { /* best effort */ }
    }
}
