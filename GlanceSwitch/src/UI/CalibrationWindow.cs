using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using GlanceSwitch.Core.Calibration;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Platform;

namespace GlanceSwitch.UI;

/// <summary>Full-screen calibration window, pinned to the rect of the display the session asks for. A warm-white backdrop, a card with the step text and the target dot. The session drives <c>ShowDisplay</c> for the active screen and <c>Changed</c> with each new view.</summary>
internal sealed class CalibrationWindow : Window
{
    private readonly CalibrationSession _session;
    // Holds the card and the dot, both positioned in window pixels.
    private readonly Canvas _canvas = new();
    private readonly Border _card;
    private readonly TextBlock _icon;     // the system eye glyph, shown in the eye placement step
    private readonly TextBlock _step;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly System.Windows.Controls.ProgressBar _progress;
    private readonly StackPanel _keys;   // the "Space to start · Esc to cancel" hints
    private readonly Grid _dot;
    private readonly Ellipse _ring;
    private readonly Ellipse _center;
    private readonly ScaleTransform _dotScale = new(1, 1);  // eases when sampling starts/stops
    private PointD? _lastDot;
    private Display? _display;  // the monitor this window covers

    public CalibrationWindow(CalibrationSession session)
    {
        _session = session;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(247, 247, 245, 242)); // warm-white wash
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = true;  // activated as soon as it's shown - visibly focused and accessible right away
        FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["UiFont"];
        Foreground = Kit.Brush("Ink");
        Title = "Glance Switch calibration";

        _icon = Kit.Icon("\uE7B3", 40, Kit.Brush("Accent"));
        _icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _icon.Margin = new Thickness(0, 0, 0, 8);

