using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlanceSwitch.Core.Settings;

namespace GlanceSwitch.UI;

/// <summary>
/// The building blocks every window is made of, styled from the application resources in
/// App.xaml: text in the named styles, icons, cards, sections of rows, pills, key caps, buttons,
/// toggle switches and sliders bound to a setting.
/// </summary>
internal static class Kit
{
    private static ImageSource? _appIcon;

    public static Style Style(string name) => (Style)Application.Current.Resources[name];

    public static Brush Brush(string name) => (Brush)Application.Current.Resources[name];

    public static TextBlock Text(string text, string style, double? size = null, FontWeight? weight = null, Brush? color = null)
    {
        var block = new TextBlock { Text = text, Style = Style(style) };
        if (size is { } s) block.FontSize = s;
        if (weight is { } w) block.FontWeight = w;
        if (color is not null) block.Foreground = color;
        return block;
    }

    /// <summary>A Segoe Fluent / MDL2 glyph.</summary>
    public static TextBlock Icon(string glyph, double size, Brush? brush = null)
    {
        var icon = new TextBlock { Text = glyph, Style = Style("Icon"), FontSize = size };
        if (brush is not null) icon.Foreground = brush;
        return icon;
    }

    /// <summary>The app's icon, loaded once from the embedded AppIcon.ico.</summary>
    public static Image AppIcon(double size = 32)
    {
        if (_appIcon is null)
        {
            using var stream = typeof(Kit).Assembly.GetManifestResourceStream("AppIcon.ico")!;
            _appIcon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        return new Image { Source = _appIcon, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>A keyboard key, drawn as a small raised cap.</summary>
    public static Border KeyCap(string text) => new()
    {
        Background = Brush("Surface"), BorderBrush = Brush("Border"), BorderThickness = new Thickness(1, 1, 1, 2),
        CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
        Child = Text(text, "Heading", 12),
    };

    /// <summary>A white rounded card; <paramref name="vertical"/> replaces the padding above and below.</summary>
    public static Border Card(UIElement child, double pad = 20, double bottom = 0, double radius = 14, double? vertical = null) => new()
    {
        Background = Brush("Surface"), BorderBrush = Brush("Border"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius), Padding = new Thickness(pad, vertical ?? pad, pad, vertical ?? pad),
        Margin = new Thickness(0, 0, 0, bottom), Child = child,
    };

    /// <summary>A headed group: glyph and title, an optional intro, then the rows in one card.</summary>
    public static StackPanel Section(string glyph, string title, string? intro, params UIElement[] rows)
    {
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 6) };
        header.Children.Add(Icon(glyph, 15, Brush("Accent")));
        var name = Text(title, "Heading", 15);
        name.Margin = new Thickness(8, 0, 0, 0);
        header.Children.Add(name);
        section.Children.Add(header);
        if (intro is not null)
        {
            var text = Text(intro, "Caption", 13);
            text.Margin = new Thickness(4, 0, 0, 10);
            section.Children.Add(text);
        }
        var inner = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            if (i > 0) inner.Children.Add(Divider(12));
            inner.Children.Add(rows[i]);
        }
        section.Children.Add(Card(inner, 16));
        return section;
    }

