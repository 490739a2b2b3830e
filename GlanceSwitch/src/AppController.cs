using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using GlanceSwitch.Camera;
using GlanceSwitch.Core.Calibration;
using GlanceSwitch.Core.Engine;
using GlanceSwitch.Core.Gaze;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Licensing;
using GlanceSwitch.Core.Settings;
using GlanceSwitch.Core.Tracking;
using GlanceSwitch.Platform;
using GlanceSwitch.Services;
using GlanceSwitch.UI;
using Microsoft.Win32;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace GlanceSwitch;

/// <summary>
/// Starts the app and joins its parts: the camera's poses go to calibration or to the gaze engine,
/// the engine's decisions to the focus driver and the windows' shared state, clicks to the drift
/// and learning checks, and the tray, hot key, notifications, updates and licence around them.
/// Every change of state happens on the UI thread; the camera's and the toasts' events are
/// marshalled there.
/// </summary>
internal sealed class AppController : IDisposable
{
    /// <summary>Environment settings: the licence server's address, and an MJPEG stream that
    /// stands in for a camera while debugging.</summary>
    private const string LicenseServerSetting = "GLANCESWITCH_LICENSE_SERVER", DebugCameraSetting = "GLANCESWITCH_DEBUG_CAMERA";

    private readonly AppSettings _settings;
    private readonly AppState _state = new();
    /// <summary>
    /// Captured when the controller is built, so it must be built on the UI thread; every
    /// BeginInvoke below posts to this dispatcher.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// One clock for frames and clicks, so the engine compares their times in the same seconds.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly FocusDriver _focus = new();
    private License _license = null!;
    private GazeEngine _engine = null!;
    private CameraService? _camera;
    private InputHooks? _input;
    private HotKey? _hotKey;
    private TrayIcon? _tray;
    private Notifier? _notifier;
    private Updater? _updater;
    private GazeDotWindow? _dot;
    private SettingsWindow? _settingsWindow;
    private OnboardingWindow? _onboarding;
    private LicenseWindow? _licenseWindow;
    private CalibrationSession? _calibration;
    private CalibrationWindow? _calibrationWindow;
    private bool _disposed;

    public AppController(AppSettings settings)
    {
        _settings = settings;
    }

    public void Start(bool autostart)
    {
        _state.Displays = DisplayService.All();
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        // An unset or empty variable leaves the client with no base address.
        if (Environment.GetEnvironmentVariable(LicenseServerSetting) is { Length: > 0 } server)
            _http.BaseAddress = new Uri(server);
        _license = new License(new CredentialStore(), _http, enforce: true, product: "PC");
        _license.PropertyChanged += (_, _) => UpdateStatus();
        // Validation runs in the background; its result reaches the tray through PropertyChanged.
        _ = _license.ValidateAsync();

        _input = new InputHooks();
        _input.Clicked += OnClick;
        _engine = new GazeEngine(_settings, _focus, _input);
        _focus.Refused += blocked => _state.FocusBlocked = blocked;

        _hotKey = new HotKey(_settings);
        _hotKey.Pressed += () => _settings.Enabled = !_settings.Enabled;
        _hotKey.ProblemChanged += problem => _state.HotKeyProblem = problem;
        // Seeds the state with the problem present now; the handler above covers later changes.
        _state.HotKeyProblem = _hotKey.Problem;

        _notifier = new Notifier();
        _notifier.Activated += action => _ui.BeginInvoke(() => OnNotification(action));
        _updater = new Updater();
        _updater.UpdateReady += version => _notifier.Show("update", "Update ready",
            $"Glance Switch {version} is downloaded. Restart to start using it.", "Restart", NotificationAction.RestartToUpdate);
        _tray = new TrayIcon(TrayItems);

        // Set before the first camera listing, which adds the debug camera only when this is
        // non-empty.
        CameraService.DebugUrl = Environment.GetEnvironmentVariable(DebugCameraSetting);
        _camera = new CameraService();
        _camera.Frame += (pose, tooSmall) => _ui.BeginInvoke(() => OnFrame(pose, tooSmall));
        _camera.Problem += (problem, message) => _ui.BeginInvoke(() => OnCameraProblem(problem, message));
        _camera.CamerasChanged += () => _ui.BeginInvoke(StartCamera);
        // Later restarts come from CamerasChanged and from changes to CameraId.
        StartCamera();

        _settings.PropertyChanged += OnSettingChanged;
        // StatusText is skipped because UpdateStatus writes it; reacting to it would call
        // UpdateStatus again from inside itself.
        _state.PropertyChanged += (_, e) => { if (e.PropertyName != nameof(AppState.StatusText)) UpdateStatus(); };
        CheckLayout();
        UpdateStatus();
        // Onboarding shows only on a manual launch, and only until it has been completed.
        if (!autostart && !_settings.OnboardingDone) ShowOnboarding();
        // ApplicationIdle holds the first update check until the UI has finished starting.
        _ui.BeginInvoke(async () => await _updater.CheckAsync(), DispatcherPriority.ApplicationIdle);
    }

