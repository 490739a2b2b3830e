/*
 * Starts the tray app and makes sure only one copy runs per user session. Main first lets Velopack
 * handle installer commands, then runs a self-test or test window if asked, and otherwise starts
 * WPF. OnStartup claims a named mutex; a second launch signals the first copy to show its settings
 * and then exits. The first copy hooks up error logging, starts the AppController, and listens on
 * a background thread for that signal.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GlanceSwitch.Platform;
using GlanceSwitch.Services;
using Velopack;

namespace GlanceSwitch;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes both the mutex and the event to the current user session.
    /// </summary>
    const string MutexName = @"Local\GlanceSwitch.SingleInstance",
        ShowEventName = @"Local\GlanceSwitch.ShowSettings";
    AppController? _controller;
    /// <summary>
    /// Static because Main sets it before Run, so OnStartup can skip the single-instance check in
    /// screenshot mode.
    /// </summary>
    static bool _screenshotMode;
    Mutex? _instance;
    EventWaitHandle? _showEvent;

    [STAThread] public static int Main(string[] args)
    {
        // The Velopack installer launches this binary with an internal command line flag
        // while registering, updating, or removing the app. Handle it before WPF starts.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ =>
        {
            Autostart.Enabled = false;
            Notifier.Uninstall();
        }).Run();
        var tw = Array.IndexOf(args, "--testwindow");
        if (tw >= 0) return SelfTest.TestWindow(int.Parse(args[tw + 1], CultureInfo.InvariantCulture));
        var st = Array.IndexOf(args, "--selftest");
        // With no path after the flag, results go to "selftest.txt".
        if (st >= 0) return SelfTest.Run(args.Length > st + 1 ? args[st + 1] : "selftest.txt");
        var app = new App();
        app.InitializeComponent();
        var shots = Array.IndexOf(args, "--screenshots");
        if (shots >= 0)
        {
            _screenshotMode = true;
            Screenshots.Run(app, args.Length > shots + 1 ? args[shots + 1] : "screenshots");
        }

        return app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (_screenshotMode) return;
        // Passing true asks for ownership, and first comes back true only if this call created the
        // mutex.
        _instance = new Mutex(true, MutexName, out bool first);
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        if (!first)
        {
            // A second launch wakes the running copy so it shows its settings, then shuts itself
            // down.
            _showEvent.Set();
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Write($"fatal: {args.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Write($"background task: {args.Exception}");
            // Marking the exception observed keeps it from escalating once it has been logged.
            args.SetObserved();
        };
        var store = new Core.Settings.AppSettings(Core.Settings.AppSettings.DefaultPath);
        _controller = new AppController(store);
        _controller.Start(e.Args.Contains("--autostart"));
        var ev = _showEvent;
        // Each Set of the auto-reset event releases one wait. This thread is not the UI thread, so
        // ShowSettings is queued on the dispatcher.
        new Thread(() =>
        {
            while (ev.WaitOne())
                Dispatcher.BeginInvoke(() => _controller?.ShowSettings());
        })
        { IsBackground = true, Name = "Glance Switch single instance" }.Start();
    }

    void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Write($"unhandled: {e.Exception}");
        // Handled stops a UI-thread exception from ending the app.
        e.Handled = true;
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        _controller?.Dispose();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        // Closing the mutex lets a later launch become the first instance.
        _instance?.Dispose();
        base.OnExit(e);
    }
}
