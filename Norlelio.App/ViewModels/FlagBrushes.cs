using Avalonia;
using Avalonia.Media;
using Norlelio.Core;

namespace Norlelio.App.ViewModels;

/// <summary>
/// Paints a country flag from its <see cref="CountryFlags"/> design: stripes as a gradient with
/// hard stops, a Nordic cross as a small drawing.
/// </summary>
public static class FlagBrushes
{
    /// <summary>Null for a code with no known flag, so the caller shows its badge instead.</summary>
    public static IBrush? Of(string? countryCode) => CountryFlags.Of(countryCode) switch
    {
        null => null,
        { Kind: FlagKind.NordicCross } design => Cross(design),
        // Horizontal stripes run from top to bottom, vertical ones from left to right.
        var design => Stripes(design.Colors, design.Kind == FlagKind.Horizontal
            ? new RelativePoint(0, 1, RelativeUnit.Relative)
            : new RelativePoint(1, 0, RelativeUnit.Relative)),
    };

    private static LinearGradientBrush Stripes(string[] colors, RelativePoint end)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = end,
        };
        // Two stops per stripe, at its two edges, leave no blend between neighbours.
        for (var i = 0; i < colors.Length; i++)
        {
            var color = Color.Parse(colors[i]);
            brush.GradientStops.Add(new GradientStop(color, (double)i / colors.Length));
            brush.GradientStops.Add(new GradientStop(color, (double)(i + 1) / colors.Length));
        }
        return brush;
    }

    // A 16×10 field with the cross's upright off-centre towards the hoist; the inner colour, where
    // there is one, is a narrower cross on top.
    private static DrawingBrush Cross(FlagDesign design)
    {
        var group = new DrawingGroup();
        Add(group, design.Colors[0], new Rect(0, 0, 16, 10));
        Add(group, design.Colors[1], new Rect(5, 0, 2, 10));
        Add(group, design.Colors[1], new Rect(0, 4, 16, 2));
        if (design.Inner is { } inner)
        {
            Add(group, inner, new Rect(5.5, 0, 1, 10));
            Add(group, inner, new Rect(0, 4.5, 16, 1));
        }
        return new DrawingBrush(group) { Stretch = Stretch.Fill };
    }

    private static void Add(DrawingGroup group, string color, Rect area) =>
        group.Children.Add(new GeometryDrawing
        {
            Brush = new SolidColorBrush(Color.Parse(color)),
            Geometry = new RectangleGeometry(area),
        });
}
