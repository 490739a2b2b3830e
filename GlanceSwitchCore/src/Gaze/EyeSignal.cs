namespace GlanceSwitch.Core.Gaze;

/// <summary>
/// Identifier of the model's output signal.
/// </summary>
public static class EyeSignal
{
    /// <summary>
    /// Must match the output name in the loaded model exactly.
    /// </summary>
    public const string Current = "win-iris1";
}
