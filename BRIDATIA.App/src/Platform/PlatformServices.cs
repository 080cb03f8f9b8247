namespace BRIDATIA.App.Platform;

/// <summary>
/// The handful of places where the shared view models need something the operating system can
/// do differently on every platform: a way onto the UI thread, a way to protect a credentials
/// file, the current user's launch-at-login entry, the clipboard and image decoding.
/// <para>
/// An application sets the seams it wants at start-up, before any view model is created.
/// Anything left unset falls back to a do-nothing implementation, so a host only registers what
/// it actually offers.
/// </para>
/// </summary>
public static class PlatformServices
{
    /// <summary>
    /// What to call "this computer", as in "Look for WoW Forever on this PC?": "this Mac" on macOS,
    /// "this PC" on Windows and "this computer" anywhere else.
    /// </summary>
    public static string ThisComputer =>
        OperatingSystem.IsMacOS() ? "this Mac" :
        OperatingSystem.IsWindows() ? "this PC" :
        "this computer";

    /// <summary>UI-thread marshalling; see <see cref="IUiDispatcher"/>.</summary>
    public static IUiDispatcher Dispatcher { get; set; } = new InlineDispatcher();

    /// <summary>Protection for files on disk that hold credentials; see <see cref="ISecretProtector"/>.</summary>
    public static ISecretProtector Secrets { get; set; } = new OwnerOnlyFileProtector();

    /// <summary>Launch-at-login for this user and app; see <see cref="ILaunchAtLogin"/>.</summary>
    public static ILaunchAtLogin LaunchAtLogin { get; set; } = new NoLaunchAtLogin();

    /// <summary>The system clipboard; see <see cref="IClipboard"/>.</summary>
    public static IClipboard Clipboard { get; set; } = new NoClipboard();

    /// <summary>Reads an image file; see <see cref="IImageDecoder"/>.</summary>
    public static IImageDecoder Images { get; set; } = new NoImages();

    /// <summary>The update feed folder for a release channel.</summary>
    public static Func<string, string> UpdateFeedPath { get; set; } = channel => $"companion/{channel}/";

    /// <summary>The release channel asked for its feed, from this build's point of view.</summary>
    public static Func<string, string> UpdateChannel { get; set; } = channel => channel;

    /// <summary>
    /// Runs everything on the calling thread, so every thread counts as the UI thread until a host
    /// sets a real dispatcher.
    /// </summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public bool CheckAccess() => true;
        /// <summary>
        /// Runs synchronously, so the caller waits and any exception reaches the caller rather than
        /// being queued.
        /// </summary>
        public void Post(Action action) => action();
        /// <summary>
        /// An exception from work is thrown here directly instead of coming back as a faulted task.
        /// </summary>
        public Task<T> InvokeAsync<T>(Func<T> work) => Task.FromResult(work());
    }

    private sealed class NoLaunchAtLogin : ILaunchAtLogin
    {
        public bool IsEnabled() => false;
        /// <summary>
        /// The call is ignored, so IsEnabled keeps returning false.
        /// </summary>
        public void Set(bool enabled) { }
    }

    private sealed class NoClipboard : IClipboard
    {
        /// <summary>
        /// Null follows the interface's rule for "no text to read".
        /// </summary>
        public Task<string?> GetTextAsync() => Task.FromResult<string?>(null);
        /// <summary>
        /// The text is dropped.
        /// </summary>
        public Task SetTextAsync(string text) => Task.CompletedTask;
    }

    private sealed class NoImages : IImageDecoder
    {
        /// <summary>
        /// Callers get null for every file until a host registers a decoder.
        /// </summary>
        public object? Decode(string file) => null;
    }
}
