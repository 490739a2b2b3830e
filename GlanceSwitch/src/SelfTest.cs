using GlanceSwitch.Camera;
using GlanceSwitch.Core.Diagnostics;
using GlanceSwitch.Platform;

namespace GlanceSwitch;

/// <summary>A smoke test runnable as the installed app itself: the product works by
/// switching focus between other processes' windows, so a passing build that cannot
/// switch focus on the machine it will run on is not a passing product. This runs the
/// real code paths against the real system and reports pass/fail with enough detail
/// to tell which machine and which step failed.</summary>
internal static class SelfTest
{
    public static int Run(string reportPath)
    {
        // Version and OS appear in the first line so a report identifies the machine and build it
        // came from.
        var lines = new List<string> { $"Glance Switch self-test {typeof(SelfTest).Assembly.GetName().Version} on {Environment.OSVersion}" };
        var ok = true;

        // Each check runs isolated: an exception marks the run failed and is recorded, and the
        // remaining checks still run.
        void Check(string name, Func<string> check)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                lines.Add($"PASS {name}: {check()} ({stopwatch.ElapsedMilliseconds} ms)");
            }
            catch (Exception e)
            {
                ok = false;
                lines.Add($"FAIL {name}: {e.GetType().Name}: {e.Message}");
            }
        }

        Check("face models", () =>
        {
            using var tracker = new GlanceSwitch.Core.Tracking.FaceTracker(GlanceSwitch.Core.Tracking.FaceTracker.DefaultModelDirectory);
            // A noise frame: the detector must run to completion (a broken or missing
            // layer throws here) and correctly report that there is no face in it.
            var noise = new byte[1280 * 720 * 4];
            new Random(1).NextBytes(noise);
            var frame = new GlanceSwitch.Core.Tracking.Frame(noise, 1280, 720, 1280 * 4);
            // The first Process call is left out of the timing so one-time warm-up does not skew
            // the per-frame average.
            var (status, _) = tracker.Process(frame);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            for (var i = 0; i < 10; i++)
            {
                tracker.Process(frame);
            }

            if (status != GlanceSwitch.Core.Tracking.FaceStatus.NoFace)
            {
                throw new InvalidOperationException($"noise frame gave {status}");
            }

            // Averages the ten timed calls into milliseconds per frame.
            return $"detector {stopwatch.ElapsedMilliseconds / 10.0:0.0} ms/frame";
        });

        Check("displays", () =>
        {
            var displays = DisplayService.All();
            if (displays.Count == 0)
            {
                throw new InvalidOperationException("no displays");
            }

            return string.Join("; ", displays.Select(d => $"{d.Name} {d.Bounds.Width}x{d.Bounds.Height}@{d.Bounds.X},{d.Bounds.Y} scale {d.Scale:0.##}"));
        });

        Check("windows", () =>
        {
            var windows = WindowSystem.ZOrder();
            var app = windows.Count(WindowSystem.IsAppWindow);
            return $"{windows.Count} top-level, {app} app windows, foreground {WindowSystem.ClassName(WindowSystem.Foreground())}";
        });

        Check("cameras", () =>
        {
            var cameras = CameraService.AvailableAsync().GetAwaiter().GetResult();
            return cameras.Count == 0
                ? "none connected"
                : string.Join("; ", cameras.Select(c => c.Name + (c.External ? " (external)" : "")));
        });

        Check("credentials", () =>
        {
            var store = new CredentialStore();
            // A random suffix keeps the entry from colliding with real credentials or with a
            // leftover from an earlier run.
            var name = "selftest-" + Guid.NewGuid().ToString("N")[..8];
            // The non-ASCII check mark makes sure text round-trips through the store beyond plain
            // ASCII.
            store.Set(name, "ok ✓");
            var back = store.Get(name);
            store.Delete(name);
            // Also requires the entry to be gone after Delete.
            if (back != "ok ✓" || store.Get(name) is not null)
            {
                throw new InvalidOperationException($"read back '{back}'");
            }

            return "write, read, delete";
        });

        Check("autostart", () => $"enabled={Autostart.Enabled}");

        Check("focus", FocusSwitching);

        lines.Add(ok ? "RESULT PASS" : "RESULT FAIL");
        // Recent tracking log lines are appended after the result to give context for a failure.
        lines.AddRange(TrackingLog.Recent().Select(l => "log " + l));
        File.WriteAllLines(reportPath, lines);
        return ok ? 0 : 1;
    }

    /// <summary>The core product test: switch foreground between two real windows
    /// in different processes, the way the timer does, and confirm the switch
    /// actually took and that hit testing finds the window under a point.</summary>
    private static string FocusSwitching()
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
        // Starts two copies of this executable, so the windows belong to separate processes, which
        // is the case focus switching has to handle.
        var procs = new[] { 1, 2 }.Select(n => System.Diagnostics.Process.Start(exe, $"--testwindow {n}")).ToList();
        try
        {
            var handles = new nint[2];
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Polls for up to 20 seconds until both processes show an app window.
            while (handles.Any(w => w == nint.Zero) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
                foreach (var w in WindowSystem.ZOrder())
                {
                    for (var i = 0; i < 2; i++)
                    {
                        // Window process IDs are compared as unsigned values against the started
                        // process IDs.
                        if (WindowSystem.ProcessId(w) == procs[i].Id && WindowSystem.IsAppWindow(w))
                        {
                            handles[i] = w;
                        }
                    }
                }
            }
            if (handles.Any(w => w == nint.Zero))
            {
                throw new InvalidOperationException("test windows didn't appear");
            }

            var switched = 0;
            var tried = 0;
            // Three rounds of alternating between the two windows; every attempt must report
            // success and actually become the foreground.
            for (var round = 0; round < 3; round++)
            {
                foreach (var w in handles)
                {
                    tried++;
                    if (WindowSystem.BringToFront(w) && WindowSystem.Foreground() == w)
                    {
                        switched++;
                    }
                    // The pause lets each switch settle before the next one.
                    Thread.Sleep(150);
                }
            }

            var frame = WindowSystem.Frame(handles[0]) ?? throw new InvalidOperationException("no frame");
            // Hit tests the centre of window 1; it was not the last window brought forward, so
            // this only passes if window 1 is still found there.
            var hit = WindowSystem.Topmost(f => f.Contains(new GlanceSwitch.Core.Geometry.PointD(frame.MidX, frame.MidY)));
            if (switched != tried)
            {
                throw new InvalidOperationException($"{switched}/{tried} switches took focus");
            }

            if (hit?.Handle != handles[0])
            {
                throw new InvalidOperationException("hit test missed the test window");
            }

            return $"{switched}/{tried} switches across processes, hit test ok";
        }
        finally
        {
            foreach (var p in procs)
            {
                try
                {
                    // Kill throws InvalidOperationException when the process has already exited,
                    // which is ignored so the other process is still cleaned up.
                    p.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                p.Dispose();
            }
        }
    }

    /// <summary>Helper run by the focus test: a plain window per process.</summary>
    public static int TestWindow(int n)
    {
        var app = new System.Windows.Application();
        var window = new System.Windows.Window
        {
            Title = $"Glance Switch test window {n}",
            Width = 420,
            Height = 320,
            Left = n == 1 ? 40 : 480,
            Top = 60,
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
            Content = new System.Windows.Controls.TextBox { Text = $"window {n}" },
        };
        return app.Run(window);
    }
}
