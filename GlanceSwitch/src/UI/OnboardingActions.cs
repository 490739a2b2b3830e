namespace GlanceSwitch.UI;

/// <summary>What the first-run wizard asks of the app: start calibrating, a step was shown, the
/// wizard is finished.</summary>
internal sealed record OnboardingActions(Action Calibrate, Action StepChanged, Action Finish);
