namespace GlanceSwitch.Camera;

/// <summary>Why the camera could not be opened, if it could not.</summary>
internal enum CameraProblem
{
    /// <summary>
    /// The camera opened, so there is nothing to report.
    /// </summary>
    None,
    /// <summary>Settings → Privacy → Camera → access is off for desktop apps ("Let desktop apps access your camera").</summary>
    AccessDenied,
    /// <summary>No camera is present — plug one in or pick Automatic.</summary>
    NotFound,
    /// <summary>Another application (Teams, browser tab…) already has the camera.</summary>
    InUse,
    /// <summary>The camera is there but is not delivering video.</summary>
    NoVideo,
    /// <summary>
    /// Catch-all for a failure that matches none of the specific causes above.
    /// </summary>
    Failed,
}
