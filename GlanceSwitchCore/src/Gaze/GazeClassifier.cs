/*
 * Tracks which of several calibrated screens the head is turned toward, using yaw and pitch, with
 * hysteresis against flicker. Update takes one pose and timestamp per call and first finds the
 * nearest screen and dot. For each other screen, it measures how far the pose has moved along the
 * line from the current screen's nearest dot to that screen's nearest dot, and ignores poses too
 * far off that line. A move back to the screen just left is judged instead along the segment
 * stored at the last switch. The winning candidate must last for the dwell time, and MinStay must
 * pass since the last switch, before Current changes; Reset and HoldOff clear this pending state.
 */
namespace GlanceSwitch.Core.Gaze;

/// <summary>
/// 注視方向から操作中の画面を判定する。
/// </summary>
public sealed class GazeClassifier
{
    /// <summary>
    /// ReturnBand, or VerticalReturnBand for stacked screens, is subtracted from the progress
    /// recorded at the last switch to set how far back the pose must come to return to the previous
    /// screen.
    /// </summary>
    private const double ReturnBand = 0.12;

    /// <summary>
    /// EyeBand shifts a switch threshold by an eye vote. It also limits how long an off-line
    /// candidate is kept after it was last chosen.
    /// </summary>
    private const double EyeBand = 0.25;

    /// <summary>
    /// Added to switchPoint for vertically stacked screens, before the 0.9 cap.
    /// </summary>
    private const double VerticalExtraSwitch = 0.15;

    /// <summary>
    /// Added to the dwell time for vertically stacked screens.
    /// </summary>
    private const double VerticalExtraDwell = 0.30;

    private const double VerticalReturnBand = 0.20;

    /// <summary>
    /// Minimum time between two switches, compared with now - _lastSwitchAt.
    /// </summary>
    private const double MinStay = 0.4;

    /// <summary>
    /// A pose is off the line to a screen when its distance from the line exceeds the larger of
    /// OffLineMin and OffLineFraction times the dot-to-dot distance; for dots 20 apart that is
    /// max(5, 10) = 10.
    /// </summary>
    private const double OffLineMin = 5.0;

    private const double OffLineFraction = 0.5;

    /// <summary>
    /// Screen the classifier reports; it is null until the first usable pose or a Reset.
    /// </summary>
    public string? Current { get; private set; }
    /// <summary>
    /// _previous and _anchor describe the last switch: the screen left, and the segment from its
    /// dot to the landing dot. Both are cleared once the pose returns to that screen.
    /// </summary>
    private string? _previous;
    private (CalPoint Anchor, CalPoint Dot)? _anchor;
    /// <summary>
    /// Negative infinity, so MinStay never blocks the first switch.
    /// </summary>
    private double _lastSwitchAt = double.NegativeInfinity;
    /// <summary>
    /// Progress along _anchor at which the last switch happened, capped at that switch's threshold.
    /// </summary>
    private double _switchedAt;
    /// <summary>
    /// _candidate is the screen waiting out its dwell. _candidateSince is when it became the
    /// candidate, and _candidateSeen is the last call on which a candidate was chosen.
    /// </summary>
    private string? _candidate;
    private double _candidateSince;
    private double _candidateSeen;

    /// <summary>
    /// Sets Current directly and drops the return and candidate state; _lastSwitchAt is kept, so
    /// MinStay still applies.
    /// </summary>
    public void Reset(string? display)
    {
        Current = display;
        _previous = null;
        _anchor = null;
        _candidate = null;
    }

    /// <summary>
    /// Clears the pending candidate, so its dwell restarts the next time it is chosen.
    /// </summary>
    public void HoldOff() => _candidate = null;

    /// <summary>
    /// Euclidean distance in the yaw/pitch plane.
    /// </summary>
    public static double Distance(Tracking.Pose pose, CalPoint point)
        => Math.Sqrt(
            (pose.Yaw - point.Yaw) * (pose.Yaw - point.Yaw)
            + (pose.Pitch - point.Pitch) * (pose.Pitch - point.Pitch));

    private static double Distance(CalPoint a, CalPoint b)
        => Math.Sqrt((a.Yaw - b.Yaw) * (a.Yaw - b.Yaw) + (a.Pitch - b.Pitch) * (a.Pitch - b.Pitch));

    private static Tracking.Pose AsPose(CalPoint p)
        => new(p.Yaw, p.Pitch);

    /// <summary>
    /// Returns null for an empty list; on ties, MinBy keeps the first dot.
    /// </summary>
    public static CalPoint? NearestDot(Tracking.Pose pose, IReadOnlyList<CalPoint> dots)
        => dots.Count == 0 ? null : dots.MinBy(d => Distance(pose, d));

