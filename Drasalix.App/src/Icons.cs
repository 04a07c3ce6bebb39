/*
 * Turns a named IconData path into a square PathIcon, so ribbon icons need no image files.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Drasalix.App;

// Ribbon icons as geometry — no font or image resources needed.
public static class Icons
{
    public static Control Get(string key, double size = 16, IBrush? brush = null)
    {
        // Unknown keys fall back to the "Info" path, so a mistyped key shows a generic icon.
        var data = IconData.Paths.TryGetValue(key, out var d) ? d : IconData.Paths["Info"];
        return new PathIcon
        {
            Data = StreamGeometry.Parse(data),
            Width = size,
            Height = size,
            Foreground = brush ?? Look.IconBrush
        };
    }
}
