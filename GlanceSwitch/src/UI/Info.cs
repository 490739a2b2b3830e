/*
 * Holds the main window's explanatory texts as string constants, one per setting, live readout or
 * settings section, so the wording is kept in one place. The texts describe behaviour in the
 * user's terms, so a change to what a setting does means updating the matching constant here as
 * well.
 */
namespace GlanceSwitch.UI;

/// <summary>
/// The main window's explanations, kept together. They say what a thing does, not that it "helps".
/// </summary>
internal static class Info
{
    /// <summary>
    /// Describes the delay before focus moves to another screen; WithinDwell is the same-screen
    /// counterpart, so the two texts should keep saying screen versus window or pane.
    /// </summary>
    public const string Dwell =
        "How long you must keep facing another screen before focus moves there. Lower is faster; higher ignores quick glances.";

    /// <summary>
    /// Defines the percentage across the gap between the facing edges of the nearest calibration
    /// dots on neighbouring screens, so 50% puts the boundary at the midpoint of that gap.
    /// </summary>
    public const string SwitchPoint =
        "Where the boundary between two screens sits. 50% is halfway across the gap between the nearest calibration dots of each screen (their facing edges). Lower switches with less head movement; higher needs a bigger turn and avoids switches when you look at the edge of a screen.";

    public const string Within =
        "Also move focus to the window you're looking at on the same screen, and to split panes in terminals and code editors (Windows Terminal, VS Code, Cursor, Visual Studio, JetBrains…). Only windows side by side switch — snapped or tiled. Windows stacked on top of each other stay as they are, so a glance never buries the one you're using. Uses the dot-by-dot calibration, head direction and eye position.";

    public const string WithinDwell =
        "How long you must keep looking at another window or pane on the same screen before it gets focus.";

    /// <summary>
    /// Refers to "the typing pause below", so it assumes the TypingGrace text is shown underneath
    /// it; moving either one breaks that reference.
    /// </summary>
    public const string Typing =
        "While you type, focus stays on the window or pane you're typing in, so glancing at another pane to read doesn't steal your keystrokes. Switching screens waits too; focus follows your eyes again once the typing pause below has passed.";

    /// <summary>
    /// ScreensSection and WithinSection introduce whole groups of settings, unlike the per-setting
    /// texts around them.
    /// </summary>
    public const string ScreensSection =
        "With more than one display, Glance Switch notices which screen your head is turned toward and moves focus to it, choosing the window you're looking at there.";

    public const string WithinSection =
        "On the screen you're already facing, Glance Switch can also move focus between side-by-side windows, and between split panes in terminals and code editors, by following where your eyes land.";

    public const string TypingGrace =
        "How long switching stays paused after your last keystroke, both between screens and within a screen. Longer covers pauses to think mid-sentence; shorter lets focus follow your eyes sooner.";

    /// <summary>
    /// The final sentence gives the reason this behaviour can be turned off: the click can also
    /// move the text cursor in code editors.
    /// </summary>
    public const string Click =
        "Some terminals and editors don't let other apps focus a split pane directly. When that happens, Glance Switch clicks the middle of the pane you're looking at. It never clicks in other apps. In code editors that click also moves the text cursor; turn this off if that bothers you.";

    public const string Learn =
        "Every click on the screen you're facing is used as an extra calibration point (you look where you click). Accuracy keeps improving and adapts when you sit closer, farther or off to one side. Recalibrating clears what was learned.";

    public const string Dot =
        "Show a dot where Glance Switch thinks you're looking. It's a rough guide, not a precise pointer: a webcam can tell which screen and roughly which area you're looking at, so the dot can sit a few centimetres off and wobble. Useful to check calibration; turn it off for daily use.";

    /// <summary>
    /// Tells users which modifiers are required and that Esc cancels, so a change to the accepted
    /// keys needs this sentence changed too.
    /// </summary>
    public const string HotKey =
        "System-wide shortcut to pause or resume tracking. Click and type a new combination (must include Ctrl, Alt or Win). Esc cancels.";

    /// <summary>
    /// Says each camera keeps its own calibration, which ties this text to Screens below: after
    /// switching cameras, the new one needs calibrating once.
    /// </summary>
    public const string Camera =
        "Which camera to use. Automatic prefers a connected external camera and falls back to the built-in one, switching live as cameras are plugged in or removed. Pick a specific camera if the automatic choice doesn't face you directly. Each camera keeps its own calibration, so a new one needs calibrating once.";

    public const string Live =
        "What the camera sees right now: head turn left/right (yaw), up/down (pitch), and the screen you're facing.";

    public const string Screens =
        "Calibration stores where each screen is relative to your head and eyes. Moving closer or farther is compensated automatically; recalibrate if you move your laptop or monitors.";

    public const string Login =
        "Start Glance Switch automatically when you sign in to Windows.";
}
