namespace GlanceSwitch.Services;

/// <summary>What a notification button can ask the app to do (deep-links from the toast).</summary>
internal enum NotificationAction
{
    /// <summary>Open calibration, ready to record a new capture.</summary>
    Recalibrate,
    /// <summary>Open calibration with the recapture prompt for a screen that is missing.</summary>
    CalibrateMissing,
    /// <summary>Install the downloaded update by restarting.</summary>
    RestartToUpdate,
    /// <summary>Open the settings window.</summary>
    OpenSettings,
}
