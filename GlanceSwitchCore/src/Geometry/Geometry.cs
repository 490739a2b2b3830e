using System.Text.Json.Serialization;

namespace GlanceSwitch.Core.Geometry;

/// <summary>A point in desktop pixels, or in 0..1 fractions of a screen.</summary>
public readonly record struct PointD(double X, double Y)
{
    public static double Distance(PointD a, PointD b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}

/// <summary>An axis-aligned rectangle; the left and top edges are inside it, the right and
/// bottom edges belong to whatever lies next to it.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    [JsonIgnore] public double Left => X;
    [JsonIgnore] public double Top => Y;
    [JsonIgnore] public double Right => X + Width;
    [JsonIgnore] public double Bottom => Y + Height;
    [JsonIgnore] public double MidX => X + Width / 2;
    [JsonIgnore] public double MidY => Y + Height / 2;

    /// <summary>Shrinks each side by dx and dy; negative values grow it.</summary>
    public RectD Inset(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);

    public bool Contains(PointD p) => p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;
}

/// <summary>One monitor: its stable id, a readable name, its bounds in desktop pixels and its DPI scale.</summary>
public sealed record Display(string Id, string Name, RectD Bounds, double Scale, bool IsInternal);

public static class Displays
{
    /// <summary>The display holding the point, or null when it lies outside every one.</summary>
    public static Display? Containing(PointD point, IReadOnlyList<Display> displays) =>
        displays.FirstOrDefault(d => d.Bounds.Contains(point));
}
