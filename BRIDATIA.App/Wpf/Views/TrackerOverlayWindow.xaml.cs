/*
 * Builds a click-through tracker panel that the constructor pins near the top of the primary work
 * area against the chosen edge, and whose extended window style is patched once a native handle
 * exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BRIDATIA.App.Views;

/// <summary>
/// The always-on Hearthstone tracker panel — click-through, left or right side.
/// </summary>
public partial class TrackerOverlayWindow : Window
{
    public enum Side { Left, Right }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    public TrackerOverlayWindow(Side side)
    {
        InitializeComponent();
        var area = SystemParameters.WorkArea;
        Top = area.Top + 90;
        // Uses the Width loaded by InitializeComponent, so the 16-pixel margin is measured from
        // the panel's outer edge; with a work-area right edge of 1920 and a width of 300, Left is
        // 1604.
        Left = side == Side.Right
            ? area.Right - Width - 16
            : area.Left + 16;
    }

    /// <summary>
    /// Same style patch as the main overlay: the existing extended bits are kept and the
    /// transparent, layered and tool-window flags are added after the handle is created.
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
