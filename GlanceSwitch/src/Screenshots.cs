/*
 * Renders each app window, filled with fixed sample data, to a PNG in a given directory. Run
 * queues the work on the app's dispatcher and returns 0 at once. The app's exit code comes later
 * from Shutdown, with the number of failed steps. Every capture goes through the local Shot
 * function, which adds to the shared failures counter. A failed capture leaves a name.error.txt
 * file and the run goes on to the next one. A two-minute watchdog on the same dispatcher ends the
 * process with code 98 if the run never reaches Shutdown.
 */
using GlanceSwitch.Camera;
using GlanceSwitch.Core.Calibration;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Gaze;
using GlanceSwitch.Core.Licensing;
using GlanceSwitch.Core.Settings;
using GlanceSwitch.Core.Tracking;
using GlanceSwitch.UI;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UiWindow = System.Windows.Window;

namespace GlanceSwitch;

/// <summary>Shows every window with sample state and renders it to a PNG, so the
/// real UI can be checked without taking screenshots by hand.</summary>
internal static class Screenshots
{
    public static int Run(App app, string directory)
    {
        Directory.CreateDirectory(directory);
        var failures = 0;

        // Give up if the run hangs.
        var watchdog = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMinutes(2),
            System.Windows.Threading.DispatcherPriority.Send,
            (_, _) =>
            {
                File.WriteAllText(Path.Combine(directory, "watchdog.error.txt"), "Timed out");
                Environment.Exit(98);
            },
            app.Dispatcher);
        watchdog.Start();

        // Build the states on the UI thread they belong to.
        app.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                // The laptop sits to the right of this display, starting at x 2560 and 400 down;
                // it has scale 1.5 against 1.25 here.
                var left = new Display("left", "DELL U2723QE", new RectD(0, 0, 2560, 1440), 1.25, false);
                var laptop = new Display("laptop", "Built-in Display", new RectD(2560, 400, 1920, 1200), 1.5, true);

                var settings = new AppSettings();
                settings.SetActiveCamera("cam");
                // Only "left" gets a calibration, which matches the status text saying the laptop
                // is not calibrated.
                settings.SetCalibration("left", SampleCalibration());
                var state = new AppState
                {
                    Displays = [left, laptop],
                    Cameras =
                    [
                        new CameraInfo("cam", "Integrated Camera", false, false),
                        new CameraInfo("usb", "Logitech BRIO", true, false),
                    ],
                    Pose = new Pose(-12.4, 3.1, 0.02, 0.01, 0.3, 0.3, 0.5, 0.5),
                    GazeDisplay = left.Name, FacingId = left.Id,
                    GazePoint = new PointD(1500, 700), FaceDetected = true,
                    StatusText = "Built-in Display not calibrated yet — calibrate it to include it",
                };

                await Shot("settings", () => new SettingsWindow(settings, state, () => { }, () => { }));
                // The part selector captures the ScrollViewer's content, so the image has the
                // whole scrollable page and not only the visible viewport.
                await Shot("settings-full", () => new SettingsWindow(settings, state, () => { }, () => { }),
                    window => (FrameworkElement)((System.Windows.Controls.ScrollViewer)window.Content).Content);
                await Shot("license-unlicensed", () => new LicenseWindow(
                    new License(new MemoryStore(), new HttpClient(), enforce: false, product: "PC")));
                // A store already filled with these three entries gives the licensed view; the
                // empty store above gives the unlicensed one.
                var licensed = new MemoryStore();
                licensed.Set("licenseKey", "ABCD-EFGH-IJKL-9F2C");
                licensed.Set("instanceID", "lki_1");
                licensed.Set("email", "you@example.com");
                await Shot("license-licensed", () => new LicenseWindow(
                    new License(licensed, new HttpClient(), enforce: false, product: "PC")));

                foreach (var step in Enum.GetValues<OnboardingStep>())
                {
                    // File names put the step's enum value plus one first, so a step with value 0
                    // is saved as onboarding-1-name.
                    await Shot($"onboarding-{(int)step + 1}-{step.ToString().ToLowerInvariant()}", () =>
                    {
                        var window = new OnboardingWindow(settings, state, new OnboardingActions(
                            () => { }, () => { }, () => { }));
                        window.GoTo(step);
                        return window;
                    });
                }
                // All windows share one state object, so the flag is cleared after this shot to
                // keep it out of the calibration shots.
                state.CameraDenied = true;
                await Shot("onboarding-2-camera-blocked", () =>
                {
                    var window = new OnboardingWindow(settings, state, new OnboardingActions(
                        () => { }, () => { }, () => { }));
                    window.GoTo(OnboardingStep.Camera);
                    return window;
                });
                state.CameraDenied = false;

