namespace GlanceSwitch.UI;

/// <summary>Result colours for the readiness rows.</summary>
internal enum PillKind
{
    /// <summary>Tracking works: a camera is live with a complete, sound calibration.</summary>
    Good,
    /// <summary>Needs attention before tracking works.</summary>
    Attention,
    /// <summary>Informational.</summary>
    Neutral,
}

/// <summary>The main window's onboarding steps, in order.</summary>
internal enum OnboardingStep
{
    /// <summary>
    /// Declaration order is the onboarding sequence. Reordering or inserting members changes the
    /// order users see.
    /// </summary>
    Welcome,
    Camera,
    Calibration,
    Settings,
    TryIt,
    /// <summary>
    /// Done comes last and marks onboarding as finished.
    /// </summary>
    Done,
}
