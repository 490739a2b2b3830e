using System.Diagnostics;
using System.Runtime.InteropServices;
using GlanceSwitch.Core.Engine;
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Platform;

/// <summary>
/// Low-level keyboard and mouse hooks: when a key was last pressed, whether the mouse is in use,
/// and each click with its point. Input that a program sent (this app's own clicks and cursor
/// moves among it) is left out. Installed on the UI thread, whose message loop runs the hooks;
/// clicks are handed on after the hook returns, so a slow handler never stalls the system's input.
/// </summary>
internal sealed class InputHooks : IInputState, IDisposable
{
    /// <summary>The mouse counts as in use for this long after it last moved or clicked.</summary>
    private const double MouseSeconds = 1.5;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    // The delegates are kept in fields: the system calls them long after the constructor returns.
    private readonly Native.LowLevelProc _keyboardProc, _mouseProc;
    private readonly nint _keyboardHook, _mouseHook;
    private double _lastKey = double.NegativeInfinity, _lastMouse = double.NegativeInfinity;

    /// <summary>A mouse button went down at this desktop point.</summary>
    public event Action<PointD>? Clicked;

    public InputHooks()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
        var module = Native.GetModuleHandle(null);
        _keyboardHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _keyboardProc, module, 0);
        _mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, _mouseProc, module, 0);
        if (_keyboardHook == 0 || _mouseHook == 0)
            AppLog.Write($"input hooks failed: error {Marshal.GetLastWin32Error()}");
    }

    public double SecondsSinceKeyDown => _clock.Elapsed.TotalSeconds - _lastKey;
    public bool MouseRecentlyUsed => _clock.Elapsed.TotalSeconds - _lastMouse < MouseSeconds;
    public PointD Cursor => DisplayService.Cursor;

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code >= 0 && message is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN
            && (Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(data).flags & Native.LLKHF_INJECTED) == 0)
            _lastKey = _clock.Elapsed.TotalSeconds;
        return Native.CallNextHookEx(_keyboardHook, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var e = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(data);
            if ((e.flags & Native.LLMHF_INJECTED) == 0)
            {
                _lastMouse = _clock.Elapsed.TotalSeconds;
                if (message is Native.WM_LBUTTONDOWN or Native.WM_RBUTTONDOWN or Native.WM_MBUTTONDOWN && Clicked is { } clicked)
                {
                    var point = new PointD(e.pt.X, e.pt.Y);
                    if (_context is null) clicked(point);
                    else _context.Post(_ => clicked(point), null);
                }
            }
        }
        return Native.CallNextHookEx(_mouseHook, code, message, data);
    }

    public void Dispose()
    {
        if (_keyboardHook != 0) Native.UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != 0) Native.UnhookWindowsHookEx(_mouseHook);
    }
}
