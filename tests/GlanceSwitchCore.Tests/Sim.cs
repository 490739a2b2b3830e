using GlanceSwitch.Core.Calibration;
using GlanceSwitch.Core.Gaze;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitchCore.Tests;

/// <summary>
/// A simulated person at the desk: each display sits at its own head yaw, gaze is head plus eyes,
/// and the head follows a new target over a few frames, as a person's does.
/// </summary>
internal sealed class Sim
{
    public const double Fps = 15;

    /// <summary>Head yaw, in degrees, of each display's centre.</summary>
    public Dictionary<string, double> Yaw { get; } = new();
    private readonly Random _random = new(7);

    /// <summary>Where the gaze falls, in degrees, for a point on a display.</summary>
    public (double Yaw, double Pitch) Gaze(Display d, PointD at) => (Yaw[d.Id] + (at.X - 0.5) * 24, (0.5 - at.Y) * 14);

    /// <summary>The pose while looking at a point: the head turns most of the way, the eyes the rest.</summary>
    public Pose Look(Display d, PointD at, bool eyesOnly = false, double noise = 0.2)
    {
        var (gy, gp) = Gaze(d, at);
        double headYaw = eyesOnly ? Yaw[d.Id] : 0.7 * gy, headPitch = eyesOnly ? 0 : 0.7 * gp;
        return new Pose(headYaw + Noise(noise), headPitch + Noise(noise),
            (gy - headYaw) * 0.01 + Noise(noise * 0.002), (gp - headPitch) * 0.01 + Noise(noise * 0.002), 0.3, 0.3, 0.5, 0.5);
    }

    private double Noise(double size) => (_random.NextDouble() - 0.5) * 2 * size;

    public static Display Screen(string id, double x) => new(id, id.ToUpperInvariant(), new RectD(x, 0, 1920, 1080), 1, false);

    /// <summary>
    /// Runs a calibration session to its end as the app does: Space (Begin) whenever the session
    /// waits for it, a frame every 1/15 s following the dot. <paramref name="frame"/> may replace a
    /// frame's pose (null: no face); <paramref name="views"/> collects every title shown.
    /// </summary>
    public Dictionary<string, ScreenCalibration>? Calibrate(CalibrationSession session,
        Func<int, Pose?, Pose?>? frame = null, List<string>? views = null, bool tooSmall = false)
    {
        Dictionary<string, ScreenCalibration>? result = null;
        var finished = false;
        session.Finished += r => { result = r; finished = true; };
        if (views != null) session.Changed += v => { if (views.LastOrDefault() != v.Title) views.Add(v.Title); };
        session.Start();
        var pose = new Pose(0, 0, 0, 0, 0.3, 0.3, 0.5, 0.5);
        for (int i = 0; !finished && i < 20000; i++)
        {
            var view = session.View;
            if (view.Progress is null) session.Begin();
            var eyesOnly = session.View.EyeIcon;
            var target = Look(session.CurrentDisplay, session.View.Dot ?? new PointD(0.5, 0.5), eyesOnly);
            // The head eases toward the dot, half the remaining way each frame.
            pose = pose with
            {
                Yaw = pose.Yaw + (target.Yaw - pose.Yaw) * 0.5, Pitch = pose.Pitch + (target.Pitch - pose.Pitch) * 0.5,
                EyeX = pose.EyeX + (target.EyeX - pose.EyeX) * 0.5, EyeY = pose.EyeY + (target.EyeY - pose.EyeY) * 0.5,
            };
            var given = frame is null ? pose : frame(i, pose);
            session.Add(given, i / Fps, tooSmall && given is null);
        }
        Assert.True(finished);
        return result;
    }
}
