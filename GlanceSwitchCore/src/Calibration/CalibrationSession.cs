/*
 * Runs a per-screen calibration as a state machine driven entirely by the host. Screens are
 * handled from left to right. Each screen gets a head-and-eyes round over its dot targets, then an
 * eyes-only round over four dots, and each round waits for Begin before taking frames. Each Add
 * call moves the current dot from settling to sampling to the next dot, or stops with a message
 * when too few faces were seen. When a screen's rounds are done, its outlier-filtered samples
 * become a ScreenCalibration. After the last screen, centres that lie too close together restart
 * the whole run; otherwise Finished receives all results.
 */
using GlanceSwitch.Core.Diagnostics;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Gaze;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitch.Core.Calibration;

/// <summary>
/// The calibration sequence rendered by a platform host: one screen at a time, a dot in its nine
/// standard places plus extra spots near neighbouring screens, then a round of eyes-only dots.
/// Pure state; the host forwards display events, pointer events, and camera samples.
/// </summary>
public sealed class CalibrationSession
{
    /// <summary>The dot's nine places on a screen; <see cref="Targets"/> adds more where another screen touches this one.</summary>
    public static readonly PointD[] BaseTargets =
    {
        new(0.5, 0.5), new(0.1, 0.1), new(0.5, 0.1), new(0.9, 0.1),
        new(0.9, 0.5), new(0.9, 0.9), new(0.5, 0.9), new(0.1, 0.9), new(0.1, 0.5),
    };

    /// <summary>The places of the eyes-only dots.</summary>
    public static readonly PointD[] EyeTargets =
    {
        new(0.15, 0.5), new(0.85, 0.5), new(0.5, 0.15), new(0.5, 0.85),
    };

    /// <summary>
    /// Times are in the same units as the frame timestamps passed to Add. MaxExtraSettle is how
    /// long past the settle time a dot waits for movement and stillness before sampling starts
    /// anyway. The Still values cap the spread over the recent window, and the Moved values set the
    /// change that counts as having moved. The head values compare yaw and pitch; the eye values
    /// compare EyeX and EyeY.
    /// </summary>
    const double MaxExtraSettle = 1;
    const double StillHead = 1.5;
    const double StillEyes = 0.03;
    const double MovedHead = 2.5;
    const double MovedEyes = 0.05;

    readonly List<Display> _displays;
    readonly List<Display> _allDisplays;
    readonly Dictionary<string, CalPoint> _keptCenters;
    /// <summary>
    /// Poses from roughly the last 0.25 time units, which Still() measures; Add trims it on every
    /// frame, including frames without a pose.
    /// </summary>
    readonly List<(double Time, Pose Pose)> _recent = new();
    Dictionary<string, ScreenCalibration> _results = new();
    readonly List<Sample> _samples = new();
    readonly List<Sample> _eyeSamples = new();
    PointD[] _targets = BaseTargets;
    /// <summary>
    /// Placeholder until BeginDisplay builds the first real view; later updates copy it with
    /// `with`, so fields not set there carry over.
    /// </summary>
    CalibrationView _view = new("", false, "", "", null, null, false);
    /// <summary>
    /// First pose seen for the current dot, which Moved() compares each later pose against.
    /// </summary>
    Pose? _dotStartPose;
    bool _moved;
    double? _sampleStart;
    int _displayIndex;
    int _targetIndex;
    bool _eyesOnly;
    int _targetSamples;
    int _smallFaceFrames;
    double? _targetStart;
    bool _done;
    /// <summary>
    /// Timestamp of the latest frame, used only as a start time when BeginTarget is called without
    /// one.
    /// </summary>
    double _now;
    /// <summary>
    /// Set when a dot was started outside a frame, so the next Add resets the dot's start time to
    /// that frame's time.
    /// </summary>
    bool _pendingStart;

    public event Action<Display>? ShowDisplay;
    public event Action<CalibrationView>? Changed;
    public event Action<Dictionary<string, ScreenCalibration>?>? Finished;

    /// <summary>
    /// With these durations a head dot takes at least 1.5 and an eyes-only dot at least 2, which
    /// matches the "about 2 seconds" text.
    /// </summary>
    double SettleDuration => _eyesOnly ? 1 : 0.6;
    double SampleDuration => _eyesOnly ? 1 : 0.9;
    PointD[] StepTargets => _eyesOnly ? EyeTargets : _targets;

