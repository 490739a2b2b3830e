using System.Runtime.InteropServices;
using System.Text;
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Platform;

/// <summary>Top-level windows: which there are, which of them are apps' windows, where they sit,
/// and bringing one to the front from this background process.</summary>
internal static class WindowSystem
{
    /// <summary>Every top-level window, front to back.</summary>
    public static List<nint> ZOrder()
    {
        var windows = new List<nint>();
        Native.EnumWindows((hwnd, _) => { windows.Add(hwnd); return true; }, 0);
        return windows;
    }

    /// <summary>A window Alt+Tab would list: visible, not owned by another, not a tool window,
    /// and not cloaked (a suspended store app or a window on another virtual desktop).</summary>
    public static bool IsAppWindow(nint hwnd)
    {
        if (!Native.IsWindowVisible(hwnd) || Native.GetWindow(hwnd, Native.GW_OWNER) != 0) return false;
        long style = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        if ((style & Native.WS_EX_APPWINDOW) == 0 && (style & (Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE)) != 0) return false;
        return Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) != 0 || cloaked == 0;
    }

    public static string ClassName(nint hwnd)
    {
        var name = new StringBuilder(256);
        return Native.GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    public static nint Foreground() => Native.GetForegroundWindow();

    public static uint ProcessId(nint hwnd)
    {
        Native.GetWindowThreadProcessId(hwnd, out var id);
        return id;
    }

    /// <summary>
    /// Makes the window the foreground window and says whether it took. Windows lets only the
    /// process that had the last input set the foreground, so when the plain call is refused an
    /// empty mouse input is sent first, and as a last resort the input queues are joined.
    /// </summary>
    public static bool BringToFront(nint hwnd)
    {
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
        if (Native.SetForegroundWindow(hwnd) && Foreground() == hwnd) return true;

        var nudge = new[] { new Native.INPUT { type = Native.INPUT_MOUSE, mi = new Native.MOUSEINPUT { dwFlags = Native.MOUSEEVENTF_MOVE } } };
        Native.SendInput(1, nudge, Marshal.SizeOf<Native.INPUT>());
        if (Native.SetForegroundWindow(hwnd) && Foreground() == hwnd) return true;

        uint own = Native.GetCurrentThreadId(), front = Native.GetWindowThreadProcessId(Foreground(), out _);
        var joined = front != own && Native.AttachThreadInput(own, front, true);
        try
        {
            Native.BringWindowToTop(hwnd);
            Native.SetForegroundWindow(hwnd);
        }
        finally
        {
            if (joined) Native.AttachThreadInput(own, front, false);
        }
        return Foreground() == hwnd;
    }

    /// <summary>The visible frame in desktop pixels, without the invisible resize border; null for a
    /// window that is gone or minimised.</summary>
    public static RectD? Frame(nint hwnd)
    {
        if (Native.IsIconic(hwnd)) return null;
        if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out Native.RECT r, Marshal.SizeOf<Native.RECT>()) != 0
            && !Native.GetWindowRect(hwnd, out r))
            return null;
        return r.Right > r.Left && r.Bottom > r.Top ? new RectD(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top) : null;
    }

    /// <summary>The front-most app window whose frame matches.</summary>
    public static (nint Handle, RectD Frame)? Topmost(Func<RectD, bool> match)
    {
        foreach (var hwnd in ZOrder())
            if (IsAppWindow(hwnd) && Frame(hwnd) is { } frame && match(frame))
                return (hwnd, frame);
        return null;
    }
}
