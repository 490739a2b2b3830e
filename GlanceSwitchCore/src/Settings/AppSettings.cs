using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GlanceSwitch.Core.Gaze;

namespace GlanceSwitch.Core.Settings;

/// <summary>
/// A system-wide shortcut. Modifier bits follow RegisterHotKey: Alt 1, Ctrl 2, Shift 4, Win 8;
/// Key is the virtual-key code and KeyName the key's own label.
/// </summary>
public sealed record HotKeyCombo(uint Modifiers, uint Key, string KeyName)
{
    /// <summary>The whole shortcut as it is shown, for example "Ctrl+Alt+G".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => string.Concat(
        (Modifiers & 0x2) != 0 ? "Ctrl+" : "", (Modifiers & 0x1) != 0 ? "Alt+" : "",
        (Modifiers & 0x4) != 0 ? "Shift+" : "", (Modifiers & 0x8) != 0 ? "Win+" : "", KeyName);
}

/// <summary>
/// The user's choices and the calibrations, one set of calibrations per camera. Built with a path
/// it loads that file and writes every change back to it; without one it lives in memory only.
/// </summary>
public sealed class AppSettings : INotifyPropertyChanged
{
    /// <summary>What is written to the file. Public fields, so the properties can set them by ref.</summary>
    private sealed class Stored
    {
        public bool Enabled = true;
        public double DwellMs = 300;
        public double SwitchPoint = 0.5;
        public double WithinDwellMs = 400;
        public double TypingGraceSeconds = 2;
        public bool FocusWithinScreen = true;
        public bool AllowClick = true;
        public bool PauseWhileTyping = true;
        public bool LearnFromClicks = true;
        public bool ShowGazeDot;
        public string CameraId = "";
        public HotKeyCombo HotKey = new(0x3, 0x47, "G");
        public bool OnboardingDone;
        /// <summary>Camera id → display id → that display's calibration with that camera.</summary>
        public Dictionary<string, Dictionary<string, ScreenCalibration>> Calibrations = new();
    }

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

    private readonly string? _path;
    private readonly Stored _s = new();
    private string _activeCamera = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppSettings() { }

    public AppSettings(string path)
    {
        _path = path;
        if (File.Exists(path))
            _s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json) ?? new Stored();
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Glance Switch", "settings.json");

    public bool Enabled { get => _s.Enabled; set => Set(ref _s.Enabled, value); }
    public double DwellMs { get => _s.DwellMs; set => Set(ref _s.DwellMs, value); }
    public double SwitchPoint { get => _s.SwitchPoint; set => Set(ref _s.SwitchPoint, value); }
    public double WithinDwellMs { get => _s.WithinDwellMs; set => Set(ref _s.WithinDwellMs, value); }
    public double TypingGraceSeconds { get => _s.TypingGraceSeconds; set => Set(ref _s.TypingGraceSeconds, value); }
    public bool FocusWithinScreen { get => _s.FocusWithinScreen; set => Set(ref _s.FocusWithinScreen, value); }
    public bool AllowClick { get => _s.AllowClick; set => Set(ref _s.AllowClick, value); }
    public bool PauseWhileTyping { get => _s.PauseWhileTyping; set => Set(ref _s.PauseWhileTyping, value); }
    public bool LearnFromClicks { get => _s.LearnFromClicks; set => Set(ref _s.LearnFromClicks, value); }
    public bool ShowGazeDot { get => _s.ShowGazeDot; set => Set(ref _s.ShowGazeDot, value); }
    /// <summary>The chosen camera; "" means Automatic.</summary>
    public string CameraId { get => _s.CameraId; set => Set(ref _s.CameraId, value); }
    public HotKeyCombo HotKey { get => _s.HotKey; set => Set(ref _s.HotKey, value); }
    /// <summary>The first-run wizard was finished; it is not shown again.</summary>
    public bool OnboardingDone { get => _s.OnboardingDone; set => Set(ref _s.OnboardingDone, value); }

    /// <summary>The calibrations made with the active camera, by display id.</summary>
    public IReadOnlyDictionary<string, ScreenCalibration> Calibration =>
        _s.Calibrations.TryGetValue(_activeCamera, out var byDisplay) ? byDisplay : new Dictionary<string, ScreenCalibration>();

    /// <summary>Each camera keeps its own calibration: this picks whose is in <see cref="Calibration"/>.</summary>
    public void SetActiveCamera(string cameraId)
    {
        if (_activeCamera == cameraId) return;
        _activeCamera = cameraId;
        Changed(nameof(Calibration));
    }

    public void SetCalibration(string displayId, ScreenCalibration calibration)
    {
        if (!_s.Calibrations.TryGetValue(_activeCamera, out var byDisplay))
            _s.Calibrations[_activeCamera] = byDisplay = new();
        byDisplay[displayId] = calibration;
        Save();
        Changed(nameof(Calibration));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Save();
        Changed(name);
    }

    private void Changed(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void Save()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_s, Json));
    }
}
