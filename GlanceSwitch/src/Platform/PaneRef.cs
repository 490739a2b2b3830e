using System.Windows.Automation;
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Platform;

/// <summary>A split pane inside a window: the UI Automation element that takes keyboard focus
/// for it, known by its runtime id.</summary>
internal sealed class PaneRef
{
    private readonly int[] _id;

    public PaneRef(AutomationElement element, RectD bounds)
    {
        Element = element;
        Bounds = bounds;
        _id = element.GetRuntimeId();
    }

    public AutomationElement Element { get; }
    public RectD Bounds { get; }

    public bool Same(PaneRef other) => _id.SequenceEqual(other._id);

    /// <summary>Whether keyboard focus is now on this pane or inside it.</summary>
    public bool HasFocus()
    {
        var walker = TreeWalker.RawViewWalker;
        for (var e = AutomationElement.FocusedElement; e is not null; e = walker.GetParent(e))
            if (e.GetRuntimeId().SequenceEqual(_id)) return true;
        return false;
    }
}