                var screen = new Display("shot", "DELL U2723QE", new RectD(0, 0, 1280, 720), 1, false);
                var session = new CalibrationSession([screen],
                    [screen, new Display("right", "Right", new RectD(1280, 0, 1280, 720), 1, false)]);
                // Start runs after the window exists, so the window receives the session's first
                // display and view; the session is cancelled before the next one is made.
                await Shot("calibration-start", () => { var w = new CalibrationWindow(session); session.Start(); return w; });

                session.Cancel();
                var running = new CalibrationSession([screen], [screen]);
                await Shot("calibration-dots", () =>
                {
                    var window = new CalibrationWindow(running);
                    running.Start();
                    running.Begin();
                    // This makes about sixty Add calls with no pose, with t going up by 1/15 until
                    // it reaches 4.
                    for (double t = 0; t < 4; t += 1.0 / 15)
                    {
                        running.Add(null, t);
                    }
                    return window;
                });
                // The dispatcher work ends here and the finally block shuts the app down.
                running.Cancel();
            }
            catch (Exception e)
            {
                // Counts a failure that happened outside any single Shot, such as while building
                // the sample state.
                failures++;
                await File.WriteAllTextAsync(Path.Combine(directory, "run.error.txt"), e.ToString());
            }
            finally
            {
                app.Shutdown(failures);
            }
        });

        // Each call makes a fresh window, shows it at 20,20 and captures it. The window is always
        // closed afterwards, even when the capture fails.
        async Task Shot(string name, Func<UiWindow> create, Func<UiWindow, FrameworkElement>? part = null)
        {
            UiWindow? window = null;
            try
            {
                window = create();
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = 20;
                window.Top = 20;
                window.Show();
                // Gives the window time to lay out and render before it is captured.
                await Task.Delay(400);
                window.UpdateLayout();

                var dpi = VisualTreeHelper.GetDpi(window);
                // With no part selector, the window's first visual child is captured.
                var element = part?.Invoke(window) ?? (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
                var width = element.ActualWidth;
                var height = element.ActualHeight;
                // Pixel size is the DIP size times the DPI scale; for example, 800 DIPs at scale
                // 1.25 gives 1000 pixels.
                var bitmap = new RenderTargetBitmap(
                    (int)(width * dpi.DpiScaleX), (int)(height * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                    PixelFormats.Pbgra32);

                var drawing = new DrawingVisual();
                using (var context = drawing.RenderOpen())
                {
                    // Paints the window background, or white, first, so areas the element leaves
                    // transparent don't end up transparent in the Pbgra32 image.
                    context.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(0, 0, width, height));
                    // The brush draws the element at the bitmap's top-left with no stretch, so it
                    // keeps its measured size.
                    context.DrawRectangle(new VisualBrush(element)
                    {
                        Stretch = Stretch.None,
                        AlignmentX = System.Windows.Media.AlignmentX.Left,
                        AlignmentY = System.Windows.Media.AlignmentY.Top,
                    }, null, new Rect(0, 0, width, height));
                }
                bitmap.Render(drawing);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                await using var stream = File.Create(Path.Combine(directory, name + ".png"));
                encoder.Save(stream);
            }
            catch (Exception e)
            {
                failures++;
                await File.WriteAllTextAsync(Path.Combine(directory, name + ".error.txt"), e.ToString());
            }
            finally
            {
                window?.Close();
            }
        }

        return 0;
    }

    /// <summary>
    /// Makes calibration data that is the same on every run, because the random generator has a
    /// fixed seed. For each base target it turns X and Y into a yaw and a pitch. For example, X 1
    /// and Y 0 give yaw 15 and pitch 9. It then records ten samples whose yaw is moved by up to
    /// ±0.5.
    /// </summary>
    private static ScreenCalibration SampleCalibration()
    {
        var random = new Random(1);
        var samples = new List<GazeSample>();
        var points = new List<CalPoint>();
        foreach (var t in CalibrationSession.BaseTargets)
        {
            var pose = new Pose((t.X - 0.5) * 30, (0.5 - t.Y) * 18, (t.X - 0.5) * 0.1, (0.5 - t.Y) * 0.05, 0.3, 0.3, 0.5, 0.5);
            points.Add(new CalPoint(pose.Yaw, pose.Pitch));
            for (var i = 0; i < 10; i++)
            {
                var n = pose with { Yaw = pose.Yaw + (random.NextDouble() - 0.5) };
                samples.Add(new GazeSample(n, t, false));
            }
        }
        return new ScreenCalibration(points, samples);
    }

    /// <summary>
    /// An in-memory ISecretStore. Get returns null for a name that was never set, Set overwrites,
    /// and Delete of a missing name does nothing.
    /// </summary>
    private sealed class MemoryStore : ISecretStore
    {
        private readonly Dictionary<string, string> _items = [];
        public string? Get(string name) => _items.GetValueOrDefault(name);
        public void Set(string name, string value) => _items[name] = value;
        public void Delete(string name) => _items.Remove(name);
    }
}
