/*
 * Identifies a focus target by window handle plus an optional pane, along with its frame; two
 * targets match only when their handles are equal and their panes are both null or match each
 * other.
 */
using Geo = GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Platform;

using GlanceSwitch.Core.Engine;

internal sealed class WindowTarget : FocusTarget
{
    public WindowTarget(nint hwnd, Geo.RectD frame, PaneRef pane)
    {
        Hwnd = hwnd;
        Pane = pane;
        Frame = frame;
    }

    public nint Hwnd { get; }
    public PaneRef Pane { get; }
    public override Geo.RectD Frame { get; }

    public override bool Same(FocusTarget other) =>
        other is WindowTarget o && o.Hwnd == Hwnd && (Pane is null ? o.Pane is null : o.Pane is not null && Pane.Same(o.Pane));
}