    /// <summary>A setting: title and subtitle on the left, its control on the right, and the
    /// longer explanation as a tooltip on the row and on an info glyph.</summary>
    public static Grid Row(string title, string? subtitle, string info, UIElement control)
    {
        var row = new Grid { ToolTip = Tip(info) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Label(title, subtitle, info));
        if (control is FrameworkElement framed) framed.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>A slider bound to a number setting: a label row with the value in a badge, the
    /// slider, and the words at its two ends.</summary>
    public static StackPanel SliderRow(string title, string subtitle, string info, AppSettings settings, string property,
        double min, double max, double step, string lowLabel, string highLabel, Func<double, string> format)
    {
        var value = Text("", "Heading", 12, color: Brush("Accent"));
        var badge = new Border { Background = Brush("AccentSoft"), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center, Child = value };
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Label(title, subtitle, info));
        Grid.SetColumn(badge, 1);
        top.Children.Add(badge);

        var slider = new Slider { Minimum = min, Maximum = max, TickFrequency = step, IsSnapToTickEnabled = true,
            SmallChange = step, LargeChange = step, Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetName(slider, title.Length > 0 ? title : subtitle);
        slider.ValueChanged += (_, e) => value.Text = format(e.NewValue);
        slider.SetBinding(RangeBase.ValueProperty, new Binding(property) { Source = settings, Mode = BindingMode.TwoWay });
        value.Text = format(slider.Value);

        var ends = new Grid();
        ends.Children.Add(Text(lowLabel, "Caption", 11));
        var high = Text(highLabel, "Caption", 11);
        high.HorizontalAlignment = HorizontalAlignment.Right;
        ends.Children.Add(high);

        var panel = new StackPanel { ToolTip = info.Length > 0 ? Tip(info) : null };
        panel.Children.Add(top);
        panel.Children.Add(slider);
        panel.Children.Add(ends);
        return panel;
    }

    /// <summary>A toggle switch bound to a true/false setting.</summary>
    public static CheckBox Switch(AppSettings settings, string property, string automationName)
    {
        var box = new CheckBox { Style = Style("Switch") };
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Source = settings, Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    public static Border Pill(string text, PillKind kind = PillKind.Neutral)
    {
        var (back, ink) = kind switch
        {
            PillKind.Good => ("AccentSoft", "Accent"),
            PillKind.Attention => ("WarningSoft", "Warning"),
            _ => ("SurfaceMuted", "InkSecondary"),
        };
        return new Border
        {
            Background = Brush(back), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 3),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            Child = Text(text, "Heading", 12, color: Brush(ink)),
        };
    }

    /// <summary>A hairline, with <paramref name="margin"/> of space above and below it.</summary>
    public static Border Divider(double margin = 0) =>
        new() { Height = 1, Background = Brush("Border"), Margin = new Thickness(0, margin, 0, margin) };

    public static Button Button(string text, Action onClick, bool isPrimary = false, bool large = false)
    {
        var button = new Button
        {
            Content = text,
            Style = Style((large ? "Large" : "") + (isPrimary ? "PrimaryButton" : "SecondaryButton")),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Runs refresh now and on every change of the source, until the window closes.</summary>
    public static void Watch(Window window, INotifyPropertyChanged source, Action refresh)
    {
        PropertyChangedEventHandler handler = (_, _) => refresh();
        source.PropertyChanged += handler;
        window.Closed += (_, _) => source.PropertyChanged -= handler;
        refresh();
    }

    public static T DockTop<T>(this T element) where T : UIElement => Dock(element, System.Windows.Controls.Dock.Top);
    public static T DockBottom<T>(this T element) where T : UIElement => Dock(element, System.Windows.Controls.Dock.Bottom);
    public static T DockLeft<T>(this T element) where T : UIElement => Dock(element, System.Windows.Controls.Dock.Left);
    public static T DockRight<T>(this T element) where T : UIElement => Dock(element, System.Windows.Controls.Dock.Right);

    private static T Dock<T>(T element, Dock side) where T : UIElement
    {
        DockPanel.SetDock(element, side);
        return element;
    }

    private static ToolTip Tip(string info) =>
        new() { Content = new TextBlock { Text = info, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 } };

    /// <summary>Title with an info glyph beside it, and the subtitle under it.</summary>
    private static StackPanel Label(string title, string? subtitle, string info)
    {
        var label = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(Text(title, "Heading"));
        if (info.Length > 0)
        {
            var glyph = Icon("\uE946", 12, Brush("InkTertiary"));
            glyph.Margin = new Thickness(6, 1, 0, 0);
            glyph.ToolTip = Tip(info);
            line.Children.Add(glyph);
        }
        label.Children.Add(line);
        if (!string.IsNullOrEmpty(subtitle)) label.Children.Add(Text(subtitle, "Caption"));
        return label;
    }
}
