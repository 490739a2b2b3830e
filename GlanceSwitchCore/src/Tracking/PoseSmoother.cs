using GlanceSwitch.Core.Diagnostics;

namespace GlanceSwitch.Core.Tracking;

/// <summary>
/// 1-Euro filter: jitter damping that does not add lag at fast motion.
/// Low cutoff when slow (suppresses noise), high cutoff when fast (follows the eyes).
/// </summary>
public sealed class OneEuroFilter
{
    private double? _value;
    private double _derivative;
    private double? _lastTime;

    public OneEuroFilter(double minCutoff, double beta)
    {
        MinCutoff = minCutoff;
        Beta = beta;
        DerivativeCutoff = 1.0;
    }

    public double MinCutoff { get; set; }
    public double Beta { get; set; }
    public double DerivativeCutoff { get; set; }

    public void Reset()
    {
        _value = null;
        _derivative = 0;
        _lastTime = null;
    }

    public double Filter(double x, double time)
    {
        // The first sample, and any sample whose time does not move forward, passes through
        // unchanged and restarts from that point, so dt is never zero or negative.
        if (_value is not { } prev || _lastTime is not { } last || time <= last)
        {
            _value = x;
            _lastTime = time;
            return x;
        }

        double dt = time - last;
        double raw = (x - prev) / dt;
        // The speed estimate is smoothed on its own cutoff before it widens the main cutoff, so a
        // single noisy step does not open the filter.
        _derivative += Alpha(DerivativeCutoff, dt) * (raw - _derivative);
        // With MinCutoff 1 and Beta 0.5, a speed of 10 units per second gives a cutoff of 6.
        double cutoff = MinCutoff + Beta * Math.Abs(_derivative);
        double value = prev + Alpha(cutoff, dt) * (x - prev);
        _value = value;
        _lastTime = time;
        return value;
    }

    private static double Alpha(double cutoff, double dt)
    {
        // This is the smoothing factor of a first-order low-pass: at 60 samples per second and a
        // cutoff of 1, tau is about 0.159 and alpha is about 0.095.
        double tau = 1.0 / (2.0 * Math.PI * cutoff);
        // A cutoff of zero makes tau infinite and alpha zero, which holds the previous value.
        return 1.0 / (1.0 + tau / dt);
    }
}

/// <summary>
/// Head pose with the apparent eye and face position.
/// </summary>
public record struct Pose
{
    public double Yaw;
    public double Pitch;
    public double? EyeX;
    public double? EyeY;
    public double? EyeOpen;
    public double FaceHeight;
    public double FaceX;
    public double FaceY;

    /// <param name="eyeX">Apparent horizontal eye position, 0(left) to 1(right); null when unknown.</param>
    /// <param name="eyeY">Apparent vertical eye position, 0(top) to 1(bottom); null when unknown.</param>
    /// <param name="eyeOpen">Apparent eye openness; null when unknown.</param>
    /// <param name="faceHeight">Apparent face height as a fraction of the camera frame; 0.3 when unknown.</param>
    /// <param name="faceX">Face centre, horizontal, as a fraction of the frame; 0.5 when unknown.</param>
    /// <param name="faceY">Face centre, vertical, as a fraction of the frame, 0(top) to 1(bottom); 0.5 when unknown.</param>
    public Pose(
        double yaw,
        double pitch,
        double? eyeX = null,
        double? eyeY = null,
        double? eyeOpen = null,
        double faceHeight = 0.30,
        double faceX = 0.5,
        double faceY = 0.5)
    {
        Yaw = yaw;
        Pitch = pitch;
        EyeX = eyeX;
        EyeY = eyeY;
        EyeOpen = eyeOpen;
        FaceHeight = faceHeight;
        FaceX = faceX;
        FaceY = faceY;
    }
}

/// <summary>
/// Turns each frame's <see cref="FaceReading"/> into a smoothed <see cref="Pose"/>. Every value
/// runs through its own <see cref="OneEuroFilter"/>; the filters restart after a gap in frames,
/// and an eye openness far below the typical one (a blink) leaves that frame's eyes unread.
/// </summary>
public sealed class PoseSmoother
{
    /// <summary>Frames further apart than this start the filters again.</summary>
    private const double Gap = 0.5;

    /// <summary>An openness under this share of the typical one is a blink.</summary>
    private const double BlinkShare = 0.5;

    /// <summary>How quickly the typical openness follows the current one, per frame.</summary>
    private const double TypicalRate = 0.05;

    private readonly OneEuroFilter _yaw = new(1.0, 0.05), _pitch = new(1.0, 0.05);
    private readonly OneEuroFilter _eyeX = new(1.5, 1.0), _eyeY = new(1.5, 1.0), _eyeOpen = new(1.5, 1.0);
    private readonly OneEuroFilter _faceHeight = new(0.5, 0.5), _faceX = new(0.5, 0.5), _faceY = new(0.5, 0.5);
    private double? _lastTime;
    private double? _typicalOpenness;

    public void Reset()
    {
        foreach (var f in new[] { _yaw, _pitch, _eyeX, _eyeY, _eyeOpen, _faceHeight, _faceX, _faceY })
            f.Reset();
        _lastTime = null;
        _typicalOpenness = null;
    }

    /// <summary>One frame; a null reading means no face, and gives no pose.</summary>
    public Pose? Add(FaceReading? reading, double now)
    {
        if (reading is null)
        {
            TrackingLog.NoFace();
            return null;
        }
        if (_lastTime is { } last && now - last > Gap)
            Reset();
        _lastTime = now;

        double? openness = reading.Eyes?.Openness;
        bool blink = openness is { } o && _typicalOpenness is { } typical && o < typical * BlinkShare;
        if (openness is { } open)
            _typicalOpenness = _typicalOpenness is { } t ? t + TypicalRate * (open - t) : open;
        var eyes = blink ? null : reading.Eyes;

        var raw = new Pose(reading.Yaw, reading.Pitch, eyes?.X, eyes?.Y, eyes?.Openness,
            reading.FaceHeight, reading.FaceX, reading.FaceY);
        var filtered = new Pose(
            _yaw.Filter(raw.Yaw, now), _pitch.Filter(raw.Pitch, now),
            eyes is { } e ? _eyeX.Filter(e.X, now) : null,
            eyes is { } e2 ? _eyeY.Filter(e2.Y, now) : null,
            eyes is { } e3 ? _eyeOpen.Filter(e3.Openness, now) : null,
            _faceHeight.Filter(raw.FaceHeight, now), _faceX.Filter(raw.FaceX, now), _faceY.Filter(raw.FaceY, now));
        TrackingLog.Frame(raw, filtered, openness, _typicalOpenness);
        return filtered;
    }
}
