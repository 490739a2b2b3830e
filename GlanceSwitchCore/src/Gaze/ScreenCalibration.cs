namespace GlanceSwitch.Core.Gaze;

using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Tracking;
using System.Text.Json.Serialization;

/// <summary>
/// One correction session's calibration. Built at the end of the initial session
/// (from the pulses it captured). Later sessions add single clicks and refit both
/// models, to capture how the user has changed over a day.
///
/// Normalised yaw/pitch are computed once, at the face distance the session was run
/// at. If the user later sits somewhere else, the normalisation is slightly off and
/// the mapping shifts, but the sessions keep being added so the mapping tracks that.
/// </summary>
public sealed class ScreenCalibration
{
    public const int MaxClickSamples = 200;
    public const int MaxHeadOffsets = 30;

    public double ReferenceFaceHeight { get; set; }
    public CalPoint Center { get; set; }
    public RectD? Bounds { get; set; }

    /// <summary>Eyes and head pose.</summary>
    [JsonInclude] public GazeModel? Full { get; private set; }
    /// <summary>Head pose only - for when the eyes are hidden or unreadable.</summary>
    [JsonInclude] public GazeModel? Head { get; private set; }

    public List<CalPoint> Dots { get; set; } = new();
    /// <summary>The pulses captured with a known target, across all sessions.</summary>
    public List<GazeSample> CalibrationSamples { get; set; } = new();
    /// <summary>Every confirmed click, from all sessions.</summary>
    public List<GazeSample> ClickSamples { get; set; } = new();
    public List<HeadOffset> HeadOffsets { get; set; } = new();

    // Which eye model to trust. Decided when the initial session is built.
    public string? EyeSignalName { get; set; }
    public bool? EyesHelp { get; set; }

    [JsonIgnore] public bool EyesMatch => EyeSignalName == EyeSignal.Current;

    /// <summary>
    /// A null EyesHelp counts as a yes. Only an explicit false falls back to the head model.
    /// </summary>
    private GazeModel? EyeModel => EyesMatch && EyesHelp is not false ? Full : null;

    public ScreenCalibration() { }

    // ---------------------------------------------------------------- build ---

    /// <summary>Build the screen model from the pulses a session captured with known targets.</summary>
    public ScreenCalibration(IReadOnlyList<CalPoint> rawDots, IReadOnlyList<GazeSample> samples)
    {
        // The face distance the session was run at: the median captured head size.
        var sizes = samples.Select(s => s.FaceHeight).Order().ToArray();
        // 0.30 is used only when the session captured nothing, so normalisation still has a
        // nonzero size.
        ReferenceFaceHeight = sizes.Length == 0 ? 0.30 : sizes[sizes.Length / 2];

        // Calibration dots in model space (normalised at that face size).
        double r = ReferenceFaceHeight;
        Dots = rawDots.Select(d => new Pose(d.Yaw, d.Pitch, null, null, null, r, 0.5, 0.5)
            .Normalized(r)).Select(p => new CalPoint(p.Yaw, p.Pitch)).ToList();
        // Dots[0] is taken as the centre, so rawDots must list the centre dot first.
        Center = Dots.Count > 0 ? Dots[0] : new(0, 0);   // the session opens on the centre dot

        CalibrationSamples = samples.ToList();
        EyeSignalName = EyeSignal.Current;
        // EyeSignalName must be set before the checks below, because SelfCheck(true) returns null
        // unless EyesMatch holds.
        Refit();

        // Does the eye model beat the head alone on held-out dots?
        if (SelfCheck(true) is (var eyes, _) && SelfCheck(false) is (var head, _))
            EyesHelp = eyes < head;
    }

    /// <summary>Add a click confirmed in a later session and refit both models.</summary>
    public void AddClick(GazeSample sample)
    {
        ClickSamples.Add(sample);
        // Only the newest 200 clicks are kept, and the oldest are trimmed first, so later sessions
        // outweigh stale ones.
        if (ClickSamples.Count > MaxClickSamples)
            ClickSamples.RemoveRange(0, ClickSamples.Count - MaxClickSamples);
        Refit();
    }

    /// <summary>
    /// Refit both models from the pulses and the confirmed clicks together.
    /// Re-normalise everything against the reference face size: pulses may have
    /// been captured at a different distance.
    /// </summary>
    public void Refit()
    {
        var all = CalibrationSamples.Concat(ClickSamples).ToList();
        double r = ReferenceFaceHeight;

        // Samples without readable eyes yield null features and are left out of the eye fit only.
        var eyeData = all.Select(s => (F: s.Pose.GazeFeatures(r, eyes: true), T: s.Target))
            .Where(x => x.F is not null).ToList();
        Full = GazeModel.Fit(eyeData.Select(x => x.F!).ToList(), eyeData.Select(x => x.T).ToList(), 0.02);

        // Head features are not null-filtered here, unlike the eye features above.
        var pts = all.Where(s => !s.IsEyesOnly).Select(s => (F: s.Pose.GazeFeatures(r, eyes: false), T: s.Target)).ToList();
        Head = GazeModel.Fit(pts.Select(x => x.F).ToList(), pts.Select(x => x.T).ToList(), 0.02);
    }