        _step = Kit.Text("", "Eyebrow", 12);
        _step.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _title = Kit.Text("", "Title", 26);
        _title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _title.TextAlignment = TextAlignment.Center;
        _title.Margin = new Thickness(0, 8, 0, 8);
        _subtitle = Kit.Text("", "Body", 15);
        _subtitle.TextAlignment = TextAlignment.Center;
        _subtitle.LineHeight = 22;
        _progress = new System.Windows.Controls.ProgressBar { Width = 280, Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 14, 0, 0), Foreground = Kit.Brush("Accent"), Background = Kit.Brush("Border"), BorderThickness = new Thickness(0) };
        _keys = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        _keys.Children.Add(Kit.KeyCap("Space"));
        _keys.Children.Add(new TextBlock { Text = " start", Foreground = Kit.Brush("InkSecondary"), Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        _keys.Children.Add(Kit.KeyCap("Esc"));
        _keys.Children.Add(new TextBlock { Text = " cancel", Foreground = Kit.Brush("InkSecondary"), VerticalAlignment = System.Windows.VerticalAlignment.Center });

        var inner = new StackPanel();
        foreach (UIElement e in new UIElement[] { _icon, _step, _title, _subtitle, _progress, _keys }) inner.Children.Add(e);
        _card = Kit.Card(inner, radius: 30, vertical: 22);
        _card.Width = 600;
        _card.Padding = new Thickness(36, 26, 36, 26);

        _ring = new Ellipse { Width = 68, Height = 68, StrokeThickness = 2 };
        _center = new Ellipse { Width = 14, Height = 14 };
        _dot = new Grid { Width = 68, Height = 68, RenderTransform = _dotScale, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5) };
        _dot.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 3, Direction = 270, Opacity = 0.08 };
        _dot.Children.Add(_ring);
        _dot.Children.Add(_center);

        _canvas.Children.Add(_card);
        _canvas.Children.Add(_dot);
        Content = _canvas;

        session.ShowDisplay += MoveTo;
        session.Changed += Render;
        // Re-layout for the new size without animating the dot.
        SizeChanged += (_, _) => Render(_session.View, animate: false);
        Closed += (_, _) => { session.ShowDisplay -= MoveTo; session.Changed -= Render; };
    }

    /// <summary>Show this window and pin it to the display's rect (the full screen, not just the work area behind the taskbar).</summary>
    private void MoveTo(Display display)
    {
        _display = display;
        if (!IsVisible) Show();
        nint hwnd = new WindowInteropHelper(this).Handle;
        RectD r = display.Bounds;
        // Placement goes through SetWindowPos in device pixels, so the whole display rect is
        // covered whatever the DPI. 0x0040 is SWP_SHOWWINDOW.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, (int)r.X, (int)r.Y, (int)r.Width, (int)r.Height, 0x0040);
        // The same placement is repeated once the dispatcher is idle, since a first Show on a new
        // display can be resized again after this call returns.
        Dispatcher.BeginInvoke(() => Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, (int)r.X, (int)r.Y, (int)r.Width, (int)r.Height, 0), DispatcherPriority.Background);
        WindowSystem.BringToFront(hwnd);
        Activate();
        Focus();
        // Clearing the last position makes the next Render place the dot directly rather than
        // animating it in from the old screen.
        _lastDot = null;  // the dot is placed directly on a new display
        Render(_session.View, animate: false);
    }

    private void Render(CalibrationView view) => Render(view, animate: true);

    private void Render(CalibrationView view, bool animate)
    {
        _icon.Visibility = view.EyeIcon ? Visibility.Visible : Visibility.Collapsed;
        _icon.Text = "\uE7B3";
        _step.Text = view.Step.ToUpperInvariant();
        _title.Text = view.Title;
        _subtitle.Text = view.Subtitle;
        _progress.Visibility = view.Progress is null ? Visibility.Collapsed : Visibility.Visible;
        // Key hints and the progress bar take turns: the hints show only while there is no
        // progress value.
        _keys.Visibility = view.Progress is null ? Visibility.Visible : Visibility.Collapsed;
        if (view.Progress is { } p) _progress.Value = p;
        double w = ActualWidth, h = ActualHeight;
        // Before the first layout the size is zero; the texts are already set, and positioning
        // waits for SizeChanged to call back.
        if (w <= 0 || h <= 0) return;

        // Card centered horizontally, a little below the middle of the screen.
        _card.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_card, (w - _card.DesiredSize.Width) / 2);
        // On a 1080-high screen with a 200-high card, the top is 540 + 140 - 100 = 480.
        Canvas.SetTop(_card, h * 0.5 + 140 - _card.DesiredSize.Height / 2);

        _ring.Fill = view.Sampling ? Kit.Brush("AccentSoft") : Kit.Brush("Surface");
        _ring.Stroke = view.Sampling ? Kit.Brush("Accent") : Kit.Brush("Border");
        _center.Fill = view.Sampling ? Kit.Brush("Accent") : Kit.Brush("Ink");
        // Animations run on every render, including renders where Sampling is unchanged; starting
        // again from the current value toward the same target leaves the scale where it is.
        double s = view.Sampling ? 0.85 : 1.0;  // ease the dot in/out as sampling starts and stops
        _dotScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(s, TimeSpan.FromMilliseconds(300)));
        _dotScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(s, TimeSpan.FromMilliseconds(300)));

        if (view.Dot is not { } dot) { _dot.Visibility = Visibility.Collapsed; return; }
        _dot.Visibility = Visibility.Visible;
        // Dot is in 0..1 screen fractions; 34 is half of the 68-pixel dot, so its center sits on
        // the point. For example, 0.5 on a 1920-wide screen gives a left of 926.
        double cx = dot.X * w - 34, cy = dot.Y * h - 34;
        // First appearance: place it directly - no fly-in across the screen.
        if (!animate || _lastDot is null) { _dot.BeginAnimation(Canvas.LeftProperty, null); _dot.BeginAnimation(Canvas.TopProperty, null); Canvas.SetLeft(_dot, cx); Canvas.SetTop(_dot, cy); }
        else if (_lastDot != dot)
        {
            // On a move: a gentle springy overshoot ends the jump nearly still.
            var ease = new BackEase { Amplitude = 0.25, EasingMode = EasingMode.EaseOut };
            _dot.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(cx, TimeSpan.FromMilliseconds(500)) { EasingFunction = ease });
            _dot.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(cy, TimeSpan.FromMilliseconds(500)) { EasingFunction = ease });
        }
        // Stored even on a direct placement, so the next change of target animates from here.
        _lastDot = dot;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                _session.Escape();
                e.Handled = true;
                break;
            case Key.Space:
            case Key.Enter:
                // Enter does the same as Space, although only Space appears in the hints.
                _session.Begin();
                e.Handled = true;
                break;
        }
        // Base still runs for handled keys; Handled only stops the event bubbling further.
        base.OnKeyDown(e);
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // A fullscreen calibration window must stay in front. If the user switches away mid-flow (alt-tab,
        // a click, a Windows popup), pull this one back on top until the session ends.
        if (!_session.IsRunning || _display is null) return;
        // Deferred to Background priority so the activation change that triggered this finishes
        // before the window is raised again; the session state is checked again inside, in case
        // calibration ended in the meantime.
        Dispatcher.BeginInvoke(() =>
        {
            if (_session.IsRunning && IsVisible) WindowSystem.BringToFront(new WindowInteropHelper(this).Handle);
        }, DispatcherPriority.Background);
    }
}
