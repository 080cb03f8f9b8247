/*
 * Sets up a WPF overlay window whose native extended style is patched once its window handle
 * exists, so mouse input falls through to whatever lies beneath it and it is treated as a tool
 * window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BRIDATIA.App.Views;

/// <summary>
/// In-game overlay window. Marked WS_EX_TRANSPARENT | WS_EX_LAYERED so that
/// clicks pass through to the game beneath it.
/// </summary>
public partial class OverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    public OverlayWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The native handle only exists from this point on, so the style change can't be made in the
    /// constructor; the current extended bits are read first and OR'd in so none are dropped.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
}
