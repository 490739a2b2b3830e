namespace GlanceSwitch.Core.Engine;

using GlanceSwitch.Core.Geometry;

/// <summary>The window under the gaze.</summary>
public abstract class FocusTarget
{
    public abstract RectD Frame { get; }
    /// <summary>
    /// Same is used to decide whether two targets are the same window. Frame alone may not be
    /// enough to tell, since two windows can share a frame.
    /// </summary>
    public abstract bool Same(FocusTarget other);
}