    public static string? NearestScreen(Tracking.Pose pose, IReadOnlyDictionary<string, IReadOnlyList<CalPoint>> screens)
    {
        string? best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var (display, dots) in screens)
        {
            if (NearestDot(pose, dots) is not { } p)
            {
                continue;
            }
            var d = Distance(pose, p);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = display;
            }
        }
        return best;
    }

    /// <summary>2 点が上下に並ぶか</summary>
    public static bool IsVertical(CalPoint a, CalPoint b) => Math.Abs(b.Pitch - a.Pitch) > Math.Abs(b.Yaw - a.Yaw);

    /// <summary>
    /// An empty list divides by 1 and yields (0, 0).
    /// </summary>
    public static CalPoint Centroid(IReadOnlyList<CalPoint> dots) => new(
        dots.Sum(d => d.Yaw) / Math.Max(dots.Count, 1),
        dots.Sum(d => d.Pitch) / Math.Max(dots.Count, 1));

    /// <summary>2 点の上を現在位置がどこまで進んでいるか。0 が起点、1 が移動先。</summary>
    public static double Progress(Tracking.Pose pose, CalPoint a, CalPoint b)
    {
        // The projection parameter is not clamped. For a=(0,0) and b=(20,0), yaw 5 gives 0.25, yaw
        // 30 gives 1.5, and a pose behind a gives a negative value; a segment shorter than about
        // 3e-5 returns 0.
        var (vy, vp) = (b.Yaw - a.Yaw, b.Pitch - a.Pitch);
        var l2 = vy * vy + vp * vp;
        return l2 <= 1e-9 ? 0.0 : ((pose.Yaw - a.Yaw) * vy + (pose.Pitch - a.Pitch) * vp) / l2;
    }

    /// <summary>起点と先を結ぶ直線からの角度距離。</summary>
    public static double OffLine(Tracking.Pose pose, CalPoint a, CalPoint b)
    {
        // Perpendicular distance, as the 2D cross product divided by the segment length: a=(0,0),
        // b=(20,0) and pose (10, 3) give 3. A degenerate segment falls back to the distance to a.
        var (vy, vp) = (b.Yaw - a.Yaw, b.Pitch - a.Pitch);
        var l = Math.Sqrt(vy * vy + vp * vp);
        return l <= 1e-9 ? Distance(pose, a) : Math.Abs((pose.Yaw - a.Yaw) * vp - (pose.Pitch - a.Pitch) * vy) / l;
    }

    /// <summary>
    /// Returns the new screen name only on the call that switches; every other outcome, including a
    /// Reset, returns null, and Current holds the state.
    /// </summary>
    public string? Update(Tracking.Pose pose, IReadOnlyDictionary<string, IReadOnlyList<CalPoint>> screens,
        double dwell, double switchPoint, double now, Func<string, bool?>? eyeVote = null)
    {
        // Needs at least two screens and a nearest dot to measure from.
        if (screens.Count < 2 || NearestScreen(pose, screens) is not { } nearest
            || NearestDot(pose, screens[nearest]) is not { } dot)
        {
            return null;
        }
        // A pose far from every dot drops the candidate and leaves Current alone. The limit is the
        // larger of 12 and 0.8 of the closest gap between screens, e.g. 16 for a gap of 20.
        if (Distance(pose, dot) > Math.Max(12, Gap(screens) * 0.8))
        {
            _candidate = null;
            return null;
        }

        var current = Current;
        // An unknown or dotless Current is replaced by the nearest screen, without counting as a
        // switch.
        if (current == null || !screens.TryGetValue(current, out var currentDots) || NearestDot(pose, currentDots) is not { } currentDot)
        {
            Reset(nearest);
            return null;
        }

        (string Name, CalPoint Dot, bool Vertical, double Threshold)? switcher = null;
        var best = 0.0;
        var offLineCandidate = false;
        // Screen centroids, not single dots, decide whether a pair of screens is stacked
        // vertically.
        var anchor = Centroid(currentDots);
        foreach (var (display, dots) in screens)
        {
            if (display == current || NearestDot(pose, dots) is not { } target)
            {
                continue;
            }
            // Each other screen is measured on the segment from the current screen's dot nearest
            // the pose to that screen's own nearest dot.
            var offLine = OffLine(pose, currentDot, target);
            if (offLine > Math.Max(OffLineMin, OffLineFraction * Distance(currentDot, target)))
            {
                Diagnostics.TrackingLog.OffLine(current, display, offLine);
                // Records that the pending candidate was dropped only for leaving the line, so it
                // can survive briefly below.
                if (display == _candidate)
                {
                    offLineCandidate = true;
                }
                continue;
            }
            var progress = Progress(pose, currentDot, target);
            var vote = eyeVote?.Invoke(display);
            // A true vote lowers the threshold by EyeBand and a false vote raises it. For example,
            // switchPoint 0.5 on a vertical pair gives min(0.9, 0.65) = 0.65, then 0.40 with a
            // true vote.
            var eyeBand = vote == true ? EyeBand : vote == false ? -EyeBand : 0.0;
            var vertical = IsVertical(anchor, Centroid(dots));
            var threshold = Math.Min(0.9, switchPoint + (vertical ? VerticalExtraSwitch : 0)) - eyeBand;
            // A return to the screen just left uses the stored segment. backProgress runs from 0
            // at the previous screen's dot to 1 at the landing dot.
            if (display == _previous && _anchor is (var prevAnchor, var prevDot))
            {
                var returnBand = vertical ? VerticalReturnBand : ReturnBand;
                var backProgress = Progress(pose, prevAnchor, prevDot);
                Diagnostics.TrackingLog.Decision(current, display, 1 - backProgress, 1 - (_switchedAt - returnBand + eyeBand), vote);
                // The pose must come back to the switch point minus the return band. With
                // _switchedAt 0.5, ReturnBand 0.12 and no vote, backProgress must fall to 0.38 or
                // less.
                if (backProgress > _switchedAt - returnBand + eyeBand)
                {
                    continue;
                }
                // Progress back toward the previous screen competes with the other screens'
                // progress.
                progress = Math.Max(progress, 1 - backProgress);
            }
            else
            {
                Diagnostics.TrackingLog.Decision(current, display, progress, threshold, vote);
                if (progress < threshold)
                {
                    continue;
                }
            }
            // Keeps the screen with the greatest progress. Progress must exceed 0, and on equal
            // progress the earlier screen stays.
            if (!(progress <= best))
            {
                switcher = (display, target, vertical, threshold);
                best = progress;
            }
        }

        if (switcher is not { } chosen)
        {
            // With no winner, the candidate is dropped, unless it only left the line and was last
            // chosen within EyeBand of now.
            if (!offLineCandidate || now - _candidateSeen > EyeBand)
            {
                _candidate = null;
            }
            return null;
        }

        _candidateSeen = now;
        // A new candidate starts its dwell timer, so the switch can happen only on a later call.
        if (_candidate != chosen.Name)
        {
            _candidate = chosen.Name;
            _candidateSince = now;
            return null;
        }
        // Waits for the dwell, plus VerticalExtraDwell for stacked screens, and for MinStay since
        // the last switch.
        if (now - _candidateSince < dwell + (chosen.Vertical ? VerticalExtraDwell : 0) || now - _lastSwitchAt < MinStay)
        {
            return null;
        }

        Current = chosen.Name;
        _lastSwitchAt = now;
        _candidate = null;
        Diagnostics.TrackingLog.Switched(chosen.Name);
        // Going back to the previous screen ends the return tracking, so the next switch starts
        // fresh.
        if (chosen.Name == _previous)
        {
            _anchor = null;
            _previous = null;
        }
        else
        {
            // The landing dot is the new screen's dot nearest the dot just left, so the stored
            // segment joins the two screens.
            var land = NearestDot(AsPose(currentDot), screens[chosen.Name]) ?? chosen.Dot;
            _anchor = (currentDot, land);
            // Taking the minimum means a switch made with progress beyond the threshold still
            // records at most the threshold.
            _switchedAt = Math.Min(Progress(pose, currentDot, land), chosen.Threshold);
            _previous = current;
        }
        return chosen.Name;
    }


    /// <summary>異なる画面の点どうしの最短距離。</summary>
    public static double Gap(IReadOnlyDictionary<string, IReadOnlyList<CalPoint>> screens)
    {
        // Returns the closest distance between dots of different screens by checking every pair.
        // The result is positive infinity when no two screens both have dots.
        var lists = screens.Values.ToList();
        var best = double.PositiveInfinity;
        for (var i = 0; i < lists.Count; i++)
        {
            for (var j = i + 1; j < lists.Count; j++)
            {
                foreach (var a in lists[i])
                {
                    foreach (var b in lists[j])
                    {
                        best = Math.Min(best, Distance(a, b));
                    }
                }
            }
        }
        return best;
    }

    public static double MinSeparation(IReadOnlyDictionary<string, CalPoint> points)
    {
        // Returns the smallest pairwise distance among single points, or positive infinity with
        // fewer than two points.
        var list = points.Values.ToList();
        var best = double.PositiveInfinity;
        for (var i = 0; i < list.Count; i++)
        {
            for (var j = i + 1; j < list.Count; j++)
            {
                best = Math.Min(best, Distance(list[i], list[j]));
            }
        }
        return best;
    }
}

/// <summary>
/// A calibration position given as yaw and pitch, compared directly with Pose angles.
/// </summary>
public readonly record struct CalPoint(double Yaw, double Pitch);
