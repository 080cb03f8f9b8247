/*
 * User-facing strings that splice in the device name from PlatformServices.ThisComputer and the OS
 * and file manager names from DesktopPlatform.Head. Each is a computed property that rereads those
 * values on every access; the Head-based ones need DesktopPlatform.Install to have run, since Head
 * starts out null.
 */
using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Desktop.Platform;

/// <summary>
/// User-visible strings that name an OS or the device.
/// </summary>
public static class PlatformText
{
    public static string ThisComputer => PlatformServices.ThisComputer;

    /// <summary>
    /// Uppercased with the invariant culture, so a device name "desk" gives "COLLECTED ON DESK".
    /// </summary>
    public static string CollectedHeading => "COLLECTED ON " + PlatformServices.ThisComputer.ToUpperInvariant();

    public static string ShowInFileManager => "Show in " + DesktopPlatform.Head.FileManagerName;

    public static string LocalFirstNote =>
        "Everything tracked is saved on " + PlatformServices.ThisComputer + " first — sharing is optional on top.";

    public static string SignInNote =>
        "Sign in happens in your browser; the app never sees your password. Everything works " +
        "signed out too — data stays on " + PlatformServices.ThisComputer + " until you link an " +
        "account.";

    public static string HearthstoneLimits =>
        "On " + DesktopPlatform.Head.OsName + " the companion works from the game's logs only: " +
        "match history, deck winrates and VERIFIED stats. Collection sync, importing saved decks " +
        "and pack stats need the Windows app.";
}
