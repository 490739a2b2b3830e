namespace GlanceSwitch.Camera;

/// <summary>A camera as the picker lists it: External is a plugged-in one rather than the panel's
/// own, Virtual a software camera (OBS and the like).</summary>
internal sealed record CameraInfo(string Id, string Name, bool External, bool Virtual);
