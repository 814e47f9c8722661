/*
 * Declares the brushes for normal and hover states, a content string and stroke settings (brush,
 * thickness, line join, both caps) that an implementer exposes for styling.
 */
using System.Windows.Media;

namespace GMap.NET.WindowsPresentation
{
    public interface IAppearance
    {
        Brush Foreground { get; set; }

        Brush Background { get; set; }

        Brush HoverForeground { get; set; }

        Brush HoverBackground { get; set; }

        string ContentText { get; set; }

        Brush Stroke { get; set; }

        double StrokeThickness { get; set; }

        PenLineJoin StrokeLineJoin { get; set; }

        PenLineCap StrokeStartLineCap { get; set; }

        PenLineCap StrokeEndLineCap { get; set; }

    }
}
