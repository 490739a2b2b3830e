/*
 * A first-run setup wizard window that walks the user through a fixed sequence of steps, shown as
 * a clickable sidebar beside a page for the current step and a footer with Back and Next buttons.
 * A single Step value drives everything: Render rebuilds the sidebar rows, swaps in a freshly
 * built page and then restyles the footer. Go moves Step by a relative delta, and Next either
 * finishes, starts calibration through OnboardingActions, or advances. The window listens to
 * PropertyChanged on the shared AppState and AppSettings and re-renders as camera, display and
 * gaze data arrive. On the TryIt step it counts screen switches and pause toggles to tick off a
 * checklist.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GlanceSwitch.UI;

/// <summary>First-run wizard: a sidebar of steps beside the page for the current step.</summary>
internal sealed partial class OnboardingWindow : Window
{
    /// <summary>
    /// Shared with the rest of the app; the wizard reads and writes these settings directly, so
    /// changes made here take effect at once.
    /// </summary>
    private readonly GlanceSwitch.Core.Settings.AppSettings _settings;
    private readonly AppState _state;
    /// <summary>
    /// Callbacks into the host (Finish, Calibrate, StepChanged); the window never performs
    /// calibration or shutdown itself.
    /// </summary>
    private readonly OnboardingActions _actions;

    /// <summary>
    /// Host for the current step's page; its Content is replaced on every Render, so no page
    /// control survives a re-render.
    /// </summary>
    private readonly ContentControl _page = new();
    private readonly StackPanel _steps = new();
    private readonly Button _back;
    private readonly Button _next;
    private readonly TextBlock _footerHint;

    /// <summary>
    /// Number of times the facing screen changed from one non-null id to a different one while on
    /// TryIt; it ticks the two screen tasks and decides between Skip and Continue.
    /// </summary>
    private int _screenChanges;
    /// <summary>
    /// Counts flips of Enabled seen while on TryIt; two flips (pause then resume) tick the hotkey
    /// task.
    /// </summary>
    private int _pauseToggles;
    /// <summary>
    /// Last non-null facing id; a null facing never overwrites it, so a glance away does not break
    /// switch detection.
    /// </summary>
    private string? _lastFacing;
    /// <summary>
    /// Last known Enabled value, compared in SettingsChanged so unrelated settings changes are not
    /// counted as toggles.
    /// </summary>
    private bool _lastEnabled;
    /// <summary>
    /// These three are reassigned every time the TryIt page is built and describe only the most
    /// recently built page.
    /// </summary>
    private ScreenMap _map;
    private TextBlock _facingIcon;
    private TextBlock _facingText;

    /// <summary>
    /// Starts at the enum's default value and changes only through Go.
    /// </summary>
    public OnboardingStep Step { get; private set; }

    public OnboardingWindow(GlanceSwitch.Core.Settings.AppSettings settings, AppState state, OnboardingActions actions)
    {
        _settings = settings;
        _state = state;
        _actions = actions;
        // Seeded from settings so the first SettingsChanged compares against the real value rather
        // than false.
        _lastEnabled = settings.Enabled;

        Style = Kit.Style("AppWindow");
        Title = "Welcome to Glance Switch";
        Icon = Kit.AppIcon().Source;
        Width = 940;
        Height = 700;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Back is a relative move of -1; Go ignores it when that would fall before the first step.
        _back = Kit.Button("Back", () => Go(-1));
        _next = Kit.Button("Get Started", Next, large: true);
        // IsDefault lets Enter trigger Next, so the keyboard can move through the wizard.
        _next.IsDefault = true;
        _footerHint = Kit.Text("", "Body", 13);
        _footerHint.VerticalAlignment = VerticalAlignment.Center;
        _footerHint.Margin = new Thickness(0, 0, 12, 0);

        // Four columns: Back on the left, an empty star column that pushes the rest right, then
        // the hint text and the Next button.
        var footer = new Grid { Margin = new Thickness(44, 18, 44, 18) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(_back);
        Grid.SetColumn(_footerHint, 2);
        footer.Children.Add(_footerHint);
        Grid.SetColumn(_next, 3);
        footer.Children.Add(_next);

        var content = new DockPanel { Background = Kit.Brush("Canvas") };
        content.Children.Add(new Border { Child = footer, BorderBrush = Kit.Brush("Border"), BorderThickness = new Thickness(0, 1, 0, 0) }.DockBottom());
        _page.Margin = new Thickness(44, 40, 44, 12);
        // Focusable is turned off so keyboard focus passes to the page controls instead of
        // stopping on the scroll viewer.
        content.Children.Add(new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });

        var root = new DockPanel();
        // The sidebar is added first so the DockPanel's last child, the content, fills the
        // remaining width.
        root.Children.Add(Sidebar().DockLeft());
        root.Children.Add(content);
        Content = root;

        // The handlers are kept in locals so the exact same delegate instances can be removed on
        // Closed; otherwise the longer-lived state and settings objects would keep referencing
        // this window.
        PropertyChangedEventHandler onState = (_, e) => AppStateChanged(e.PropertyName);
        PropertyChangedEventHandler onSettings = (_, _) => SettingsChanged();
        state.PropertyChanged += onState;
        settings.PropertyChanged += onSettings;
        Closed += (_, _) => { state.PropertyChanged -= onState; settings.PropertyChanged -= onSettings; };
        // Initial build so the window opens with its first page, sidebar and footer already filled
        // in.
        Render();
    }

    // ---------------------------------------------------------------------
    // Sidebar
    // ---------------------------------------------------------------------

    private Border Sidebar()
    {
        // Brand at the top and privacy note at the bottom are docked, and _steps is added last so
        // it fills the space between them.
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 36, 0, 28) };
        brand.Children.Add(Kit.AppIcon(34));
        var titles = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Kit.Text("Glance Switch", "Heading", 15, FontWeights.Bold));
        titles.Children.Add(Kit.Text("Setup · about 2 minutes", "Caption", 11));
        brand.Children.Add(titles);

        var privacy = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
        var privacyIcon = Kit.Icon("\uE72E", 11, Kit.Brush("Accent"));
        privacyIcon.VerticalAlignment = VerticalAlignment.Top;
        privacyIcon.Margin = new Thickness(0, 2, 8, 0);
        privacy.Children.Add(privacyIcon);
        var privacyText = Kit.Text("Camera frames stay in memory on this PC. Nothing is recorded or sent.", "Caption", 11);
        privacyText.Width = 160;
        privacy.Children.Add(privacyText);

        var panel = new DockPanel { Margin = new Thickness(20, 0, 20, 0) };
        panel.Children.Add(brand.DockTop());
        panel.Children.Add(privacy.DockBottom());
        panel.Children.Add(_steps);

        return new Border { Width = 220, Background = Kit.Brush("Sidebar"), Child = panel };
    }

    /// <summary>
    /// Any value not listed, including Done, falls through to "Done".
    /// </summary>
    private static string StepTitle(OnboardingStep step) => step switch
    {
        OnboardingStep.Welcome => "Welcome",
        OnboardingStep.Camera => "Camera",
        OnboardingStep.Calibration => "Calibrate",
        OnboardingStep.Settings => "Adjust",
        OnboardingStep.TryIt => "Try it",
        _ => "Done",
    };

    /// <summary>
    /// Rebuilds every row from scratch on each Render, one per enum value in ascending value order;
    /// "done" and "future" are decided by comparing values, so the enum order must match the wizard
    /// order.
    /// </summary>
    private void RenderSidebar()
    {
        _steps.Children.Clear();
        foreach (var step in Enum.GetValues<OnboardingStep>())
        {
            var current = step == Step;
            var done = step < Step;
            var dot = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = current || done ? Kit.Brush("Accent") : Kit.Brush("Surface"),
                BorderBrush = current || done ? Kit.Brush("Accent") : Kit.Brush("Border"),
                BorderThickness = new Thickness(1),
                Child = done
                    ? Kit.Icon("\uE73E", 12, Brushes.White)
                    : new TextBlock
                    {
                        Text = ((int)step + 1).ToString(),
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = current ? Brushes.White : Kit.Brush("InkSecondary"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
            };
            // Centres whichever child was chosen, which matters for the icon since the number
            // TextBlock is already centred.
            if (dot.Child is FrameworkElement icon)
                icon.HorizontalAlignment = HorizontalAlignment.Center;
            var item = new StackPanel { Orientation = Orientation.Horizontal };
            item.Children.Add(dot);
            // Steps after the current one get the secondary ink brush so they read as not yet
            // reached.
            var label = Kit.Text(StepTitle(step), "Heading", 13, current ? FontWeights.SemiBold : FontWeights.Normal, step > Step ? Kit.Brush("InkSecondary") : Kit.Brush("Ink"));
            label.Margin = new Thickness(10, 0, 0, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(label);
            var row = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(9),
                Background = current ? Kit.Brush("Surface") : Brushes.Transparent,
                Child = item,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Only completed steps are clickable, so the sidebar can jump backwards but never
            // forwards.
            if (done)
            {
                row.Cursor = Cursors.Hand;
                var target = step;
                // The delta is computed at click time from the then-current Step, e.g. with Step
                // at value 4 and target at value 1 this calls Go(-3).
                row.MouseLeftButtonUp += delegate { Go((int)target - (int)Step); };
            }
            _steps.Children.Add(row);
        }
    }

    // ---------------------------------------------------------------------
    // Navigation
    // ---------------------------------------------------------------------

    private bool IsCalibrated => _state.Displays.Count > 0 && _state.Displays.All(d => _settings.Calibration.ContainsKey(d.Id));

    /// <summary>
    /// True only when access is not denied, no camera error is reported and a face is currently
    /// detected; it gates every button that starts calibration.
    /// </summary>
    private bool CameraReady => !_state.CameraDenied && _state.CameraError is null && _state.FaceDetected;

    /// <summary>
    /// False when no displays are known, so the wizard can move past calibration on a machine where
    /// none were detected.
    /// </summary>
    private bool NeedsCalibration => Step == OnboardingStep.Calibration && !IsCalibrated && _state.Displays.Count > 0;

    /// <summary>
    /// Order matters: on the last step Next finishes; on an uncalibrated Calibration step it starts
    /// calibration without advancing; otherwise it moves one step forward.
    /// </summary>
    private void Next()
    {
        if (Step == OnboardingStep.Done)
        {
            _actions.Finish();
            return;
        }
        if (NeedsCalibration)
        {
            _actions.Calibrate();
            return;
        }
        Go(1);
    }

    /// <summary>
    /// Converts an absolute target into a delta for Go and skips the fade, e.g. from value 1 to
    /// value 3 is Go(2).
    /// </summary>
    internal void GoTo(OnboardingStep step) => Go((int)step - (int)Step, animate: false);

    /// <summary>
    /// Single path for every step change; it applies the TryIt side effects, re-renders, notifies
    /// the host and optionally fades the new page in.
    /// </summary>
    private void Go(int delta, bool animate = true)
    {
        // A target outside the range from Welcome to Done is silently ignored, which relies on
        // those two being the lowest and highest values.
        var next = (OnboardingStep)((int)Step + delta);
        if (next < OnboardingStep.Welcome || next > OnboardingStep.Done)
            return;

        // Entering TryIt forces switching on and restarts both counters; setting _lastEnabled to
        // true keeps this forced enable from being counted as a user toggle.
        if (next == OnboardingStep.TryIt)
        {
            _settings.Enabled = true;
            _screenChanges = 0;
            _pauseToggles = 0;
            _lastEnabled = true;
        }
        Step = next;
        // Kept on top only during TryIt so the window stays visible while the user looks at other
        // screens.
        Topmost = Step == OnboardingStep.TryIt;
        Render();
        // The host is notified after the new page is rendered, so it sees the updated Step.
        _actions.StepChanged();
        if (animate)
            _page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
    }

    private void AppStateChanged(string? property)
    {
        switch (property)
        {
            // Gaze updates matter only on TryIt; every other step ignores them entirely.
            case nameof(AppState.Pose) or nameof(AppState.GazePoint) or nameof(AppState.GazeDisplay) or nameof(AppState.FacingId):
                if (Step != OnboardingStep.TryIt)
                    return;
                var facing = _state.FacingId;
                if (facing is not null)
                {
                    // Counts only a change from one known screen to a different one; e.g. A → null
                    // → B is one switch, while the first non-null id after entering the step only
                    // records a baseline.
                    var switched = _lastFacing is not null && _lastFacing != facing;
                    _lastFacing = facing;
                    if (switched)
                    {
                        // A switch needs a full Render because the checklist and the Skip/Continue
                        // label both depend on the count.
                        _screenChanges++;
                        Render();
                        return;
                    }
                }
                // Other gaze updates take the lighter UpdateTryIt path instead of rebuilding the
                // whole page.
                UpdateTryIt();
                break;

            // Status text changes are ignored so they never cause a re-render.
            case nameof(AppState.StatusText):
                break;

            // Pages that show camera or display status are rebuilt; other steps refresh only the
            // footer, whose Next button state depends on AppState.
            default:
                if (Step is OnboardingStep.Camera or OnboardingStep.Calibration or OnboardingStep.TryIt)
                    Render();
                else
                    RenderFooter();
                break;
        }
    }

    private void SettingsChanged()
    {
        // Only a real change of Enabled on TryIt counts; any other property change leaves
        // _lastEnabled equal to Enabled.
        if (Step == OnboardingStep.TryIt && _settings.Enabled != _lastEnabled)
            _pauseToggles++;
        _lastEnabled = _settings.Enabled;
        // The Settings step is not rebuilt here, so its sliders and switches stay in place while
        // the user edits the values they control.
        if (Step is OnboardingStep.Calibration or OnboardingStep.TryIt or OnboardingStep.Done)
            Render();
    }

    private void Render()
    {
        // The sidebar is rebuilt first and the footer last, after the new page and Step are in
        // place.
        RenderSidebar();
        _page.Content = Step switch
        {
            OnboardingStep.Welcome => Welcome(),
            OnboardingStep.Camera => CameraPage(),
            OnboardingStep.Calibration => CalibrationPage(),
            OnboardingStep.Settings => SettingsPage(),
            OnboardingStep.TryIt => TryIt(),
            _ => Done(),
        };
        RenderFooter();
    }

    private void RenderFooter()
    {
        // Hidden rather than Collapsed keeps the Back column's width, so the Next button does not
        // shift between steps.
        _back.Visibility = Step is OnboardingStep.Welcome or OnboardingStep.Done ? Visibility.Hidden : Visibility.Visible;
        _footerHint.Text = Step == OnboardingStep.Calibration && NeedsCalibration
            ? "Needed to tell your screens apart"
            : "";
        // The branches take precedence in order: Done, then pending calibration, then the ordinary
        // Get Started/Skip/Continue label.
        if (Step == OnboardingStep.Done)
        {
            _next.Content = "Start Using Glance Switch";
            _next.Style = Kit.Style("LargePrimaryButton");
            _next.IsEnabled = true;
            return;
        }
        if (NeedsCalibration)
        {
            _next.Content = "Start Calibration";
            _next.Style = Kit.Style("LargePrimaryButton");
            // Calibration cannot start until CameraReady, so the button stays disabled until a
            // face is seen.
            _next.IsEnabled = CameraReady;
            return;
        }
        // Skip is offered only on TryIt with two or more displays until both screen tasks are
        // done; e.g. after one switch it reads "Skip", after two "Continue", and with one display
        // it always reads "Continue".
        var canSkip = Step == OnboardingStep.TryIt && _state.Displays.Count >= 2 && _screenChanges < 2;
        _next.Content = Step == OnboardingStep.Welcome ? "Get Started" : canSkip ? "Skip" : "Continue";
        _next.Style = Kit.Style(canSkip ? "LargeSecondaryButton" : "LargePrimaryButton");
        _next.IsEnabled = true;
    }

    // ---------------------------------------------------------------------
    // Pages
    // ---------------------------------------------------------------------

    private StackPanel Header(string title, string subtitle)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // The total is the count of enum values, e.g. a step with value 1 shows "STEP 2 OF"
        // followed by that count.
        panel.Children.Add(Kit.Text($"STEP {(int)Step + 1} OF {Enum.GetValues<OnboardingStep>().Length}", "Eyebrow"));
        var t = Kit.Text(title, "Title");
        t.Margin = new Thickness(0, 8, 0, 8);
        panel.Children.Add(t);
        var details = Kit.Text(subtitle, "Body", 15);
        details.MaxWidth = 580;
        details.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(details);
        return panel;
    }

    private static Border IconBadge(string glyph, double size = 36, Brush? tint = null, Brush? background = null)
    {
        // Corner radius and glyph size scale with the badge, e.g. size 36 gives radius 10.08 and
        // font 16.2, size 28 gives 7.84 and 12.6.
        var badge = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.28),
            Background = background ?? Kit.Brush("AccentSoft"),
        };
        badge.Child = new TextBlock
        {
            Text = glyph,
            Style = Kit.Style("Icon"),
            FontSize = size * 0.45,
            Foreground = tint ?? Kit.Brush("Accent"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        return badge;
    }

    private static Grid Columns(params UIElement[] items)
    {
        var grid = new Grid();
        // Each item gets an equal star column; inner edges get a 6-unit margin so neighbours are
        // 12 units apart, e.g. three items get (0,0,6,0), (6,0,6,0) and (6,0,0,0), and a single
        // item gets none.
        for (var i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (items[i] is FrameworkElement framed)
                framed.Margin = new Thickness(i == 0 ? 0 : 6, 0, i == items.Length - 1 ? 0 : 6, 0);
            Grid.SetColumn(items[i], i);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    private UIElement Welcome()
    {
        var panel = new StackPanel();
        panel.Children.Add(Header(
            "Focus follows where you look",
            "Stop clicking a window before you type. Glance Switch uses your PC's camera to notice " +
            "which screen, window or split pane you're looking at — and gives it keyboard focus."));

        panel.Children.Add(Kit.Text("How it works", "Heading", 15));
        var steps = Columns(
            HowStep(1, "\uE7B3", "Look at a screen", "Just turn toward the monitor, window or pane you want."),
            HowStep(2, "\uE722", "Glance Switch notices", "The camera estimates your head and eye direction."),
            HowStep(3, "\uE765", "Start typing", "Focus is already there — no click needed."));
        steps.Margin = new Thickness(0, 12, 0, 28);
        panel.Children.Add(steps);

        var note = new Grid();
        note.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        note.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        note.Children.Add(IconBadge("\uE7EF"));
        var noteText = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(noteText, 1);
        noteText.Children.Add(Kit.Text("You're always in control", "Heading", 15));
        // The hotkey text is read when the page is built, so it reflects the setting at render
        // time.
        noteText.Children.Add(Kit.Text($"Pause anytime with {_settings.HotKey.Display} or from the eye icon in the system tray. While you use the mouse, Glance Switch stays out of the way.", "Body", 13));
        note.Children.Add(noteText);
        panel.Children.Add(Kit.Card(note, 16));
        return panel;
    }

    private static Border HowStep(int number, string glyph, string title, string text)
    {
        var panel = new StackPanel();
        var head = new Grid();
        head.Children.Add(IconBadge(glyph));
        // Placed in the same grid cell as the badge and right-aligned, so the step number sits at
        // the card's top-right behind nothing else.
        head.Children.Add(new TextBlock { Text = number.ToString(), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Kit.Brush("Border"), HorizontalAlignment = HorizontalAlignment.Right });
        panel.Children.Add(head);
        var titleText = Kit.Text(title, "Heading");
        titleText.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(titleText);
        panel.Children.Add(Kit.Text(text, "Caption", 13));
        return Kit.Card(panel, 16);
    }

    /// <summary>
    /// Rebuilt on every AppState change while on the Camera step, which is how the page updates by
    /// itself once access is granted.
    /// </summary>
    private UIElement CameraPage()
    {
        var panel = new StackPanel();
        panel.Children.Add(Header("Check the camera", "Glance Switch reads the camera to tell which way you're facing. Windows lets you control which apps may use it."));

        // Denied access takes precedence: the pill reads Blocked and the settings button and
        // permission instructions appear regardless of any error or face state.
        var cameraOk = !_state.CameraDenied;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(IconBadge("\uE714"));
        var text = new StackPanel { Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(Kit.Text("Camera", "Heading", 15));
        // When access is allowed, the pill shows the camera error text first, then Face detected,
        // then the searching state.
        heading.Children.Add(cameraOk
            ? _state.CameraError is not null ? Kit.Pill(_state.CameraError, PillKind.Attention) : _state.FaceDetected ? Kit.Pill("Face detected", PillKind.Good) : Kit.Pill("Looking for your face…")
            : Kit.Pill("Blocked", PillKind.Attention));
        ((FrameworkElement)heading.Children[1]).Margin = new Thickness(8, 0, 0, 0);
        text.Children.Add(heading);
        text.Children.Add(Kit.Text("To tell which way you're facing. Frames are analysed in memory and never saved.", "Body", 13));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // The privacy settings button is added only while access is denied.
        if (!cameraOk)
        {
            var open = Kit.Button("Open Privacy Settings", OpenCameraSettings, true, false);
            Grid.SetColumn(open, 2);
            row.Children.Add(open);
        }
        panel.Children.Add(Kit.Card(row, 16));

        var note = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Kit.Icon("\uEA80", 16, Kit.Brush("Warning"));
        icon.VerticalAlignment = VerticalAlignment.Top;
        note.Children.Add(icon);
        // The banner shows permission instructions when blocked and camera-effects advice
        // otherwise.
        var noteText = Kit.Text(
            !cameraOk
                ? "In Settings → Privacy & security → Camera, turn on \"Camera access\" and \"Let desktop apps access your camera\". Then come back here — this page updates by itself."
                : "Using Windows Studio Effects? Turn off Eye contact and Automatic framing in Settings → Bluetooth & devices → Cameras: they change the picture Glance Switch reads.",
            "Body", 13, color: Kit.Brush("Ink"));
        noteText.Margin = new Thickness(10, 0, 0, 0);
        noteText.MaxWidth = 560;
        note.Children.Add(noteText);
        var banner = new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(12), Background = Kit.Brush("WarningSoft"), Child = note, Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(banner);
        return panel;
    }

    /// <summary>
    /// Opens the Windows camera privacy page through its ms-settings URI; UseShellExecute is
    /// required so the shell resolves the URI scheme rather than trying to run it as a file.
    /// </summary>
    public static void OpenCameraSettings()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });
    }

    /// <summary>
    /// Rebuilt on AppState and settings changes while on the Calibration step, so camera status and
    /// per-display Calibrated pills stay current.
    /// </summary>
    private UIElement CalibrationPage()
    {
        var panel = new StackPanel();
        panel.Children.Add(Header("Teach Glance Switch your screens", "A short exercise so Glance Switch knows where each screen is from where you sit."));

        var camera = new Grid();
        camera.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        camera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        camera.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        camera.Children.Add(IconBadge("\uE714", 36, Kit.Brush("InkSecondary"), Kit.Brush("SurfaceMuted")));
        var picker = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", Margin = new Thickness(14, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // An Automatic entry is placed ahead of the cameras reported by AppState.
        var cameras = new List<GlanceSwitch.Camera.CameraInfo> { new("", "Automatic", false, false) };
        cameras.AddRange(_state.Cameras);
        picker.ItemsSource = cameras;
        // Falls back to the Automatic entry when the saved camera id matches none in the list.
        picker.SelectedValue = cameras.Any(c => c.Id == _settings.CameraId) ? _settings.CameraId : "";
        // Attached after the initial selection is set, so building the page does not write
        // CameraId; a user pick writes it and the resulting settings change rebuilds this page.
        picker.SelectionChanged += delegate
        {
            if (picker.SelectedValue is string id)
                _settings.CameraId = id;
        };
        AutomationProperties.SetName(picker, "Camera");
        Grid.SetColumn(picker, 1);
        camera.Children.Add(picker);
        // Same precedence as the camera page: blocked, then error, then face detected, then
        // searching.
        var status = _state.CameraDenied
            ? Kit.Pill("Camera blocked", PillKind.Attention)
            : _state.CameraError is not null ? Kit.Pill("Camera not working — try another", PillKind.Attention)
            : _state.FaceDetected ? Kit.Pill("Face detected", PillKind.Good) : Kit.Pill("Looking for your face…");
        Grid.SetColumn(status, 2);
        camera.Children.Add(status);
        var cameraCard = Kit.Card(camera, 16);
        cameraCard.Margin = new Thickness(0, 0, 0, 20);
        panel.Children.Add(cameraCard);

        var expectations = Columns(
            Expect(1, "The screen turns light and a dot appears."),
            Expect(2, "Press Space, follow the dot, then a few dots with your eyes only."),
            Expect(3, "Repeat on each screen — about 30 s each."));
        expectations.Margin = new Thickness(0, 0, 0, 20);
        panel.Children.Add(expectations);

        var displays = new StackPanel();
        for (var i = 0; i < _state.Displays.Count; i++)
        {
            var display = _state.Displays[i];
            // Dividers go between rows only, never before the first.
            if (i > 0)
                displays.Children.Add(Kit.Divider());
            var row = new Grid { Margin = new Thickness(14, 10, 14, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(IconBadge(display.IsInternal ? "\uE7F8" : "\uE7F4", 36, Kit.Brush("InkSecondary"), Kit.Brush("SurfaceMuted")));
            var name = Kit.Text(display.Name, "Heading", 15);
            name.Margin = new Thickness(14, 0, 0, 0);
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            // A display counts as calibrated when its id is a key in the calibration map, the same
            // test IsCalibrated applies to all displays.
            var pill = _settings.Calibration.ContainsKey(display.Id)
                ? Kit.Pill("Calibrated", PillKind.Good)
                : Kit.Pill("Not calibrated");
            Grid.SetColumn(pill, 2);
            row.Children.Add(pill);
            displays.Children.Add(row);
        }
        panel.Children.Add(Kit.Card(displays, 0));

        var calibration = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        // With no displays, only a warning is shown; NeedsCalibration is false, so the footer
        // offers Continue.
        if (_state.Displays.Count == 0)
        {
            calibration.Children.Add(Kit.Text("No display detected. You can calibrate later from the tray icon.", "Body", color: Kit.Brush("Warning")));
        }
        else
        {
            // Recalibration is offered here only once every display is calibrated; the first run
            // is started by the footer's Next button.
            if (IsCalibrated)
            {
                var again = Kit.Button("Calibrate Again", _actions.Calibrate);
                again.IsEnabled = CameraReady;
                again.Margin = new Thickness(0, 0, 16, 0);
                calibration.Children.Add(again);
            }
            // The hint follows the same checks as CameraReady: denied first, then ready, otherwise
            // still waiting for a face.
            var state = Kit.Text(
                _state.CameraDenied ? "Allow the camera first (previous step)." : CameraReady ? "Tip: sit the way you usually work." : "Waiting for the camera to see your face — pick another camera above if it doesn't.",
                "Body", 13, color: CameraReady ? Kit.Brush("InkSecondary") : Kit.Brush("Warning"));
            state.VerticalAlignment = VerticalAlignment.Center;
            calibration.Children.Add(state);
        }
        panel.Children.Add(calibration);
        return panel;
    }

    private static Border Expect(int number, string text)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Kit.Brush("AccentSoft"), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = number.ToString(), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Kit.Brush("Accent"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        var body = Kit.Text(text, "Body", 13, color: Kit.Brush("Ink"));
        body.Margin = new Thickness(10, 1, 0, 0);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);
        return Kit.Card(row, 14);
    }

    // ---- Settings step -----------------------------------------------------

    private UIElement SettingsPage()
    {
        var panel = new StackPanel();
        panel.Children.Add(Header("Adjust how it feels", "The defaults suit most people — change them anytime in Settings."));
        // SwitchPoint runs 0.3–0.7 in 0.05 steps shown as a percent, e.g. 0.45 → "45%"; DwellMs
        // runs 50–1000 in 50 ms steps, e.g. 250 → "250 ms".
        panel.Children.Add(Columns(
            Tile("\uE8AB", "Head turn needed", "How far you turn before switching screens.",
                Kit.SliderRow("", "", "", _settings, nameof(_settings.SwitchPoint), 0.3, 0.7, 0.05, "Slight", "Full", (value) => $"{Math.Round(value * 100):0}%")),
            Tile("\uE916", "Delay before switching", "Quick glances shorter than this are ignored.",
                Kit.SliderRow("", "", "", _settings, nameof(_settings.DwellMs), 50, 1000, 50, "Fast", "Deliberate", (value) => $"{value:0} ms"))));
        var columns = Columns(
            Tile("\uF57C", "Windows & panes", "Also focus the window or pane you look at.", Kit.Switch(_settings, nameof(_settings.FocusWithinScreen), "Windows & panes")),
            Tile("\uE765", "Wait while typing", "Focus stays put while you type.", Kit.Switch(_settings, nameof(_settings.PauseWhileTyping), "Wait while typing")));
        columns.Margin = new Thickness(0, 12, 0, 12);
        panel.Children.Add(columns);
        panel.Children.Add(Tile("\uE8B0", "Learn from clicks", "Each click quietly improves accuracy.", Kit.Switch(_settings, nameof(_settings.LearnFromClicks), "Learn from clicks")));
        return panel;
    }

    private static Border Tile(string glyph, string title, string text, FrameworkElement control)
    {
        var panel = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(IconBadge(glyph, 28));
        var name = Kit.Text(title, "Heading");
        name.Margin = new Thickness(10, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(name);
        panel.Children.Add(head);
        panel.Children.Add(Kit.Text(text, "Caption", 13));
        // Quieter version: reuse the Kit.Switch / SliderRow with a slimmer margin.
        control.Margin = new Thickness(0, 8, 0, 0);
        // Checkbox switches keep their natural width on the left; other controls such as slider
        // rows stretch across the tile.
        control.HorizontalAlignment = control is CheckBox ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        // Hide the wrapper's own label for switches (the tile already has the title).
        if (control is StackPanel wrapper && wrapper.Children.Count > 0)
            wrapper.Children[0].Visibility = Visibility.Collapsed;
        // If the first child is a Grid, collapsing it above hides the whole top row, so the switch
        // is moved out of it to stay visible.
        if (control is StackPanel stack && stack.Children.Count > 0 && stack.Children[0] is Grid topRow)
        {
            // Lift the switch knob out of the row so it sits under the text.
            if (topRow.Children.OfType<Border>().FirstOrDefault() is { } knob)
            {
                topRow.Children.Remove(knob);
                knob.HorizontalAlignment = HorizontalAlignment.Left;
                knob.Margin = new Thickness(0, 4, 0, 0);
                // Inserted at index 1, directly after the collapsed row, so it appears where that
                // row was.
                stack.Children.Insert(1, knob);
            }
        }
        panel.Children.Add(control);
        return Kit.Card(panel, 16);
    }

    // ---- Try it -----------------------------------------------------------

    private UIElement TryIt()
    {
        var panel = new StackPanel();
        panel.Children.Add(Header("Try it out", "Look around your screens. The map highlights the screen you're facing; the dot shows where Glance Switch thinks you're looking."));

        // Kept in a field so gaze updates can reach the current map without rebuilding the page.
        var map = _map = new ScreenMap(_state);
        var facing = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        _facingIcon = Kit.Icon("\uE7B3", 16);
        facing.Children.Add(_facingIcon);
        _facingText = Kit.Text("", "Heading", 15);
        _facingText.Margin = new Thickness(8, 0, 0, 0);
        facing.Children.Add(_facingText);
        // Runs only after _facingIcon and _facingText are assigned, since it writes into them.
        UpdateTryIt();
        var mapStack = new StackPanel();
        mapStack.Children.Add(map);
        mapStack.Children.Add(facing);
        var mapCard = Kit.Card(mapStack, 16);
        // Redraws once the map is in the visual tree.
        map.Loaded += delegate { map.Redraw(); };

        var tasks = new StackPanel();
        tasks.Children.Add(Kit.Text("Your checklist", "Heading", 15));
        // Screen-switch tasks appear only with two or more displays, matching the footer's Skip
        // rule.
        if (_state.Displays.Count >= 2)
        {
            tasks.Children.Add(Task(_screenChanges >= 1, "Look at your other screen"));
            tasks.Children.Add(Task(_screenChanges >= 2, "Look back again"));
        }
        // Needs two toggles, a pause and a resume, before it is ticked.
        tasks.Children.Add(Task(_pauseToggles >= 2, $"Pause and resume with {_settings.HotKey.Display}"));
        var checklist = Kit.Card(tasks, 16);
        checklist.Width = 280;
        checklist.Margin = new Thickness(14, 0, 0, 0);

        var content = new DockPanel();
        content.Children.Add(checklist.DockRight());
        content.Children.Add(mapCard);
        panel.Children.Add(content);

        // Without full calibration the page still renders, but a warning points back to the
        // calibration step.
        if (!IsCalibrated)
        {
            var hint = Kit.Text("Calibrate your screens first (step 3) to try it out.", "Body", 13, color: Kit.Brush("Warning"));
            hint.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(hint);
        }
        return panel;
    }

    private static Grid Task(bool done, string text)
    {
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Done tasks get an accent icon and strikethrough text; pending ones get a tertiary-ink
        // icon.
        var check = Kit.Icon(done ? "\uE930" : "\uEA3A", 18, done ? Kit.Brush("Accent") : Kit.Brush("InkTertiary"));
        check.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(check);
        var t = Kit.Text(text, "Body", 14, color: Kit.Brush("Ink"));
        t.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(t, 1);
        if (done)
            t.TextDecorations = TextDecorations.Strikethrough;
        row.Children.Add(t);
        return row;
    }

    // ---- Done -------------------------------------------------------------

    private UIElement Done()
    {
        // The final page; its Next button calls Finish, and Back is hidden here.
        var panel = new StackPanel();

        var halo = new StackPanel { Orientation = Orientation.Horizontal };
        halo.Children.Add(new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = Kit.Brush("Accent"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = "\uE73E", Style = Kit.Style("Icon"), FontSize = 26, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
        });
        var title = Header("You're all set", "Glance Switch now runs quietly in the system tray. Here's how to reach it.");
        title.Margin = new Thickness(16, 0, 0, 22);
        halo.Children.Add(title);
        panel.Children.Add(halo);

        var card = new StackPanel();
        card.Children.Add(InfoRow("\uE7B3", "Tray icon", "Click the eye in the system tray (by the clock; it may be under the ^ arrow) to pause, recalibrate or open Settings."));
        card.Children.Add(Kit.Divider());
        card.Children.Add(InfoRow("\uE765", "Keyboard shortcut", $"Press {_settings.HotKey.Display} anywhere to pause or resume."));
        card.Children.Add(Kit.Divider());
        // The switch is initialised from the current autostart state when the page is built.
        var login = new CheckBox { Style = Kit.Style("Switch"), IsChecked = GlanceSwitch.Platform.Autostart.Enabled };
        AutomationProperties.SetName(login, "Launch at sign-in");
        // The checked state is written to autostart and then read back, so the switch shows
        // whatever autostart actually reports after the write.
        login.Click += delegate { GlanceSwitch.Platform.Autostart.Enabled = login.IsChecked == true; login.IsChecked = GlanceSwitch.Platform.Autostart.Enabled; };
        var loginRow = InfoRow("\uE7E8", "Launch at sign-in", Info.Login);
        Grid.SetColumn(login, 2);
        loginRow.Children.Add(login);
        card.Children.Add(loginRow);
        panel.Children.Add(Kit.Card(card, 0));
        return panel;
    }

    private static Grid InfoRow(string glyph, string title, string text)
    {
        // The third, auto-sized column is left empty for an optional trailing control, as the Done
        // page does with the launch-at-sign-in switch.
        var row = new Grid { Margin = new Thickness(14) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(IconBadge(glyph));
        var texts = new StackPanel { Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Kit.Text(title, "Heading", 15));
        texts.Children.Add(Kit.Text(text, "Body", 13));
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        return row;
    }
}
