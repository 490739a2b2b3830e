namespace GlanceSwitch.Core.Engine;

/// <summary>
/// Keeps the recent clicks on each display, each marked as matching the gaze estimate or not,
/// and tells when a display's calibration has drifted and when it checks out again.
/// </summary>
public sealed class DriftMonitor
{
    /// <summary>How many recent clicks per display are weighed.</summary>
    private const int Window = 6;

    /// <summary>Fewer clicks than this never flag a drift.</summary>
    private const int MinClicks = 4;

    private readonly Dictionary<string, Queue<bool>> _misses = new();
    private readonly HashSet<string> _flagged = new();

    /// <summary>
    /// Records one click. Returns true on the click that shows the display has drifted: at least
    /// two thirds of its recent clicks missed. A flagged display is not reported again until it
    /// has checked out.
    /// </summary>
    public bool Record(string displayId, bool mismatch)
    {
        if (!_misses.TryGetValue(displayId, out var recent))
            _misses[displayId] = recent = new Queue<bool>();
        recent.Enqueue(mismatch);
        if (recent.Count > Window) recent.Dequeue();
        if (ChecksOut(displayId))
        {
            _flagged.Remove(displayId);
            return false;
        }
        int misses = recent.Count(m => m);
        return recent.Count >= MinClicks && misses * 3 >= recent.Count * 2 && _flagged.Add(displayId);
    }

    /// <summary>True once at least three recent clicks were recorded and two thirds of them
    /// matched, so never on a single click.</summary>
    public bool ChecksOut(string displayId) =>
        _misses.TryGetValue(displayId, out var recent) && recent.Count >= 3
        && recent.Count(m => !m) * 3 >= recent.Count * 2;

    /// <summary>Forgets a display's clicks, as after it was calibrated again.</summary>
    public void Forget(string displayId)
    {
        _misses.Remove(displayId);
        _flagged.Remove(displayId);
    }
}
