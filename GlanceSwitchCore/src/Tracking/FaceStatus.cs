/*
 * Three mutually exclusive outcomes a face check can report: found, none, or too small.
 */
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Core.Tracking;

public enum FaceStatus
{
    Found,
    NoFace,
    TooSmall,
}