    /// <summary>
    /// Calibrates <paramref name="displays"/>; <paramref name="keeping"/> holds earlier results for
    /// screens not being calibrated again.
    /// </summary>
    public CalibrationSession(IEnumerable<Display> displays, IEnumerable<Display> allDisplays,
                               IReadOnlyDictionary<string, ScreenCalibration>? keeping = null)
    {
        // Sorting by left edge makes "Screen 1 of N" the leftmost screen.
        _displays = displays.OrderBy(d => d.Bounds.X).ToList();
        _allDisplays = allDisplays.ToList();
        // Only the centres of earlier results are kept, and they are used solely in the final
        // separation check.
        _keptCenters = keeping?.ToDictionary(kv => kv.Key, kv => kv.Value.Center) ?? new();
    }

    public CalibrationView View => _view;
    public Display CurrentDisplay => _displays[_displayIndex];
    public bool IsRunning => !_done;

    /// <summary>
    /// An empty screen list ends at once with a null result.
    /// </summary>
    public void Start() { if (_displays.Count == 0) Finish(null); else BeginDisplay(); }
    public void Cancel() => Finish(null);
    public void Escape() => Finish(null);

    public void Begin()
    {
        // Ignored while a dot is running or after the session has ended. After a failed dot or the
        // switch to eyes-only, _targetStart is null, so this restarts the current round from its
        // first dot.
        if (_targetStart != null || _done) return;
        // Only the current round's samples are dropped, so a retry of the eyes-only round keeps
        // the head-and-eyes samples.
        if (_eyesOnly) _eyeSamples.Clear(); else _samples.Clear();
        BeginTarget(0, null);
    }

    void Update(CalibrationView view) { _view = view; Changed?.Invoke(view); }

    /// <summary>
    /// Resets both rounds for the screen at _displayIndex and shows its first dot. _targetStart
    /// stays null, so frames are ignored until Begin.
    /// </summary>
    void BeginDisplay()
    {
        var display = _displays[_displayIndex];
        _samples.Clear();
        _eyeSamples.Clear();
        _eyesOnly = false;
        _targets = Targets(display, _allDisplays);
        _targetIndex = 0;
        _targetStart = null;
        var headNote = HasScreenAboveOrBelow(display, _allDisplays)
            ? "Look at the dot the way you normally would — head and eyes. Your screens are stacked, "
              + "so tilt your head a little toward each dot: the camera reads a tilt far better than "
              + "eyes alone looking up or down." + "\nIt will move through " + _targets.Length
              + " spots on this screen."
            : "Look at the dot the way you normally would — head and eyes."
              + "\nIt will move through " + _targets.Length + " spots on this screen.";
        _view = new CalibrationView(
            "Screen " + (_displayIndex + 1) + " of " + _displays.Count + " · " + display.Name, false,
            "Follow the dot", headNote,
            null, _targets[0], false);
        ShowDisplay?.Invoke(display);
        Changed?.Invoke(_view);
    }

    /// <summary>
    /// With a null now, the dot's clock starts on the next frame instead of at the stale _now.
    /// </summary>
    void BeginTarget(int index, double? now)
    {
        _targetIndex = index;
        _targetSamples = 0;
        _sampleStart = null;
        _dotStartPose = null;
        _moved = false;
        _smallFaceFrames = 0;
        _targetStart = now ?? _now;
        _pendingStart = now == null;
        TrackingLog.Event("calibration " + (_eyesOnly ? "eyes" : "dot") + " " + index
            + " x=" + StepTargets[index].X.ToString("0.00") + " y=" + StepTargets[index].Y.ToString("0.00")
            + (now == null ? " (starts with the next frame)" : ""));
        Update(_view with
        {
            Dot = StepTargets[index], Sampling = false,
            Title = _eyesOnly ? "Eyes only — don't move your head" : "Look at the dot",
            Subtitle = "Point " + (index + 1) + " of " + StepTargets.Length + " · keep following it",
            Progress = (double)index / StepTargets.Length,
        });
    }

