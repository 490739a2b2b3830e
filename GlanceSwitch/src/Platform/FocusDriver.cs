using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using GlanceSwitch.Core.Diagnostics;
using GlanceSwitch.Core.Engine;
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Platform;

/// <summary>
/// Moves keyboard focus for the engine with the real Windows calls: the front-most app window on
/// a display, a side-by-side window on the same screen, or a split pane inside a terminal or code
/// editor, through UI Automation, and only where that fails and clicks are allowed, by a click in
/// the pane's middle.
/// </summary>
internal sealed class FocusDriver : IFocusDriver
{
    /// <summary>Processes whose windows hold split panes: terminals and code editors.</summary>
    private static readonly HashSet<string> PaneApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "Code", "Code - Insiders", "Cursor", "devenv", "idea64", "pycharm64", "rider64",
        "webstorm64", "clion64", "goland64", "phpstorm64", "rubymine64", "datagrip64", "studio64",
    };

    /// <summary>Raised after each attempt to move focus: true when the foreground refused it.</summary>
    public event Action<bool>? Refused;

    public Display? FocusedDisplay(IReadOnlyList<Display> displays) =>
        WindowSystem.Frame(WindowSystem.Foreground()) is { } f ? Displays.Containing(new PointD(f.MidX, f.MidY), displays) : null;

    public void FocusDisplay(Display display, IReadOnlyList<Display> displays, PointD? gazePoint)
    {
        var cursor = gazePoint is { } p && display.Bounds.Contains(p) ? p : new PointD(display.Bounds.MidX, display.Bounds.MidY);
        Native.SetCursorPos((int)cursor.X, (int)cursor.Y);
        if (WindowSystem.Topmost(f => Displays.Containing(new PointD(f.MidX, f.MidY), displays)?.Id == display.Id) is { } window)
            Front(window.Handle);
    }

    public FocusTarget TargetAt(PointD point)
    {
        if (WindowSystem.Topmost(f => f.Contains(point)) is not { } window)
            return new WindowTarget(0, new RectD(point.X, point.Y, 0, 0), null!);
        return new WindowTarget(window.Handle, window.Frame, PaneAt(window.Handle, window.Frame, point)!);
    }

    public void Apply(FocusTarget target, IReadOnlyList<Display> displays, bool allowClick)
    {
        if (target is not WindowTarget { Hwnd: not 0 } window) return;
        var foreground = WindowSystem.Foreground();
        if (window.Hwnd != foreground)
        {
            // Only windows side by side switch: one stacked over or under the focused window stays as it is.
            if (WindowSystem.Frame(foreground) is { } front && Overlap(front, window.Frame) > 0.2) return;
            if (!Front(window.Hwnd)) return;
        }
        if (window.Pane is not { } pane || pane.HasFocus()) return;
        try { pane.Element.SetFocus(); }
        catch (Exception error) when (error is InvalidOperationException or ElementNotAvailableException or COMException) { }
        if (pane.HasFocus() || !allowClick) return;
        // Never a click in another app: only when the pane's middle still shows this window.
        var middle = new Native.POINT { X = (int)pane.Bounds.MidX, Y = (int)pane.Bounds.MidY };
        if (Native.GetAncestor(Native.WindowFromPoint(middle), Native.GA_ROOT) != window.Hwnd) return;
        // The pointer stays in the pane, as FocusDisplay leaves it at the gaze point: SendInput only
        // queues the buttons, which act wherever the pointer is when Windows takes them.
        Native.SetCursorPos(middle.X, middle.Y);
        var click = new[]
        {
            new Native.INPUT { type = Native.INPUT_MOUSE, mi = new Native.MOUSEINPUT { dwFlags = Native.MOUSEEVENTF_LEFTDOWN } },
            new Native.INPUT { type = Native.INPUT_MOUSE, mi = new Native.MOUSEINPUT { dwFlags = Native.MOUSEEVENTF_LEFTUP } },
        };
        Native.SendInput(2, click, Marshal.SizeOf<Native.INPUT>());
        TrackingLog.Focus("clicked pane");
    }

    private bool Front(nint hwnd)
    {
        var took = WindowSystem.BringToFront(hwnd);
        TrackingLog.Focus((took ? "front " : "refused ") + WindowSystem.ClassName(hwnd));
        Refused?.Invoke(!took);
        return took;
    }

    /// <summary>The overlap of two frames as a share of the smaller one.</summary>
    private static double Overlap(RectD a, RectD b)
    {
        double w = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left), h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        return w <= 0 || h <= 0 ? 0 : w * h / Math.Max(1, Math.Min(a.Width * a.Height, b.Width * b.Height));
    }

    /// <summary>In a terminal or code editor, the split pane under the point: the nearest element
    /// around it that takes keyboard focus and is large enough to be a pane, not a button.</summary>
    private static PaneRef? PaneAt(nint hwnd, RectD frame, PointD point)
    {
        try
        {
            using (var process = Process.GetProcessById((int)WindowSystem.ProcessId(hwnd)))
                if (!PaneApps.Contains(process.ProcessName)) return null;
            var walker = TreeWalker.ControlViewWalker;
            for (var e = AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y)); e is not null; e = walker.GetParent(e))
            {
                var current = e.Current;
                if (current.NativeWindowHandle == hwnd) return null;
                var r = current.BoundingRectangle;
                if (current.IsKeyboardFocusable && r.Width >= frame.Width / 6 && r.Height >= frame.Height / 6)
                    return new PaneRef(e, new RectD(r.X, r.Y, r.Width, r.Height));
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or ElementNotAvailableException or COMException) { }
        return null;
    }
}