    // ------------------------------------------------------------------ camera and frames

    /// <summary>Lists the cameras and (re)starts the chosen one; the camera service keeps a
    /// camera that is already running. Its id picks that camera's own calibrations.</summary>
    private async void StartCamera()
    {
        // The local copy is what the continuations after the awaits use.
        if (_camera is not { } camera) return;
        try
        {
            _state.Cameras = await CameraService.AvailableAsync();
            await camera.StartAsync(_settings.CameraId);
        }
        catch (Exception error)
        {
            // This is async void, so an exception not caught here would reach the dispatcher
            // unhandled.
            AppLog.Write("camera start failed: " + error);
            _state.CameraError = "The camera couldn't be started";
            return;
        }
        // Dispose can run during the awaits. No active id means nothing opened, and the camera's
        // Problem event has already said why.
        if (_disposed || camera.ActiveCameraId is not { } id) return;
        _settings.SetActiveCamera(id);
        // The engine starts afresh with the new camera's poses.
        _engine.Reset(null);
    }

    private void OnCameraProblem(CameraProblem problem, string? message)
    {
        // Any report other than AccessDenied clears the denied flag, including None after the
        // first frame.
        _state.CameraDenied = problem == CameraProblem.AccessDenied;
        _state.CameraError = problem switch
        {
            CameraProblem.None => null,
            CameraProblem.AccessDenied => "Camera access is off in Windows privacy settings",
            CameraProblem.NotFound => "No camera found — plug one in or pick Automatic",
            CameraProblem.InUse => "Another app is using the camera",
            CameraProblem.NoVideo => "The camera isn't sending video",
            _ => message ?? "The camera couldn't be opened",
        };
    }

    private void OnFrame(Pose? pose, bool faceTooSmall)
    {
        // Frames queued before Dispose still arrive here.
        if (_disposed) return;
        var now = _clock.Elapsed.TotalSeconds;
        _state.Pose = pose;
        _state.FaceDetected = pose is not null;
        // While calibrating, poses go only to the session; the gaze state keeps its last values
        // and focus does not move.
        if (_calibration is { IsRunning: true } session)
        {
            session.Add(pose, now, faceTooSmall);
            return;
        }
        // Focus moves only while tracking is on and the licence holds.
        var gaze = _settings.Enabled && _license.Status == LicenseStatus.Licensed
            ? _engine.Update(pose, _state.Displays, _settings.Calibration, now)
            : null;
        // A null gaze clears all three.
        _state.FacingId = gaze?.FacingId;
        _state.GazeDisplay = gaze?.FacingName;
        _state.GazePoint = gaze?.Point;
        if (_settings.ShowGazeDot && gaze?.Point is { } point)
        {
            // Created the first time the dot is needed.
            _dot ??= new GazeDotWindow();
            // Uses the scale of the display being faced, and 1 when that display is no longer
            // listed.
            _dot.ShowAt(point, _state.Displays.FirstOrDefault(d => d.Id == gaze.FacingId)?.Scale ?? 1);
        }
        else _dot?.Hide();
    }

    // ------------------------------------------------------------------ clicks and layout

    private void OnClick(PointD point)
    {
        var now = _clock.Elapsed.TotalSeconds;
        var displays = _state.Displays;
        var calibration = _settings.Calibration;
        // The engine is handed AcceptLayout so it can adopt a moved layout that clicks confirm.
        if (_engine.CheckDrift(point, now, displays, calibration, _state.LayoutChanged, AcceptLayout) is { } drifted
            && !_state.DriftedDisplays.Contains(drifted.Id))
        {
            // A new list is assigned rather than the old one changed, so the state's setter sees
            // the change.
            _state.DriftedDisplays = [.. _state.DriftedDisplays, drifted.Id];
            _notifier?.Show("drift-" + drifted.Id, $"Accuracy dropped on {drifted.Name}",
                "Your clicks there no longer match where Glance Switch thinks you're looking. Recalibrating fixes it.",
                "Recalibrate", NotificationAction.Recalibrate);
        }
        // What was learned is kept: storing the calibration again writes the settings file.
        if (_engine.LearnFromClick(point, now, displays, calibration)
            && Displays.Containing(point, displays) is { } clicked && calibration.TryGetValue(clicked.Id, out var learned))
            _settings.SetCalibration(clicked.Id, learned);
    }

