/*
 * An Avalonia control that draws each preview rectangle with a translucent blue fill and a 1-pixel
 * outline, then the selected rectangle with a 3-pixel outline and no fill. Both outlines turn
 * orange-red while Blocked is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MelbeFen.Desktop;

/// <summary>
/// Renders layout-edit feedback: preview rectangles and the selected region.
/// </summary>
internal sealed class LayoutEditOverlay : Control
{
    internal IReadOnlyList<Rect> Preview { get; set; } = [];
    internal bool Blocked { get; set; }
    internal Rect? Selected { get; set; }

    public override void Render(DrawingContext context)
    {
        var brush = Blocked ? Brushes.OrangeRed : Brushes.DodgerBlue;
        var pen = new Pen(brush, 1);
        foreach (var rect in Preview)
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, 30, 144, 255)), pen, rect);
        if (Selected is { } selected)
            context.DrawRectangle(null, new Pen(brush, 3), selected);
    }
}
