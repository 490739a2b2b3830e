/*
 * Saves settings to a new temporary file and checks which changes raise PropertyChanged. It then
 * loads that file into a second instance to confirm that the values and the per-camera
 * calibrations come back.
 */
using GlanceSwitch.Core.Settings;

namespace GlanceSwitchCore.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_are_saved_on_change_and_load_back_with_a_calibration_per_camera()
    {
        // The folder does not exist yet, so the first save has to create it.
        var path = Path.Combine(Path.GetTempPath(), "gs-" + Guid.NewGuid().ToString("N"), "settings.json");
        var (sim, c) = GazeTests.TwoScreens();
        var settings = new AppSettings(path);
        var changed = new List<string?>();
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        settings.DwellMs = 650;
        // An equal value returns early in Set, with no save and no second DwellMs event.
        settings.DwellMs = 650;
        settings.HotKey = new HotKeyCombo(0x6, 0x50, "P");
        settings.SetActiveCamera("usb");
        settings.SetCalibration("left", c["left"]);
        settings.SetActiveCamera("built-in");
        Assert.Empty(settings.Calibration);
        settings.SetCalibration("right", c["right"]);
        // Each camera switch and each calibration raises Calibration, which gives four events.
        Assert.Equal([nameof(AppSettings.DwellMs), nameof(AppSettings.HotKey), "Calibration", "Calibration", "Calibration", "Calibration"], changed);

        var loaded = new AppSettings(path);
        Assert.Equal(650, loaded.DwellMs);
        // 0x6 is Ctrl 2 plus Shift 4, and Display puts Ctrl first.
        Assert.Equal("Ctrl+Shift+P", loaded.HotKey.Display);
        Assert.True(loaded.Enabled);
        Assert.False(loaded.ShowGazeDot);
        // A new instance starts on camera "", which has no calibrations.
        Assert.Empty(loaded.Calibration);
        loaded.SetActiveCamera("usb");
        Assert.Equal(["left"], loaded.Calibration.Keys);
        var pose = sim.Look(GazeTests.Left, new(0.25, 0.25), noise: 0);
        // Noise 0 gives one exact pose, so equal estimates show the calibration survived the JSON
        // round trip.
        Assert.Equal(c["left"].Estimate(pose), loaded.Calibration["left"].Estimate(pose));
        Assert.Equal(c["left"].Bounds, loaded.Calibration["left"].Bounds);
        loaded.SetActiveCamera("built-in");
        Assert.Equal(["right"], loaded.Calibration.Keys);

        // Without a path nothing is written.
        Assert.True(new AppSettings().Enabled);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