    /// <summary>One camera frame.  A null pose means the camera saw nobody just now.</summary>
    public void Add(Pose? pose, double now, bool faceTooSmall = false)
    {
        // The time is recorded even while idle, so a later BeginTarget without a time has a recent
        // fallback.
        _now = now;
        if (_targetStart is not { } start || _done) return;
        if (_pendingStart)
        {
            _pendingStart = false;
            _targetStart = start = now;
        }
        var age = now - start;
        if (pose is { } p)
        {
            _recent.Add((now, p));
            // Only the first pose of each dot is kept, so movement is measured from where the
            // person was when the dot appeared.
            _dotStartPose ??= p;
            _moved |= Moved(_dotStartPose.Value, p);
        }
        _recent.RemoveAll(r => now - r.Time > 0.25);
        // Sampling starts once the settle time has passed and the person has either moved then
        // held still, or waited MaxExtraSettle longer. For example, a head dot whose person never
        // moves starts sampling at age 1.6.
        if (_sampleStart == null && age >= SettleDuration
            && ((_moved && Still()) || age >= SettleDuration + MaxExtraSettle))
            _sampleStart = now;
        // How long this dot has been sampled.
        var sampling = _sampleStart is { } s ? now - s : 0;
        // Example: head round, dot index 2 of 9, age 0.8, sampling 0.45. The fraction is min(1,
        // (0.6 + 0.45) / 1.5) = 0.7, so progress is 2.7 / 9 = 0.3. The age is capped at the settle
        // time, so progress stalls during any extra settling.
        var view = _view with
        {
            Progress = (_targetIndex + Math.Min(1d,
                (Math.Min(age, SettleDuration) + sampling) / (SettleDuration + SampleDuration)))
                / StepTargets.Length,
        };
        if (_sampleStart is not { } sampleStart)
        {
            Update(view);
            return;
        }
        view = view with { Sampling = true };
        // Frames without a pose still advance the sampling clock but add no sample.
        if (pose is { } took)
        {
            var sample = new Sample(took, StepTargets[_targetIndex]);
            if (_eyesOnly) _eyeSamples.Add(sample); else _samples.Add(sample);
            _targetSamples++;
        }
        else if (faceTooSmall) _smallFaceFrames++;
        if (sampling < SampleDuration) { Update(view); return; }
        // Fewer than five samples in the whole window stops the round, and Begin must be called to
        // retry it. The message blames face size only when more frames were rejected as too small
        // than were sampled.
        if (_targetSamples < 5)
        {
            _targetStart = null;
            Update(_smallFaceFrames > _targetSamples
                ? view with { Sampling = false, Progress = null,
                    Title = "Your face is too small in the camera",
                    Subtitle = "Sit closer to the camera, or pick the camera nearest you in Settings, then try this screen again." }
                : view with { Sampling = false, Progress = null,
                    Title = "Couldn't see your face",
                    Subtitle = "Check the lighting, that the camera isn't covered, and that Settings uses the camera facing you, then try this screen again." });
            return;
        }
        if (_targetIndex + 1 < StepTargets.Length)
        {
            // Stored first so the next dot's view is built from this frame's view.
            _view = view;
            BeginTarget(_targetIndex + 1, now);
            return;
        }
        // After the head-and-eyes round, the eyes-only round is announced and then waits for
        // Begin.
        if (!_eyesOnly)
        {
            _targetStart = null;
            _eyesOnly = true;
            Update(new CalibrationView("Screen " + (_displayIndex + 1) + " of " + _displays.Count
                    + " · Eyes only", true, "Eyes only — don't move your head",
                "Keep your head exactly where it is and move just your eyes to follow the next "
                + EyeTargets.Length + " dots. Each dot waits about 2 seconds.",
                null, new PointD(0.5, 0.5), false));
            return;
        }
        _targetStart = null;
        FinishDisplay();
    }

    bool Moved(Pose from, Pose to)
    {
        // In the head round, movement is the sum of the yaw and pitch changes. In the eyes-only
        // round, both poses need both eye coordinates; otherwise the person never counts as having
        // moved.
        if (!_eyesOnly) return Math.Abs(to.Yaw - from.Yaw) + Math.Abs(to.Pitch - from.Pitch) >= MovedHead;
        return from.EyeX is { } ax && from.EyeY is { } ay && to.EyeX is { } bx && to.EyeY is { } by
            && Math.Abs(bx - ax) + Math.Abs(by - ay) >= MovedEyes;
    }

    bool Still()
    {
        // At least three poses in the window are needed, so a single steady frame cannot start
        // sampling.
        if (_recent.Count < 3) return false;
        if (!_eyesOnly)
            return _recent.Max(r => r.Pose.Yaw) - _recent.Min(r => r.Pose.Yaw) <= StillHead
                   && _recent.Max(r => r.Pose.Pitch) - _recent.Min(r => r.Pose.Pitch) <= StillHead;
        // Only poses carrying both eye coordinates count in the eyes-only round, and at least
        // three are still required.
        var stable = _recent.Where(r => r.Pose.EyeX is not null && r.Pose.EyeY is not null).ToList();
        return stable.Count >= 3
            && stable.Max(r => r.Pose.EyeX!.Value) - stable.Min(r => r.Pose.EyeX!.Value) <= StillEyes
            && stable.Max(r => r.Pose.EyeY!.Value) - stable.Min(r => r.Pose.EyeY!.Value) <= StillEyes;
    }