    /// <summary>The calibrated displays whose bounds differ from those they were calibrated at.</summary>
    private List<(Display Display, ScreenCalibration Calibration)> Moved() =>
        [.. _state.Displays.Where(d => _settings.Calibration.GetValueOrDefault(d.Id)?.Bounds is { } bounds && bounds != d.Bounds)
            .Select(d => (d, _settings.Calibration[d.Id]))];

    private void CheckLayout() => _state.LayoutChanged = Moved().Count > 0;

    /// <summary>Clicks check out on the moved layout: the calibrations take the new bounds.</summary>
    private void AcceptLayout()
    {
        foreach (var (display, calibration) in Moved())
        {
            // The bounds are changed in place, then stored again so the settings file is written.
            calibration.Bounds = display.Bounds;
            _settings.SetCalibration(display.Id, calibration);
        }
    }

    /// <summary>
    /// SystemEvents raises this off the UI thread.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => _ui.BeginInvoke(() =>
    {
        if (_disposed) return;
        _state.Displays = DisplayService.All();
        _engine.Reset(null);
        CheckLayout();
        var missing = _state.Displays.Where(d => !_settings.Calibration.ContainsKey(d.Id)).ToList();
        // Only when some, not all, displays lack a calibration; with none calibrated the status
        // text already says so.
        if (missing.Count > 0 && missing.Count < _state.Displays.Count)
            _notifier?.Show("missing", "New screen found",
                $"{string.Join(", ", missing.Select(d => d.Name))} isn't calibrated yet. Calibrate it to include it.",
                "Calibrate", NotificationAction.CalibrateMissing);
    });

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.CameraId)) StartCamera();
        else if (e.PropertyName == nameof(AppSettings.Calibration)) CheckLayout();
        UpdateStatus();
    }

    // ------------------------------------------------------------------ calibration

    /// <summary>Calibrates every connected display, or only those not calibrated yet; the others' results are kept.</summary>
    private void Calibrate(bool missingOnly)
    {
        // Only one session at a time; a second request raises the running one.
        if (_calibration is { IsRunning: true })
        {
            _calibrationWindow?.Activate();
            return;
        }
        var all = _state.Displays;
        var stored = _settings.Calibration;
        var displays = all.Where(d => !missingOnly || !stored.ContainsKey(d.Id)).ToList();
        // Nothing to do, such as missingOnly with every display calibrated.
        if (displays.Count == 0) return;
        // Kept are the calibrations of connected displays that aren't being redone. Example: with
        // A, B and C connected, A and B stored, and missingOnly set, C is calibrated and A and B
        // are kept; a stored disconnected display is not passed.
        var keeping = stored.Where(kv => all.Any(d => d.Id == kv.Key) && displays.All(d => d.Id != kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        var session = new CalibrationSession(displays, all, keeping);
        var window = new CalibrationWindow(session);
        session.Finished += results => _ui.BeginInvoke(() => OnCalibrated(session, window, results));
        // Closing the window any other way than Esc (Alt+F4, say) cancels the session too; once
        // it has finished, Cancel does nothing.
        window.Closed += (_, _) => session.Cancel();
        _calibration = session;
        _calibrationWindow = window;
        // The dot stops updating while poses go to the session.
        _dot?.Hide();
        session.Start();
    }

    /// <summary>New calibrations replace the old ones whole, so what clicks had taught is gone
    /// with them, as the settings promise.</summary>
    private void OnCalibrated(CalibrationSession session, CalibrationWindow window, Dictionary<string, ScreenCalibration>? results)
    {
        // Runs after the finishing event, so a window closed by the user is closed by now, and
        // Close on a closed window does nothing.
        window.Close();
        // Cleared only if no newer session has taken the fields.
        if (_calibration == session)
        {
            _calibration = null;
            _calibrationWindow = null;
        }
        // Null results mean the session was cancelled; stored calibrations stay as they were.
        if (results is null) return;
        foreach (var (id, calibration) in results)
        {
            _settings.SetCalibration(id, calibration);
            _engine.Drift.Forget(id);
        }
        _state.DriftedDisplays = [.. _state.DriftedDisplays.Where(id => !results.ContainsKey(id))];
        _engine.Reset(null);
    }

    // ------------------------------------------------------------------ windows

    public void ShowSettings()
    {
        if (_disposed) return;
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_settings, _state, () => Calibrate(false), () => Calibrate(true));
            // A closed window is dropped, so the next call builds a new one.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        Raise(_settingsWindow);
    }

    private void ShowOnboarding()
    {
        _onboarding = new OnboardingWindow(_settings, _state, new OnboardingActions(() => Calibrate(false), UpdateStatus, () =>
        {
            _settings.OnboardingDone = true;
            _onboarding?.Close();
        }));
        _onboarding.Closed += (_, _) => _onboarding = null;
        _onboarding.Show();
    }

    private void ShowLicense()
    {
        if (_licenseWindow is null)
        {
            _licenseWindow = new LicenseWindow(_license);
            _licenseWindow.Closed += (_, _) => _licenseWindow = null;
            _licenseWindow.Show();
        }
        Raise(_licenseWindow);
    }

    private static void Raise(Window window)
    {
        // Activate alone does not restore a minimized window.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    // ------------------------------------------------------------------ status, tray, notices

    private void UpdateStatus()
    {
        // Events raised before the tray exists are ignored; Start calls this again once it does.
        if (_tray is null) return;
        var missing = _state.Displays.Where(d => !_settings.Calibration.ContainsKey(d.Id)).Select(d => d.Name).ToList();
        var licensed = _license.Status == LicenseStatus.Licensed;
        var them = missing.Count == 1 ? "it" : "them";
        // The first matching condition wins, so the order is the priority.
        _state.StatusText =
            _state.CameraError is { } error ? error
            : !licensed ? "Not activated — enter your licence key to let focus follow your gaze"
            : !_settings.Enabled ? $"Paused — press {_settings.HotKey.Display} to resume"
            : missing.Count == _state.Displays.Count ? "Calibrate your screens to start"
            : missing.Count > 0 ? $"{string.Join(", ", missing)} not calibrated yet — calibrate {them} to include {them}"
            : !_state.FaceDetected ? "Looking for your face…"
            : "Active — focus follows your gaze";
        // Attention also covers states the status text doesn't name: drift, a moved layout, a hot
        // key problem and refused focus.
        var attention = _state.CameraError is not null || !licensed || missing.Count > 0 || _state.DriftedDisplays.Count > 0
            || _state.LayoutChanged || _state.HotKeyProblem is not null || _state.FocusBlocked;
        // Paused outranks attention.
        _tray.SetGlyph(!_settings.Enabled ? TrayGlyph.Paused : attention ? TrayGlyph.Attention : TrayGlyph.Tracking,
            "Glance Switch — " + _state.StatusText);
    }

    private IReadOnlyList<TrayItem> TrayItems()
    {
        var licensed = _license.Status == LicenseStatus.Licensed;
        var update = _updater?.ReadyVersion is { } version
            ? new TrayItem($"Restart to Update ({version})", () => _updater.RestartToUpdate())
            : new TrayItem("Check for Updates", CheckForUpdates, _updater?.Available == true);
        return
        [
            new(_state.StatusText, Enabled: false),
            TrayItem.Separator,
            new(_settings.Enabled ? "Pause" : "Resume", () => _settings.Enabled = !_settings.Enabled, Shortcut: _settings.HotKey.Display),
            new("Calibrate…", () => Calibrate(false), _calibration is not { IsRunning: true } && _state.Displays.Count > 0),
            new("Settings…", ShowSettings),
            new(licensed ? "License…" : "Activate License…", ShowLicense),
            update,
            TrayItem.Separator,
            new("Quit", () => Application.Current.Shutdown()),
        ];
    }

    private async void CheckForUpdates()
    {
        if (_updater is null) return;
        var result = await _updater.CheckAsync();
        // "ready" is already announced by the UpdateReady notification.
        if (result != "ready")
            _notifier?.Show("update-check", "Glance Switch", result == "current" ? "You have the latest version." : result);
    }

    private void OnNotification(NotificationAction action)
    {
        if (_disposed) return;
        switch (action)
        {
            case NotificationAction.Recalibrate: Calibrate(false); break;
            case NotificationAction.CalibrateMissing: Calibrate(true); break;
            case NotificationAction.RestartToUpdate: _updater?.RestartToUpdate(); break;
            default: ShowSettings(); break;
        }
    }

    /// <summary>Stops the camera, hooks, hot key and tray, closes the windows and applies a
    /// downloaded update on exit. A second call does nothing.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so callbacks already queued on the dispatcher return early.
        _disposed = true;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _settings.PropertyChanged -= OnSettingChanged;
        // The camera stops first, so no new frames are posted while the rest is torn down.
        _camera?.Dispose();
        _input?.Dispose();
        _hotKey?.Dispose();
        _tray?.Dispose();
        _calibration?.Cancel();
        foreach (var window in new Window?[] { _calibrationWindow, _settingsWindow, _onboarding, _licenseWindow, _dot })
            window?.Close();
        _updater?.ApplyOnExit();
        // Disposed last; nothing after it uses the client.
        _http.Dispose();
    }
}
