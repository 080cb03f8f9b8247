namespace BRIDATIA.App.Platform;

/// <summary>What the app needs from the thread its UI is drawn on: a way to ask whether you're on
/// it already, a way to queue something for later and not wait, and a way to run something there
/// and come back with the answer.</summary>
public interface IUiDispatcher
{
    /// <summary>
    /// True when the caller is already on the UI thread.
    /// </summary>
    bool CheckAccess();
    /// <summary>
    /// Returns before the action has run.
    /// </summary>
    void Post(Action action);
    /// <summary>
    /// The task completes only after work has finished on the UI thread.
    /// </summary>
    Task<T> InvokeAsync<T>(Func<T> work);
}

/// <summary>
/// Protection for files that hold credentials. The host wraps the bytes in whatever the
/// operating system offers; the shared code never talks to that service directly.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Bytes written with Protect are read back with Unprotect from the same protector.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}

/// <summary>
/// Whether the app is scheduled to start when its user signs in, and the means to change that.
/// </summary>
public interface ILaunchAtLogin
{
    bool IsEnabled();
    void Set(bool enabled);
}

/// <summary>
/// The operating system's clipboard. <see cref="GetTextAsync"/> returns null when there is no
/// text to read.
/// </summary>
public interface IClipboard
{
    Task<string?> GetTextAsync();
    Task SetTextAsync(string text);
}

/// <summary>
/// Turning an image file into something the app can paint with. Opaque, so the shared code never
/// names a platform's image type.
/// </summary>
public interface IImageDecoder
{
    /// <summary>
    /// May return null, so callers must handle null.
    /// </summary>
    object? Decode(string file);
}