    void FinishDisplay()
    {
        var kept = new List<Sample>();
        // One CalPoint per target, in _targets order, from the median yaw and pitch of that
        // target's inlier samples.
        var points = _targets.Select(target =>
        {
            var group = Inliers(_samples.Where(s => s.Target == target).ToList());
            kept.AddRange(group);
            return new CalPoint(Median(group.Select(s => s.Pose.Yaw)),
                Median(group.Select(s => s.Pose.Pitch)));
        }).ToList();
        var more = EyeTargets.SelectMany(target => Inliers(_eyeSamples.Where(s => s.Target == target).ToList()));
        // Head-and-eyes samples first, then the eyes-only ones, marked as such.
        var probes = new List<GazeSample>();
        probes.AddRange(kept.Select(s => new GazeSample(s.Pose, s.Target, false)));
        probes.AddRange(more.Select(s => new GazeSample(s.Pose, s.Target, true)));
        var result = new ScreenCalibration(points, probes.AsReadOnly())
        {
            Bounds = _displays[_displayIndex].Bounds,
        };
        // Results are keyed by display Id, so a repeated run overwrites the earlier entry.
        _results[_displays[_displayIndex].Id] = result;
        _displayIndex++;
        if (_displayIndex < _displays.Count) { BeginDisplay(); return; }

        // If two screens' centres came out too close together, the camera can't tell them apart:
        // the person is asked to turn toward each one and everything starts again.
        var measured = new Dictionary<string, CalPoint>(_keptCenters);
        foreach (var pair in _results) measured[pair.Key] = pair.Value.Center;
        if (GazeClassifier.MinSeparation(measured) < 4)
        {
            // Every screen is redone from the first, discarding all results from this run.
            _displayIndex = 0;
            _results = new();
            BeginDisplay();
            // BeginDisplay has already raised Changed; this raises it again with the warning text
            // in place of the usual heading.
            Update(_view with
            {
                Title = "Those screens looked the same to the camera",
                Subtitle = "Turn your head toward each screen, not just your eyes, then start again.",
            });
            return;
        }
        Finish(_results);
    }

    void Finish(Dictionary<string, ScreenCalibration>? result)
    {
        // Guarded so Cancel, Escape or a second finish raises Finished at most once.
        if (_done) return;
        _done = true;
        _targetStart = null;
        Finished?.Invoke(result);
    }

    /// <summary>
    /// The dot's places on <paramref name="display"/>: the nine <see cref="BaseTargets"/>, plus
    /// spots along each edge that another of <paramref name="displays"/> touches, and at corners
    /// where two other screens meet on it, so the borders between screens are measured too.
    /// </summary>
    public static PointD[] Targets(Display display, IReadOnlyList<Display> displays)
    {
        var me = display.Bounds;
        var extra = new List<PointD>();
        foreach (var other in displays)
        {
            if (other.Id == display.Id) continue;
            var theirs = other.Bounds;
            // Two screens touch where an edge of one lies within two pixels of an edge of the other.
            var left = Math.Abs(theirs.Right - me.Left) <= 2;
            var right = Math.Abs(theirs.Left - me.Right) <= 2;
            var above = Math.Abs(theirs.Bottom - me.Top) <= 2;
            var below = Math.Abs(theirs.Top - me.Bottom) <= 2;
            // Positions of the shared stretch as fractions of this screen's height or width.
            var fromY = (Math.Max(me.Top, theirs.Top) - me.Top) / me.Height;
            var toY = (Math.Min(me.Bottom, theirs.Bottom) - me.Top) / me.Height;
            var fromX = (Math.Max(me.Left, theirs.Left) - me.Left) / me.Width;
            var toX = (Math.Min(me.Right, theirs.Right) - me.Left) / me.Width;
            var x = left ? 0.03 : 0.97;
            var y = above ? 0.04 : 0.96;
            // A shared vertical edge longer than two pixels is checked first, then a shared
            // horizontal edge. Screens meeting only diagonally get a single corner spot.
            if ((left || right) && (toY - fromY) * me.Height > 2)
                extra.AddRange(Spots(fromY, toY).Select(v => new PointD(x, v)));
            else if ((above || below) && (toX - fromX) * me.Width > 2)
                extra.AddRange(Spots(fromX, toX).Select(v => new PointD(v, y)));
            else if ((left || right) && (above || below))  // touching only at a corner
                extra.Add(new PointD(x, y));
        }

        // A corner where two other screens meet on this one gets a dot too.
        var bounds = displays.Where(d => d.Id != display.Id).Select(d => d.Bounds).ToList();
        foreach (var corner in bounds.Prepend(me).SelectMany(r => new[]
                 { new PointD(r.Left, r.Top), new PointD(r.Right, r.Top),
                   new PointD(r.Left, r.Bottom), new PointD(r.Right, r.Bottom) }))
        {
            // A corner of this screen or of another counts only if it lies on this screen and
            // within at least two other screens.
            if (!Inside(me, corner) || bounds.Count(o => Inside(o, corner)) < 2) continue;
            // The corner is converted to fractions of this screen and clamped to the same margins
            // that the edge spots use.
            extra.Add(new PointD(
                Math.Min(0.97, Math.Max(0.03, (corner.X - me.Left) / me.Width)),
                Math.Min(0.96, Math.Max(0.04, (corner.Y - me.Top) / me.Height))));
        }
        var spots = new List<PointD>();
        // A spot closer than 0.05 to an earlier kept spot is dropped, so the first one wins. Base
        // targets are not part of this check.
        foreach (var spot in extra)
            if (spots.All(s => PointD.Distance(s, spot) >= 0.05)) spots.Add(spot);
        return BaseTargets.Concat(spots).ToArray();
    }

