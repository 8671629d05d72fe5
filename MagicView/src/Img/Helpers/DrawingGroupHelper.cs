using System.Windows.Media;

namespace Img.Helpers;

/// <summary>
/// Builds icon drawings from the geometries in the application's resources.
/// </summary>
public static class DrawingGroupHelper
{
    /// <summary>
    /// The geometry under key drawn in the normal and in the hover colour; both null when the
    /// key holds no geometry.
    /// </summary>
    public static (DrawingGroup?, DrawingGroup?) GetNameToIcon(string key, Color normalColor, Color hoverColor)
    {
        var geometry = ResourceHelper.FindResource<Geometry>(key);
        if (geometry == null)
            return (null, null);
        return (ToDrawing(geometry, normalColor), ToDrawing(geometry, hoverColor));
    }

    /// <summary>
    /// Filled and stroked, so both outline and filled icons show.
    /// </summary>
    private static DrawingGroup ToDrawing(Geometry geometry, Color color)
    {
        var brush = new SolidColorBrush(color);
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(brush, new Pen(brush, 1.5), geometry));
        group.Freeze();
        return group;
    }
}