    // ---------------------------------------------------------- self-check ----

    private static double Median(IEnumerable<double> v) { var a = v.Order().ToArray(); return a[a.Length / 2]; }

    /// <summary>
    /// Re-solve the model with each distinct target held out once, and measure how far
    /// the prediction landed from the truth and how steady it was.
    /// </summary>
    public (double Error, double Spread)? SelfCheck(bool eyes)
    {
        if (eyes && !EyesMatch) return null;
        double r = ReferenceFaceHeight;
        // The eye check keeps eyes-only samples for training, but folds are formed only from dots
        // that also have head-pose samples.
        var usable = eyes ? CalibrationSamples : CalibrationSamples.Where(s => !s.IsEyesOnly).ToList();

        var errors = new List<double>();
        var spreads = new List<double>();
        foreach (var held in CalibrationSamples.Where(s => !s.IsEyesOnly).GroupBy(s => s.Key))   // one fold per distinct dot
        {
            var target = held.First().Target;
            // The whole dot is held out, not just one sample, so its neighbours' pulses cannot
            // leak its answer into the fit.
            var rest = usable.Where(s => s.Key != held.Key).ToList();
            var pts = rest.Select(s => (F: s.Pose.GazeFeatures(r, eyes), T: s.Target)).Where(x => x.F is not null).ToList();
            var model = GazeModel.Fit(pts.Select(x => x.F!).ToList(), pts.Select(x => x.T).ToList(), 0.02);
            if (model is null) continue;

            var guesses = held.Select(s => s.Pose.GazeFeatures(r, eyes)).Where(f => f is not null)
                .Select(f => model.Predict(f!)).ToList();
            if (guesses.Count == 0) continue;

            errors.AddRange(guesses.Select(p => PointD.Distance(p, target)));    // how far off
            // Spread is measured from the per-axis median of the guesses, so one wild guess skews
            // it less than a mean would.
            double midX = Median(guesses.Select(p => p.X)), midY = Median(guesses.Select(p => p.Y));
            spreads.AddRange(guesses.Select(p => PointD.Distance(p, new(midX, midY))));   // how steady
        }
        // Null means no fold could be both fitted and predicted, not that the error was zero.
        return errors.Count == 0 ? null : (errors.Average(), spreads.Average());
    }

    // ------------------------------------------------- head & posture shift ---

    /// <summary>Record how the head was sitting while a confirmed click told us where the eyes were pointing.</summary>
    public void AddHeadOffset(Pose pose, PointD target)
    {
        var p = pose.Normalized(ReferenceFaceHeight);
        var e = ExpectedHead(target);
        var o = new HeadOffset(p.Yaw - e.Yaw, p.Pitch - e.Pitch, pose.FaceX, pose.FaceY);
        // Offsets of 25° yaw or 20° pitch or more are dropped before they can enter the history.
        if (Math.Abs(o.Yaw) >= 25 || Math.Abs(o.Pitch) >= 20) return; // a looking-away click is not calibration data
        HeadOffsets.Add(o);
        if (HeadOffsets.Count > MaxHeadOffsets)
            HeadOffsets.RemoveRange(0, HeadOffsets.Count - MaxHeadOffsets);
    }

    /// <summary>The calibration dots, moved to match where the head is seated now.</summary>
    public IReadOnlyList<CalPoint> AdjustedDots(Pose pose, double scale = 1)
    {
        var s = Shift(pose);
        // With no shift the stored list itself is returned instead of a copy.
        if (s.Yaw == 0 && s.Pitch == 0) return Dots;
        return [.. Dots.Select(d => new CalPoint(d.Yaw + scale * s.Yaw, d.Pitch + scale * s.Pitch))];
    }

    private (double X, double Y) ReferenceFace
    {
        get
        {
            // 0.5 (the frame's middle) stands in when there are no samples.
            double Median(IEnumerable<double> v) { var a = v.Order().ToArray(); return a.Length == 0 ? 0.5 : a[a.Length / 2]; }
            return (Median(CalibrationSamples.Select(s => s.FaceX)), Median(CalibrationSamples.Select(s => s.FaceY)));
        }
    }

