using GlanceSwitch.Core.Calibration;
using GlanceSwitch.Core.Engine;
using GlanceSwitch.Core.Gaze;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitchCore.Tests;

public class GazeTests
{
    internal static readonly Display Left = Sim.Screen("left", 0), Right = Sim.Screen("right", 1920);
    private static Dictionary<string, ScreenCalibration>? _calibrated;

    /// <summary>Two screens side by side, calibrated by a full session.</summary>
    internal static (Sim Sim, Dictionary<string, ScreenCalibration> Calibration) TwoScreens()
    {
        var sim = new Sim();
        sim.Yaw["left"] = -20;
        sim.Yaw["right"] = 20;
        // Each caller gets its own copy, since learning from clicks changes a calibration.
        _calibrated ??= sim.Calibrate(new CalibrationSession([Left, Right], [Left, Right]))!;
        var copy = System.Text.Json.JsonSerializer.Serialize(_calibrated);
        return (sim, System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, ScreenCalibration>>(copy)!);
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<CalPoint>> Screens(Dictionary<string, ScreenCalibration> c) =>
        c.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<CalPoint>)kv.Value.Dots);

    /// <summary>Feeds the classifier a pose per frame for a span of time, returning every switch it reports.</summary>
    private static List<string> Hold(GazeClassifier classifier, Func<Pose> pose, Dictionary<string, ScreenCalibration> c,
        ref double now, double seconds)
    {
        var switches = new List<string>();
        for (var end = now + seconds; now < end; now += 1 / Sim.Fps)
            if (classifier.Update(pose(), Screens(c), 0.3, 0.5, now) is { } to) switches.Add(to);
        return switches;
    }

    [Fact]
    public void Turning_to_the_other_screen_switches_after_the_dwell_and_a_glance_does_not()
    {
        var (sim, c) = TwoScreens();
        var classifier = new GazeClassifier();
        double now = 0;
        var left = () => sim.Look(Left, new PointD(0.5, 0.5));
        var right = () => sim.Look(Right, new PointD(0.5, 0.5));

        // The first pose only adopts the screen it is nearest to.
        Assert.Empty(Hold(classifier, left, c, ref now, 1));
        Assert.Equal("left", classifier.Current);
        // A glance shorter than the dwell.
        Assert.Empty(Hold(classifier, right, c, ref now, 0.2));
        Assert.Empty(Hold(classifier, left, c, ref now, 1));
        Assert.Equal("left", classifier.Current);

        var start = now;
        var switches = new List<string>();
        for (; now < start + 2; now += 1 / Sim.Fps)
            if (classifier.Update(right(), Screens(c), 0.3, 0.5, now) is { } to) { switches.Add(to); Assert.True(now - start >= 0.3); }
        Assert.Equal(["right"], switches);
        Assert.Equal("right", classifier.Current);

        // Looking at the far edge of the current screen stays put.
        Assert.Empty(Hold(classifier, () => sim.Look(Right, new PointD(0.9, 0.5)), c, ref now, 1));
        // HoldOff keeps a candidate from building while it is called.
        for (var end = now + 1; now < end; now += 1 / Sim.Fps)
        {
            classifier.HoldOff();
            Assert.Null(classifier.Update(left(), Screens(c), 0.3, 0.5, now));
            classifier.HoldOff();
        }
        Assert.Equal(["left"], Hold(classifier, left, c, ref now, 1));
    }

    [Fact]
    public void One_screen_or_a_pose_far_from_every_dot_never_switches()
    {
        var (sim, c) = TwoScreens();
        var classifier = new GazeClassifier();
        var one = new Dictionary<string, IReadOnlyList<CalPoint>> { ["left"] = c["left"].Dots };
        for (double t = 0; t < 2; t += 0.1)
            Assert.Null(classifier.Update(sim.Look(Right, new PointD(0.5, 0.5)), one, 0.3, 0.5, t));
        classifier.Reset("left");
        for (double t = 2; t < 4; t += 0.1)
            Assert.Null(classifier.Update(new Pose(90, 0), Screens(c), 0.3, 0.5, t));
        Assert.Equal("left", classifier.Current);
    }

    [Fact]
    public void Drift_is_reported_once_and_clears_when_clicks_match_again()
    {
        var drift = new DriftMonitor();
        Assert.Equal([false, false, false, true, false, false], Enumerable.Range(0, 6).Select(_ => drift.Record("d", true)));
        Assert.False(drift.ChecksOut("d"));
        drift.Record("d", false);
        Assert.False(drift.ChecksOut("d"));
        for (var i = 0; i < 3; i++) drift.Record("d", false);
        Assert.True(drift.ChecksOut("d"));
        // Checked out, so a new run of misses reports again.
        Assert.Contains(true, Enumerable.Range(0, 6).Select(_ => drift.Record("d", true)).ToList());
        // Displays are kept apart, and one matching click is not enough.
        drift.Record("e", false);
        Assert.False(drift.ChecksOut("e"));
    }

    [Fact]
    public void The_smoother_damps_jitter_skips_a_blink_and_restarts_after_a_lost_face()
    {
        var smoother = new PoseSmoother();
        FaceReading Reading(double yaw, double open = 0.3) => new(yaw, 2, new EyeReading(0.05, -0.02, open), 0.3, 0.5, 0.5, 0.25);
        var outputs = new List<double>();
        for (var i = 0; i < 30; i++)
            outputs.Add(smoother.Add(Reading(i % 2 == 0 ? 12 : 8), i / Sim.Fps)!.Value.Yaw);
        // Input swings by 4 degrees frame to frame; the output barely moves.
        Assert.True(outputs.Skip(20).Max() - outputs.Skip(20).Min() < 1.5);

        var blink = smoother.Add(Reading(10, open: 0.08), 30 / Sim.Fps)!.Value;
        Assert.Null(blink.EyeX);
        Assert.Null(blink.EyeOpen);
        var open = smoother.Add(Reading(10), 31 / Sim.Fps)!.Value;
        Assert.NotNull(open.EyeX);

        Assert.Null(smoother.Add(null, 32 / Sim.Fps));
        Assert.EndsWith("noface", GlanceSwitch.Core.Diagnostics.TrackingLog.Recent().Last(l => l.EndsWith("noface")));
        // After a gap the filters start again from the first new reading, with no drag from before.
        Assert.Equal(40, smoother.Add(Reading(40), 2)!.Value.Yaw);
    }
}
