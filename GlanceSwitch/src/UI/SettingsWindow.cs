/*
 * Builds the entire settings UI once, in the constructor, from the shared AppSettings and AppState
 * objects. Most controls come from Kit helpers that bind a slider or switch to a settings property
 * named with nameof. The dynamic parts are local closures registered with Kit.Watch against
 * settings, state or both: the status card, the hot-key problem line, the camera picker and live
 * reading, the screens list and the dependent rows' enabled state. Each closure rereads current
 * values and rewrites its controls, so it can run any number of times. Calibration work is handed
 * to the two actions passed in; the window only decides which buttons to offer.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GlanceSwitch.Camera;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Settings;
using GlanceSwitch.Platform;

namespace GlanceSwitch.UI;

/// <summary>
/// Settings window: a status overview, then the options, grouped into headed sections: how
/// switching between screens works, switching panes within a screen (both optional), behaviour
/// (learning, cursor, hot key, startup), camera and screens.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AppState _state;
    /// <summary>
    /// Invoked by the "Calibrate…", "Recalibrate…" and "Recalibrate All…" buttons in the screens
    /// section.
    /// </summary>
    private readonly Action _recalibrate;
    /// <summary>
    /// Invoked only by "Calibrate New…", which is offered only when some displays are calibrated
    /// and others are not.
    /// </summary>
    private readonly Action _calibrateMissing;

    public SettingsWindow(AppSettings settings, AppState state, Action recalibrate,
        Action calibrateMissing)
    {
        _settings = settings;
        _state = state;
        _recalibrate = recalibrate;
        _calibrateMissing = calibrateMissing;

        Style = Kit.Style("AppWindow");
        Title = "Glance Switch Settings";
        Icon = Kit.AppIcon(32).Source;
        // Fixed width so the two-column sections sit side by side at every length. Only the height
        // can follow the content (and is capped to the screen above).
        Width = 600;
        MinWidth = 600;
        MaxWidth = 600;
        // Height follows the work area only when it is small. A 700-pixel work area gives 640,
        // while anything above 820 leaves the default of 760.
        Height = Math.Min(760, SystemParameters.WorkArea.Height - 60);
        MinHeight = 420;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var content = new StackPanel { Margin = new Thickness(20, 16, 20, 24) };
        content.Children.Add(StatusCard());
        // Status and the first section are further apart than the sections below, so the window
        // reads breathing rather than tiled.
        content.Children.Add(new Border { Height = 22 });

        // Dwell runs from 50 to 1000 ms in steps of 50, shown as "300 ms". The switch point is a
        // fraction from 0.30 to 0.70 shown as a percentage, so 0.45 is rounded to 45 and shown as
        // "45%".
        content.Children.Add(Kit.Section("\uE7F4", "Switching screens",
            Info.ScreensSection,
            Kit.SliderRow("Delay before switching",
                "Quick glances shorter than this are ignored.",
                Info.Dwell,
                settings, nameof(AppSettings.DwellMs), 50, 1000, 50, "Fast", "Deliberate",
                v => $"{v:0} ms"),
            Kit.SliderRow("Head turn needed",
                "How far you turn before the other screen takes over.",
                Info.SwitchPoint,
                settings, nameof(AppSettings.SwitchPoint), 0.30, 0.70, 0.05, "Slight", "Full",
                v => $"{Math.Round(v * 100):0}%")));

        // Kept so the switch below can grey it out while looking within a screen is turned off.
        var withinDwell = Kit.SliderRow("Delay before switching",
            "How long to look at a pane before it gets focus.",
            Info.WithinDwell,
            settings, nameof(AppSettings.WithinDwellMs), 50, 1500, 50, "Fast", "Deliberate",
            v => $"{v:0} ms");

        // Held in a variable, like withinDwell, so the Watch callback at the end of the
        // constructor can disable it.
        var click = Kit.Row("Click to focus panes when needed",
            "Terminals and editors only, when they refuse other ways.",
            Info.Click,
            Kit.Switch(settings, nameof(AppSettings.AllowClick), "Click to focus panes when needed"));

        content.Children.Add(Kit.Section("\uF57C", "Within the same screen",
            Info.WithinSection,
            Kit.Row("Focus the window or pane I look at",
                "Side-by-side windows; split panes in terminals and code editors.",
                Info.Within,
                Kit.Switch(settings, nameof(AppSettings.FocusWithinScreen), "Focus the window or pane I look at")),
            withinDwell, click));

        // The typing pause has its own card, below the focus settings it modifies; it only
        // matters while you're actually typing.
        var grace = Kit.SliderRow("Typing pause",
            "How long after your last keystroke to keep waiting.",
            Info.TypingGrace,
            settings, nameof(AppSettings.TypingGraceSeconds), 1, 10, 0.5, "Short", "Long",
            v => $"{v:0.0} s");

        // The grace slider moves in half-second steps from 1 to 10 and is formatted with one
        // decimal, so 2.5 shows as "2.5 s".
        content.Children.Add(Kit.Section("\uE765", "While typing", null, Kit.Row("Wait while I'm typing",
            "Panes and screens stay put while you type.",
            Info.Typing,
            Kit.Switch(settings, nameof(AppSettings.PauseWhileTyping), "Wait while I'm typing")), grace));

        // Unlike the other switches, this one is not bound to a settings property. It reads and
        // writes Autostart.Enabled directly.
        var login = new CheckBox { Style = Kit.Style("Switch"), IsChecked = Autostart.Enabled };
        AutomationProperties.SetName(login, "Launch at sign-in"); // its label sits in the left column
        login.Click += (_, _) =>
        {
            Autostart.Enabled = login.IsChecked == true;
            // Reads the value back after writing it, so the box shows whatever Autostart.Enabled
            // reports rather than the state the user asked for.
            login.IsChecked = Autostart.Enabled;
        };

        content.Children.Add(Kit.Section("\uE713", "Behavior", null,
            Kit.Row("Learn from my clicks", "Each click quietly improves accuracy.",
                Info.Learn,
                Kit.Switch(settings, nameof(AppSettings.LearnFromClicks), "Learn from my clicks")),
            Kit.Row("Show gaze dot", "Roughly where Glance Switch thinks you're looking, not a precise pointer. Handy for testing.",
                Info.Dot,
                Kit.Switch(settings, nameof(AppSettings.ShowGazeDot), "Show gaze dot")),
            HotKeyRow(),
            Kit.Row("Launch at sign-in", null, Info.Login, login)));

        content.Children.Add(CameraSection());
        content.Children.Add(ScreensSection());

        // Content scrolls; width stays fixed. Focusable=false so opening the window doesn't jump the
        // scroll viewport down to focus a control.
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false };

        // Grey out a child switch while its parent is off, so the dependency is visible.
        Kit.Watch(this, settings, () =>
        {
            // Chained assignments set the pane dwell slider and the click row together from one
            // flag. Greying uses both IsEnabled and half opacity.
            withinDwell.IsEnabled = click.IsEnabled = settings.FocusWithinScreen;
            withinDwell.Opacity = click.Opacity = settings.FocusWithinScreen ? 1 : .5;
            grace.IsEnabled = settings.PauseWhileTyping;
            grace.Opacity = settings.PauseWhileTyping ? 1 : .5;
        });
    }

    /// <summary>
    /// Builds the top card: the app icon, the name with a status pill, the status text, the pause
    /// shortcut, and the on/off switch. One Refresh closure fills all the changing parts.
    /// </summary>
    private Border StatusCard()
    {
        var appName = Kit.Text("Glance Switch", "Heading", 18, FontWeights.Bold);
        var pill = new ContentControl { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(appName);
        header.Children.Add(pill);

        var status = Kit.Text("", "Body", 13);
        status.Margin = new Thickness(0, 4, 0, 4);
        // Two per-display progress lines would otherwise grow this past the icon it sits beside.
        status.MaxHeight = 40;
        status.TextTrimming = TextTrimming.CharacterEllipsis;

        var pauseRow = new StackPanel { Orientation = Orientation.Horizontal };
        pauseRow.Children.Add(Kit.Text("Pause anytime with ", "Caption"));
        var keyCap = new ContentControl();
        pauseRow.Children.Add(keyCap);

        var stackedHeader = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        stackedHeader.Children.Add(header);
        // Clear air after the heading, so the two read as "name" then "detail", not one blur.
        stackedHeader.Children.Add(status);
        stackedHeader.Children.Add(pauseRow);

        var onSwitch = Kit.Switch(_settings, nameof(AppSettings.Enabled), "Tracking");
        onSwitch.HorizontalAlignment = HorizontalAlignment.Center;
        var onOff = Kit.Text("", "Caption", weight: FontWeights.SemiBold);
        onOff.HorizontalAlignment = HorizontalAlignment.Center;
        onOff.Margin = new Thickness(0, 4, 0, 0);
        var rightColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        rightColumn.Children.Add(onSwitch);
        rightColumn.Children.Add(onOff);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Kit.AppIcon(52);
        inner.Children.Add(icon);
        Grid.SetColumn(stackedHeader, 1);
        inner.Children.Add(stackedHeader);
        Grid.SetColumn(rightColumn, 2);
        inner.Children.Add(rightColumn);

        var card = Kit.Card(inner, pad: 16, bottom: 12);

        void Refresh()
        {
            // True when any current display id has no calibration entry. With no displays it is
            // false.
            var needsCalibration = _state.Displays.Any(d => !_settings.Calibration.ContainsKey(d.Id));
            // The conditions are checked in priority order: paused, missing calibration, drift,
            // layout change, then Active. For example, an enabled app with every display
            // calibrated but one drifted and the layout changed shows "Accuracy dropped".
            pill.Content = !_settings.Enabled ? Kit.Pill("Paused", PillKind.Neutral)
                : needsCalibration ? Kit.Pill("Needs calibration", PillKind.Attention)
                : _state.DriftedDisplays.Count > 0 ? Kit.Pill("Accuracy dropped", PillKind.Attention)
                : _state.LayoutChanged ? Kit.Pill("Layout changed", PillKind.Attention)
                : Kit.Pill("Active", PillKind.Good);
            status.Text = _state.StatusText;
            keyCap.Content = Kit.KeyCap(_settings.HotKey.Display);
            onOff.Text = _settings.Enabled ? "On" : "Off";
            // Alpha 89 of 255 is roughly 35% opacity. A new brush is created on every refresh.
            card.BorderBrush = _settings.Enabled
                ? new SolidColorBrush(Color.FromArgb(89, 30, 122, 85)) // Good, softened — echoes the on switch
                : Kit.Brush("Border");
        }
        // Registered on both objects because the pill, shortcut and on/off text read settings
        // while the status text and calibration state come from state.
        Kit.Watch(this, _settings, Refresh);
        Kit.Watch(this, _state, Refresh);
        return card;
    }

    /// <summary>
    /// Wraps the standard row in a two-row grid so the warning text can appear beneath the shortcut
    /// recorder.
    /// </summary>
    private Grid HotKeyRow()
    {
        var recorder = new HotKeyRecorder(_settings);
        // Why the shortcut isn't active (usually another app holds it), under the field rather
        // than only in the tray.
        var problem = Kit.Text("", "Caption", color: Kit.Brush("Warning"));
        var grid = Kit.Row("Pause / resume shortcut", "Works in any app.",
            Info.HotKey,
            recorder);
        var column = new Grid();
        column.RowDefinitions.Add(new RowDefinition());
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        column.Children.Add(grid);
        Grid.SetRow(problem, 1);
        column.Children.Add(problem);
        Kit.Watch(this, _state, () =>
        {
            problem.Text = _state.HotKeyProblem ?? "";
            // Collapsed rather than hidden whenever there is no problem, so the row takes no extra
            // height.
            problem.Visibility = _state.HotKeyProblem == null ? Visibility.Collapsed : Visibility.Visible;
        });
        return column;
    }

    /// <summary>
    /// Builds the camera picker and a live readout of head pose. Both are refreshed from a single
    /// state watcher.
    /// </summary>
    private StackPanel CameraSection()
    {
        var picker = new ComboBox { DisplayMemberPath = nameof(CameraInfo.Name),
            SelectedValuePath = nameof(CameraInfo.Id), MinWidth = 220 };
        AutomationProperties.SetName(picker, "Camera");
        // Set while the options are rebuilt in code, so the SelectionChanged handler ignores those
        // changes. Without it, a saved camera missing from the current list would be overwritten
        // with "" the moment the picker fell back to Automatic.
        var updating = false;
        void RebuildOptions()
        {
            updating = true;
            // The first entry is always "Automatic", with an empty id. Choosing it stores "" in
            // CameraId.
            var options = new List<CameraInfo> { new("", "Automatic", false, false) };
            options.AddRange(_state.Cameras);
            picker.ItemsSource = options;
            // If the saved id is not among the options, the picker shows Automatic, but the
            // setting itself is left unchanged.
            picker.SelectedValue = options.Any(c => c.Id == _settings.CameraId) ? _settings.CameraId : "";
            updating = false;
        }
        picker.SelectionChanged += (_, _) =>
        {
            if (!updating && picker.SelectedValue is string id) _settings.CameraId = id;
        };

        var live = new ContentControl();
        Kit.Watch(this, _state, () =>
        {
            // The last list instance is kept in Tag and compared by reference. Options are rebuilt
            // only when state holds a different list object, not on every state change.
            if (!ReferenceEquals(picker.Tag, _state.Cameras)) // refresh the options when the list changes
            {
                picker.Tag = _state.Cameras;
                RebuildOptions();
            }
            // With a pose, yaw 12.4 and pitch -3.6 read "yaw 12°  pitch -4°", followed by the gaze
            // display name or "—" when it is null. Without a pose, the camera error is shown, or
            // the fallback text.
            live.Content = _state.Pose is { } p
                ? Kit.Text($"yaw {p.Yaw:0}°  pitch {p.Pitch:0}°  → {_state.GazeDisplay ?? "—"}", "Caption", 13)
                : Kit.Pill(_state.CameraError ?? "No face / camera off", PillKind.Neutral);
        });

        return Kit.Section("\uE714", "Camera", null,
            Kit.Row("Camera", "Use the one that faces you directly.",
                Info.Camera,
                picker),
            Kit.Row("Live reading", null, Info.Live, live));
    }

    /// <summary>
    /// Lists every display with a calibration pill and sits the calibration buttons to the right of
    /// a footer line. A privacy note is appended below the section.
    /// </summary>
    private StackPanel ScreensSection()
    {
        var list = new StackPanel();
        // Calibration actions occupy the right column beneath the display list; the footer gets
        // the wider column.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var footer = Kit.Text("Recalibrate after moving your laptop or monitors.", "Caption", 13);
        footer.VerticalAlignment = VerticalAlignment.Center;
        var actionRow = new Grid();
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionRow.Children.Add(footer);
        Grid.SetColumn(buttons, 1);
        actionRow.Children.Add(buttons);

        // The display list and the buttons rebuild live with the displays and their calibration.
        void Rebuild()
        {
            // Each rebuild discards every row and button and recreates them from current state.
            list.Children.Clear();
            foreach (var d in _state.Displays)
            {
                var calibrated = _settings.Calibration.ContainsKey(d.Id);
                // Drift outranks everything. A layout change marks only calibrated displays, so a
                // display that is uncalibrated during a layout change still reads "Not
                // calibrated".
                var pill = _state.DriftedDisplays.Contains(d.Id)
                    ? Kit.Pill("Recalibrate suggested", PillKind.Attention)
                    : calibrated && _state.LayoutChanged
                        ? Kit.Pill("Check calibration", PillKind.Attention) // replay failed: layout shifted
                        : calibrated
                            ? Kit.Pill("Calibrated", PillKind.Good)
                            : Kit.Pill("Not calibrated", PillKind.Attention);
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(Kit.Text(d.Name, "Heading", weight: FontWeights.Normal));
                Grid.SetColumn(pill, 1);
                row.Children.Add(pill);
                list.Children.Add(row);
                // A divider follows every row, including the last.
                list.Children.Add(Kit.Divider(11));
            }

            buttons.Children.Clear();
            // With three displays, two of them calibrated, both buttons appear and "Calibrate
            // New…" is primary. With all calibrated, only "Recalibrate…" appears, primary only on
            // drift or a layout change. With none calibrated, or no displays at all, "Calibrate…"
            // appears and is primary.
            var anyMissing = _state.Displays.Any(d => !_settings.Calibration.ContainsKey(d.Id));
            var anyCalibrated = _state.Displays.Any(d => _settings.Calibration.ContainsKey(d.Id));
            if (anyMissing && anyCalibrated)
            {
                buttons.Children.Add(Kit.Button("Recalibrate All…", _recalibrate));
                var partial = Kit.Button("Calibrate New…", _calibrateMissing, isPrimary: true);
                partial.Margin = new Thickness(8, 0, 0, 0);
                buttons.Children.Add(partial);
            }
            else
            {
                buttons.Children.Add(Kit.Button(anyCalibrated ? "Recalibrate…" : "Calibrate…", _recalibrate,
                    isPrimary: !anyCalibrated || _state.DriftedDisplays.Count > 0 || _state.LayoutChanged));
            }
        }
        // Watched on both objects because the pills and buttons depend on the display list from
        // state and on the calibration map from settings.
        Kit.Watch(this, _state, Rebuild);
        Kit.Watch(this, _settings, Rebuild);

        var stack = new StackPanel();
        stack.Children.Add(list);
        stack.Children.Add(actionRow);
        var section = Kit.Section("\uE7B3", "Screens",
            Info.Screens,
            stack);
        // Privacy line, quiet, kept a little apart from the Calibrate buttons so it doesn't read
        // as a control.
        var privacy = new StackPanel { Orientation = Orientation.Horizontal };
        privacy.Margin = new Thickness(4, 8, 0, 0);
        privacy.Children.Add(Kit.Icon("\uE72E", 12, Kit.Brush("InkSecondary")));
        var line = Kit.Text("Camera frames are processed in memory only and never saved or sent anywhere.", "Caption");
        line.Margin = new Thickness(6, 0, 0, 0);
        privacy.Children.Add(line);
        // Kit.Section returns a StackPanel, so the note can be added after its rows as one more
        // child.
        section.Children.Add(privacy);
        return section;
    }

    // The hot-key recorder handles Esc while capturing; otherwise Esc closes the window.
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Recording is static, so any recorder that is capturing keeps Escape from closing the
        // window. The key is still passed to the base handler in both cases.
        if (e.Key == System.Windows.Input.Key.Escape && !HotKeyRecorder.Recording)
            Close();
        base.OnKeyDown(e);
    }
}
