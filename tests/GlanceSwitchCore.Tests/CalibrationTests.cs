using GlanceSwitch.Core.Calibration;
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitchCore.Tests;

public class CalibrationTests
{
    private static readonly Display Left = Sim.Screen("left", 0), Right = Sim.Screen("right", 1920);

    private static Sim TwoScreens(double left = -20, double right = 20)
    {
        var sim = new Sim();
        sim.Yaw["left"] = left;
        sim.Yaw["right"] = right;
        return sim;
    }

    [Fact]
    public void A_session_over_two_screens_ends_in_a_calibration_for_each()
    {
        var sim = TwoScreens();
        var views = new List<string>();
        var result = sim.Calibrate(new CalibrationSession([Right, Left], [Left, Right]), views: views);

        Assert.NotNull(result);
        Assert.Equal(["left", "right"], result.Keys.Order());
        var left = result["left"];
        // Nine base dots plus the edge spots toward the neighbour, centre first.
        Assert.Equal(CalibrationSession.Targets(Left, [Left, Right]).Length, left.Dots.Count);
        Assert.True(left.Dots.Count > 9);
        Assert.Equal(-20, left.Center.Yaw * 10 / 7, 0);
        Assert.Equal(Left.Bounds, left.Bounds);
        // The eyes-only round ran and its samples are kept, marked.
        Assert.Contains("Eyes only — don't move your head", views);
        Assert.Equal(CalibrationSession.EyeTargets.Length, left.CalibrationSamples.Where(s => s.EyesOnly == true).Select(s => s.Target).Distinct().Count());

        // The calibration maps a pose back to where the person looked.
        var estimate = left.Estimate(sim.Look(Left, new PointD(0.3, 0.7), noise: 0));
        Assert.NotNull(estimate);
        Assert.Equal(0.3, estimate.Value.X, 0.05);
        Assert.Equal(0.7, estimate.Value.Y, 0.05);
        var (error, spread) = left.SelfCheck(eyes: true)!.Value;
        Assert.True(error < 0.1 && spread < 0.1, $"error {error} spread {spread}");
        Assert.NotNull(left.EyesHelp);
    }

    [Fact]
    public void Too_few_samples_stop_the_round_until_it_is_begun_again()
    {
        var sim = TwoScreens();
        var views = new List<string>();
        // No face for the first three seconds: the first dot gets no samples.
        var result = sim.Calibrate(new CalibrationSession([Left], [Left]), (i, p) => i < 45 ? null : p, views);
        Assert.Contains("Couldn't see your face", views);
        Assert.NotNull(result);

        views.Clear();
        sim.Calibrate(new CalibrationSession([Left], [Left]), (i, p) => i < 45 ? null : p, views, tooSmall: true);
        Assert.Contains("Your face is too small in the camera", views);
    }

    [Fact]
    public void Screens_that_look_the_same_start_the_session_again()
    {
        var sim = TwoScreens(-1, 1);
        var views = new List<string>();
        var session = new CalibrationSession([Left, Right], [Left, Right]);
        // Once the warning shows, the person turns properly toward each screen.
        session.Changed += v => { if (v.Title.StartsWith("Those screens")) { sim.Yaw["left"] = -20; sim.Yaw["right"] = 20; } };
        var result = sim.Calibrate(session, views: views);

        Assert.Contains("Those screens looked the same to the camera", views);
        Assert.NotNull(result);
        Assert.True(result["right"].Center.Yaw - result["left"].Center.Yaw > 20);
    }

    [Fact]
    public void Cancelling_finishes_with_no_result_once()
    {
        var session = new CalibrationSession([Left], [Left]);
        var results = new List<Dictionary<string, GlanceSwitch.Core.Gaze.ScreenCalibration>?>();
        session.Finished += results.Add;
        session.Start();
        session.Cancel();
        session.Escape();
        Assert.Equal([null], results);
        Assert.False(session.IsRunning);
    }
}
