/*
 * Holds an immutable value of head yaw and pitch with face X and Y.
 */
namespace GlanceSwitch.Core.Gaze;

public readonly record struct HeadOffset(double Yaw, double Pitch, double FaceX, double FaceY);
