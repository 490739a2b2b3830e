namespace GlanceSwitch.UI;

internal sealed partial class OnboardingWindow
{
    /// <summary>On each pose update of the try-it page: which screen is faced, or that no face is
    /// seen, and the map redrawn with the faced screen and the gaze dot.</summary>
    private void UpdateTryIt()
    {
        if (_facingIcon is null || _facingText is null) return;
        var facing = _state.Displays.FirstOrDefault(d => d.Id == _state.FacingId);
        var seen = _state.FaceDetected && _state.Pose is not null;
        _facingIcon.Text = seen ? "\uE7B3" : "\uE7BA";
        _facingIcon.Foreground = seen ? Kit.Brush("Accent") : Kit.Brush("Warning");
        _facingText.Text = !seen ? "No face seen — look toward the camera"
            : facing is null ? "Looking for the screen you're facing…"
            : "You're facing " + facing.Name;
        _map?.Redraw();
    }
}