    /// <summary>The offset to add to where the head is pointing, in the model's own coordinates.</summary>
    public CalPoint Shift(Pose pose)
    {
        var offsets = Inliers(HeadOffsets);
        // With fewer than 3 inlier offsets there is nothing to learn from, and the dots stay where
        // they were calibrated.
        if (offsets.Count < 3) return new(0, 0);

        // A small sample is damped toward no shift: 3 inliers give 3/7 ≈ 43%, 4 give 50% and 30
        // give 30/34 ≈ 88%.
        double trust = (double)offsets.Count / (offsets.Count + 4);   // 50% at 4 points, 88% at 30
        var face = ReferenceFace;
        // two dimensions: where the head was aimed, and where it was seated in the frame
        double dx = ShiftAlong(offsets.Select(o => (o.Yaw, o.FaceX)).ToList(), pose.FaceX, face.X);
        double dy = ShiftAlong(offsets.Select(o => (o.Pitch, o.FaceY)).ToList(), pose.FaceY, face.Y);
        return new(trust * dx, trust * dy);
    }

    /// <summary>Where the head pointed for a target: the dots' median head pose, weighted by closeness to the target.</summary>
    private CalPoint ExpectedHead(PointD target)
    {
        double r = ReferenceFaceHeight;
        double yaw = 0, pitch = 0, weight = 0;
        foreach (var dot in CalibrationSamples.Where(s => !s.IsEyesOnly).GroupBy(s => s.Key))
        {
            var t = dot.First().Target;
            var poses = dot.Select(s => s.Pose.Normalized(r)).ToList();
            double d2 = (t.X - target.X) * (t.X - target.X) + (t.Y - target.Y) * (t.Y - target.Y);
            // Inverse squared distance makes the nearest dot dominate. The 0.001 keeps a target
            // sitting exactly on a dot finite, giving that dot a weight of 1000.
            double w = 1 / (d2 + 0.001);
            var yaws = poses.Select(p => p.Yaw).Order().ToArray();
            var pitches = poses.Select(p => p.Pitch).Order().ToArray();
            yaw += w * yaws[yaws.Length / 2];
            pitch += w * pitches[pitches.Length / 2];
            weight += w;
        }
        // With no head-pose samples there is nothing to weight, so the centre dot stands in.
        return weight > 0 ? new(yaw / weight, pitch / weight) : Center;
    }

    /// <summary>Drop offsets far from the median: clicks that were off-target or missed.</summary>
    private static List<HeadOffset> Inliers(List<HeadOffset> offsets)
    {
        double Median(IEnumerable<double> v) { var a = v.Order().ToArray(); return a[a.Length / 2]; }

        // With fewer than 5 offsets a median cut is too noisy, so all of them are kept as they
        // are.
        if (offsets.Count < 5) return offsets;
        double my = Median(offsets.Select(o => o.Yaw)), mp = Median(offsets.Select(o => o.Pitch));
        // The 1-degree floor stops a tight cluster (deviation near 0) from rejecting every offset
        // that differs at all.
        double ly = Math.Max(1, 3 * Median(offsets.Select(o => Math.Abs(o.Yaw - my)))),   // three median deviations, at least 1 degree
               lp = Math.Max(1, 3 * Median(offsets.Select(o => Math.Abs(o.Pitch - mp))));
        return offsets.Where(o => Math.Abs(o.Yaw - my) <= ly && Math.Abs(o.Pitch - mp) <= lp).ToList();
    }

    private static double ShiftAlong(List<(double Move, double Seat)> points, double face, double reference)
    {
        double n = points.Count, me = points.Sum(p => p.Seat) / n, mm = points.Sum(p => p.Move) / n;
        double num = 0, den = 0;
        foreach (var p in points) { num += (p.Seat - me) * (p.Move - mm); den += (p.Seat - me) * (p.Seat - me); }
        // The slope is only trusted from 8 offsets on, and the 0.0005·n ridge keeps it finite when
        // every offset was seated at the same spot (den is 0). Below 8 the shift is just the mean
        // offset.
        double slope = points.Count >= 8 ? num / (den + 0.0005 * n) : 0;
        // The two slope terms add up to slope·(face − me), the mean offset moved along the fitted
        // line to the current seat. The reference seat cancels out.
        return mm + slope * (reference - me) + slope * (face - reference);
    }

    // ------------------------------------------------------------ estimation ---

    /// <summary>Where the user is looking, for a debug readout. Not clamped to the screen.</summary>
    public PointD? UnclampedEyeEstimate(Pose pose) => EyeModel is { } m && pose.GazeFeatures(ReferenceFaceHeight, eyes: true) is { } f ? m.Predict(f) : null;

    /// <summary>Where the user is looking, in 0..1 on the calibrated screen. The eyes while they are visible, the head otherwise.</summary>
    public PointD? Estimate(Pose pose)
    {
        PointD p;
        if (EyeModel is { } eye && pose.GazeFeatures(ReferenceFaceHeight, eyes: true) is { } full) p = eye.Predict(full);
        else if (Head is { } head && pose.GazeFeatures(ReferenceFaceHeight, eyes: false) is { } hf) p = head.Predict(hf);
        else return null;
        // Only the final estimate is clamped. UnclampedEyeEstimate shows the raw value for
        // debugging.
        return new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));
    }
}
