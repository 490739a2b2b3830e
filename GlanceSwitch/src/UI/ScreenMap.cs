/*
 * Draws a scaled plan of all displays from the shared AppState, fitted and centred inside the
 * canvas. Each Redraw throws away every child and rebuilds the tiles and the gaze dot from the
 * current state; it runs on every size change and whenever a caller invokes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.UI;

/// <summary>
/// A miniature plan of the virtual desktop: each screen as a tile, the one currently faced
/// outlined, and the current gaze as a dot. Redrawn on refresh rather than animated.
/// </summary>
internal sealed class ScreenMap : Canvas
{
    private readonly AppState _state;

    public ScreenMap(AppState state)
    {
        _state = state;
        Height = 190;
        ClipToBounds = true;
        SizeChanged += (_, _) => Redraw();
    }

    public void Redraw()
    {
        Children.Clear();
        var displays = _state.Displays;
        // Before the first layout pass ActualWidth is 0, so nothing is drawn; the later
        // SizeChanged event triggers a real redraw.
        if (displays.Count == 0 || ActualWidth <= 0)
        {
            return;
        }

        var minX = displays.Min(d => d.Bounds.Left);
        var minY = displays.Min(d => d.Bounds.Top);
        var maxX = displays.Max(d => d.Bounds.Right);
        var maxY = displays.Max(d => d.Bounds.Bottom);
        var spanX = maxX - minX;
        var spanY = maxY - minY;
        // One uniform scale keeps the desktop's aspect ratio, leaving at least 10 px on each side.
        // Example: a span of 3840×1080 on a 400×190 canvas gives min(380/3840, 170/1080) ≈ 0.099,
        // and ox = (400 − 3840 × 0.099) / 2 ≈ 10.
        var scale = Math.Min((ActualWidth - 20) / spanX, (ActualHeight - 20) / spanY);
        var ox = (ActualWidth - spanX * scale) / 2;
        var oy = (ActualHeight - spanY * scale) / 2;

        // Maps desktop coordinates to canvas coordinates by shifting by the desktop's top-left
        // corner, scaling, then adding the centring offset.
        Point Map(PointD p) => new(ox + (p.X - minX) * scale, oy + (p.Y - minY) * scale);

        foreach (var d in displays)
        {
            var p = Map(new PointD(d.Bounds.Left, d.Bounds.Top));
            var tile = new Border
            {
                Width = d.Bounds.Width * scale - 6,
                Height = d.Bounds.Height * scale - 6,
                CornerRadius = new CornerRadius(8),
                Background = d.Id == _state.FacingId ? Kit.Brush("AccentSoft") : Kit.Brush("Surface"),
                BorderBrush = d.Id == _state.FacingId ? Kit.Brush("Accent") : Kit.Brush("Border"),
                BorderThickness = new Thickness(d.Id == _state.FacingId ? 2 : 1),
                Child = new TextBlock
                {
                    Text = d.Name,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = d.Id == _state.FacingId ? Kit.Brush("Accent") : Kit.Brush("InkSecondary"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(6)
                }
            };
            // The 3 px inset pairs with the 6 px size reduction above, so adjacent tiles show a 6
            // px gap.
            SetLeft(tile, p.X + 3);
            SetTop(tile, p.Y + 3);
            Children.Add(tile);
        }

        if (_state.GazePoint is { } g)
        {
            var p = Map(g);
            var dot = new Ellipse { Width = 14, Height = 14, Fill = Kit.Brush("Accent"), Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2 };
            // Subtracting half of the 14 px size centres the dot on the gaze point.
            SetLeft(dot, p.X - 7);
            SetTop(dot, p.Y - 7);
            Children.Add(dot);
        }
    }
}
