using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Desktop.Platform;

/// <summary>
/// Registers the per-platform services once at startup; shared code reads
/// PlatformServices / IDesktopHead and never asks which OS it is on.
/// </summary>
public static class DesktopPlatform
{
    /// <summary>
    /// Stays null until Install runs, so reading it earlier fails at the caller.
    /// </summary>
    public static IDesktopHead Head { get; private set; } = null!;

    /// <summary>
    /// Must run before shared code touches PlatformServices. Calling it again replaces every
    /// service, including the ones taken from the head.
    /// </summary>
    public static void Install(IDesktopHead head)
    {
        Head = head;
        PlatformServices.Dispatcher = new AvaloniaUiDispatcher();
        PlatformServices.Secrets = new OwnerOnlyFileProtector();
        PlatformServices.LaunchAtLogin = head.LaunchAtLogin;
        PlatformServices.Clipboard = new AvaloniaClipboard();
        PlatformServices.Images = new AvaloniaImageDecoder();
        PlatformServices.UpdateChannel = head.UpdateChannel;
    }

    /// <summary>Marshal work to the Avalonia UI thread.</summary>
    private sealed class AvaloniaUiDispatcher : IUiDispatcher
    {
        public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();
        public void Post(Action action)
        {
            // On the UI thread the action runs inline and at once instead of being queued behind
            // pending work.
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        }
        /// <summary>
        /// On the UI thread the work runs synchronously, so an exception throws straight to the
        /// caller instead of faulting the returned task.
        /// </summary>
        public Task<T> InvokeAsync<T>(Func<T> work) =>
            Dispatcher.UIThread.CheckAccess() ? Task.FromResult(work())
            : Dispatcher.UIThread.InvokeAsync(work).GetTask();
    }

    /// <summary>
    /// System clipboard. Resolves the main window per call.
    /// </summary>
    private sealed class AvaloniaClipboard : IClipboard
    {
        /// <summary>
        /// Looked up on every access so it follows the current main window. It is null when there
        /// is no window.
        /// </summary>
        private static Avalonia.Input.Platform.IClipboard? Native =>
            TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime
                as IClassicDesktopStyleApplicationLifetime)?.MainWindow)?.Clipboard;

        public Task<string?> GetTextAsync() => BRIDATIA.App.Services.UiThread.InvokeAsync(async () =>
        {
            var c = Native;
            // With no clipboard available this reads as no text rather than failing.
            return c == null ? null : await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(c);
        }).Unwrap();

        public Task SetTextAsync(string text) => BRIDATIA.App.Services.UiThread.InvokeAsync(async () =>
        {
            var c = Native;
            // With no clipboard available the copy is silently dropped.
            if (c != null) await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(c, text);
        }).Unwrap();
    }

    /// <summary>Downscaled image decode for atlas sprites.</summary>
    private sealed class AvaloniaImageDecoder : IImageDecoder
    {
        public object? Decode(string file)
        {
            // A missing or locked file throws from here. The stream is disposed once Decode
            // returns.
            using var stream = File.OpenRead(file);
            // Rows and thumbnails are small, so a 640px-wide decode is enough and keeps large atlases cheap.
            return Bitmap.DecodeToWidth(stream, 640);
        }
    }
}