    /// <summary>Does another screen touch this one above or below, anywhere along its width?</summary>
    internal static bool HasScreenAboveOrBelow(Display display, IReadOnlyList<Display> displays)
    {
        var bounds = display.Bounds;
        // The edges must be within two pixels vertically and overlap by more than two pixels
        // horizontally, so screens touching only at a corner do not count.
        return displays.Any(other => other.Id != display.Id
            && (Math.Abs(other.Bounds.Bottom - bounds.Top) <= 2
                || Math.Abs(other.Bounds.Top - bounds.Bottom) <= 2)
            && Math.Min(bounds.Right, other.Bounds.Right)
               - Math.Max(bounds.Left, other.Bounds.Left) > 2);
    }

    /// <summary>
    /// A negative inset on the rectangle gives the same two-pixel tolerance used by the edge tests.
    /// </summary>
    internal static bool Inside(RectD rect, PointD point) => rect.Inset(-2, -2).Contains(point);

    /// <summary>
    /// Example: lo 0.5 and hi 1 give 0.625, 0.75 and 0.875, while a span under 0.3 gives only its
    /// midpoint. Results are clamped to 0.04..0.96.
    /// </summary>
    static IEnumerable<double> Spots(double lo, double hi)
        => (hi - lo >= 0.3 ? new[] { 0.25, 0.5, 0.75 } : new[] { 0.5 })
            .Select(f => Math.Min(0.96, Math.Max(0.04, lo + (hi - lo) * f)));

    // Drops samples far from the group's median, such as blinks and half-finished movements.
    static List<Sample> Inliers(List<Sample> group)
    {
        // Groups of fewer than five samples are returned unfiltered.
        if (group.Count < 5) return group;
        var yaw = Median(group.Select(s => s.Pose.Yaw)); var pitch = Median(group.Select(s => s.Pose.Pitch));
        // The limit is three times the median absolute deviation, but never below 1. Example yaws
        // 10, 10.2, 10.1, 9.9, 20 have median 10.1 and deviation median 0.1, so the limit is 1 and
        // 20 is dropped.
        var yawLimit = Math.Max(1, 3 * Median(group.Select(s => Math.Abs(s.Pose.Yaw - yaw))));
        var pitchLimit = Math.Max(1, 3 * Median(group.Select(s => Math.Abs(s.Pose.Pitch - pitch))));
        var near = group.Where(s => Math.Abs(s.Pose.Yaw - yaw) <= yawLimit
            && Math.Abs(s.Pose.Pitch - pitch) <= pitchLimit).ToList();
        // If filtering would leave fewer than three samples, the whole group is kept.
        return near.Count >= 3 ? near : group;
    }

    static double Median(IEnumerable<double> values)
    {
        var sorted = values.Order().ToArray();
        // An empty input gives 0 instead of throwing.
        if (sorted.Length == 0) return 0;
        var middle = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    /// <summary>
    /// One pose recorded while a given target dot was shown.
    /// </summary>
    readonly record struct Sample(Pose Pose, PointD Target);
}
