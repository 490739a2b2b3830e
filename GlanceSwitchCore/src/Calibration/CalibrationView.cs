using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Core.Calibration;

/// <summary>One render frame of the calibration overlay.</summary>
public sealed record CalibrationView(
    string Step,
    bool EyeIcon,
    string Title,
    string Subtitle,
    double? Progress,
    PointD? Dot,
    bool Sampling);
