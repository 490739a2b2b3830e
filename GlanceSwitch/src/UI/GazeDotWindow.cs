/*
 * Shows a small click-through circle in its own topmost, borderless window and moves it to screen
 * points on request. The constructor builds the transparent window and ellipse; once the native
 * handle exists, extended styles are added so it takes no clicks or focus, and ShowAt shows it on
 * first use and repositions it.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Platform;

namespace GlanceSwitch.UI;

/// <summary>The always-on, click-through dot that follows your smoothed gaze while the helper is running.</summary>
internal sealed class GazeDotWindow : Window
{
    private const double Size = 26;

    public GazeDotWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Width = Height = Size;
        Content = new Ellipse
        {
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(179, 30, 122, 85)),
            Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255)),
            StrokeThickness = 2,
        };
        // The extended styles are set here because the native handle exists only after source
        // initialization.
        SourceInitialized += (_, _) =>
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            long style = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
            // The new flags are ORed onto the current style, so existing flags are kept.
            style |= Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | 0x00080000; // WS_EX_LAYERED
            Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(style));
        };
    }

    public void ShowAt(PointD point, double scale)
    {
        if (!IsVisible) Show();
        nint hwnd = new WindowInteropHelper(this).Handle;
        // The top-left is offset by half the scaled size, for example 13 px at scale 1; the flags
        // keep the window's size, so scale changes only the offset.
        double s = Size * scale / 2;
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, (int)(point.X - s), (int)(point.Y - s), 0, 0, 0x0010 | 0x0001 | 0x0040);
    }
}
