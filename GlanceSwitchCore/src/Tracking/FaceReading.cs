namespace GlanceSwitch.Core.Tracking;

/// <summary>Where the iris sits, as a fraction of the face crop.</summary>
/// <param name="X">Horizontal, 0 (the image's left) to 1 (the image's right).</param>
/// <param name="Y">Vertical, 0 (the image's top) to 1 (the image's bottom).</param>
/// <param name="Openness">The eye's openness.</param>
public readonly record struct EyeReading(double X, double Y, double Openness);

/// <summary>
/// A reading of one face: the head's two angles and where the eyes point,
/// plus the face box's size and position within the image.
/// </summary>
/// <param name="Eyes">The eyes, null when they could not be taken.</param>
/// <param name="FaceHeight">The face's height as fraction of the image's height.</param>
/// <param name="FaceX">Where the face's centre lands across the image, 0 (left) to 1 (right).</param>
/// <param name="FaceY">Where the face's centre lands down the image, 0 (top) to 1 (bottom).</param>
/// <param name="FaceWidth">The face's width as fraction of the image's width.</param>
public sealed record FaceReading(
    double Yaw,
    double Pitch,
    EyeReading? Eyes,
    double FaceHeight,
    double FaceX,
    double FaceY,
    double FaceWidth
);
