using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Core.Engine;

/// <summary>
/// Moves keyboard focus to whatever is under a point.
/// </summary>
public interface IFocusDriver
{
    /// <summary>
    /// The display that contains the current foreground window.
    /// </summary>
    Display? FocusedDisplay(IReadOnlyList<Display> displays);

    /// <summary>
    /// Focus a display, putting the cursor there first.
    /// </summary>
    void FocusDisplay(Display display, IReadOnlyList<Display> displays, PointD? gazePoint);

    /// <summary>
    /// Looks up what lies under a point without changing focus; pass the result to Apply to act on
    /// it.
    /// </summary>
    FocusTarget TargetAt(PointD point);

    /// <summary>
    /// When allowClick is false, the target must be focused without sending a click.
    /// </summary>
    void Apply(FocusTarget target, IReadOnlyList<Display> displays, bool allowClick);
}

/// <summary>
/// Read-only view of recent user input.
/// </summary>
public interface IInputState
{
    /// <summary>
    /// Time since the last key press, in seconds.
    /// </summary>
    double SecondsSinceKeyDown { get; }
    bool MouseRecentlyUsed { get; }
    PointD Cursor { get; }
}
