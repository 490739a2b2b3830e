using GlanceSwitch.Camera;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Tracking;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GlanceSwitch.UI;

/// <summary>Live state the UI reflects, on the UI thread.</summary>
internal sealed class AppState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only when the value actually changes, so setting the same value again
    /// does not refresh the UI.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private Pose? _pose;
    public Pose? Pose { get => _pose; set => Set(ref _pose, value); }

    private string? _gazeDisplay;
    public string? GazeDisplay { get => _gazeDisplay; set => Set(ref _gazeDisplay, value); }

    private string? _facingId;
    public string? FacingId { get => _facingId; set => Set(ref _facingId, value); }

    private PointD? _gazePoint;
    public PointD? GazePoint { get => _gazePoint; set => Set(ref _gazePoint, value); }

    /// <summary>
    /// Lists are compared by reference, so a new list with the same items still raises a change
    /// while an edit inside the same list does not.
    /// </summary>
    public IReadOnlyList<Display> Displays { get; set => Set(ref field, value); } = [];

    public string StatusText { get; set => Set(ref field, value); } = "";

    /// <summary>Plain-English reason the camera isn't working, or null.</summary>
    public string? CameraError { get; set => Set(ref field, value); }

    /// <summary>An actual call came back as access denied, as opposed to the OS
    /// privacy switch being off. Lets the window offer "fix it" in both cases.</summary>
    public bool CameraDenied { get; set => Set(ref field, value); }

    /// <summary>Connected displays calibrated for a different arrangement.</summary>
    public IReadOnlyList<string> DriftedDisplays { get; set => Set(ref field, value); } = [];

    /// <summary>True once anything calibrated for the camera setup the displays are
    /// now in. The banner and setup-check row stay up after everything is redone,
    /// so that "it noticed" is visible when the notification has already gone.</summary>
    public bool LayoutChanged { get; set => Set(ref field, value); }

    public IReadOnlyList<CameraInfo> Cameras { get; set => Set(ref field, value); } = [];

    public bool FaceDetected { get; set => Set(ref field, value); }

    /// <summary>The shortcut named more than one key. Set even when something else
    /// tried first and lost, because that hides the reason — what the person asked
    /// for is not what is running, and every check that hints at the key passes.</summary>
    public string? HotKeyProblem { get; set => Set(ref field, value); }

    /// <summary>A focused window is refusing us, typically one kept topmost.</summary>
    public bool FocusBlocked { get; set => Set(ref field, value); }
}
