/*
 * Draws a segmented left/right peak meter, either as two vertical bars with a dB scale between
 * them or as two horizontal rows. SetLevels stores linear levels and requests a redraw, and Render
 * converts them to dB and lights every segment at or below that level. Segments span -30 dB to +3
 * dB, and SegmentColor picks one of three colour bands by the segment's dB value. Background,
 * label and unlit-segment colours follow the light or dark theme variant.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace MelbeFen.Desktop;

public sealed class StereoLevelMeter : Control
{
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    private float _left;
    private float _right;
    private static readonly Typeface LabelTypeface = new("Consolas");

    internal static Color BackgroundColor(ThemeVariant variant)
        => variant == ThemeVariant.Light ? Colors.White : Color.Parse("#050708");

    internal static Color LabelColor(ThemeVariant variant)
        => variant == ThemeVariant.Light ? Colors.Black : Colors.White;

    internal static Color InactiveSegmentColor(ThemeVariant variant)
        => variant == ThemeVariant.Light ? Color.Parse("#D8DEE5") : Color.Parse("#122117");

    /// <summary>
    /// From 1 dB upward one colour, from -2 dB up to 1 dB a second, and everything lower a third.
    /// </summary>
    internal static Color SegmentColor(double decibels)
        => Color.Parse(decibels >= 1.0 ? "#F00000" : decibels >= -2.0 ? "#D6FF50" : "#00D53A");

    public void SetLevels(float left, float right)
    {
        // 1.4 linear is about +2.9 dB, just under the +3 dB top segment.
        _left = Math.Clamp(left, 0f, 1.4f);
        _right = Math.Clamp(right, 0f, 1.4f);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var labelBrush = new SolidColorBrush(LabelColor(ActualThemeVariant));
        context.FillRectangle(new SolidColorBrush(BackgroundColor(ActualThemeVariant)), new Rect(Bounds.Size));
        if (Orientation == Orientation.Horizontal) { RenderHorizontal(context, labelBrush); return; }
        // 13 pixels below the bars are reserved for the LEFT/RIGHT captions.
        const double scaleWidth = 24;
        const double labelGap = 2;
        const double bottomReserve = 13;
        var meterHeight = Math.Max(20, Bounds.Height - bottomReserve);
        // About 7 pixels per segment, kept between 12 and 28: a height of 213 gives a meter of 200
        // and 28 segments of about 7.1 pixels.
        var segments = Math.Clamp((int)(meterHeight / 7), 12, 28);
        var segment = meterHeight / segments;
        // Two equal bars share the width left over after the scale column and four gaps, each at
        // least 8 pixels.
        var barWidth = Math.Max(8, (Bounds.Width - scaleWidth - labelGap * 4) / 2);
        var leftX = labelGap;
        var scaleX = leftX + barWidth + labelGap;
        var rightX = scaleX + scaleWidth + labelGap;
        var leftDb = LinearToDb(_left);
        var rightDb = LinearToDb(_right);
        for (var i = 0; i < segments; i++)
        {
            var progress = (double)i / Math.Max(1, segments - 1);
            // Segment i covers an even step from -30 at the bottom to +3 at the top.
            var db = -30.0 + progress * 33.0;
            // Segments are stacked upward from the bottom of the meter area.
            var y = meterHeight - (i + 1) * segment;
            var color = SegmentColor(db);
            var inactive = InactiveSegmentColor(ActualThemeVariant);
            var leftBrush = new SolidColorBrush(leftDb >= db ? color : inactive);
            var rightBrush = new SolidColorBrush(rightDb >= db ? color : inactive);
            context.FillRectangle(leftBrush, new Rect(leftX, y + 1,
                barWidth, Math.Max(2, segment - 2)));
            context.FillRectangle(rightBrush, new Rect(rightX, y + 1, barWidth, Math.Max(2, segment - 2)));
            // Labels every segments/10 segments plus the top one: 28 segments label every second
            // segment.
            if (i % Math.Max(1, segments / 10) == 0 || i == segments - 1)
            {
                var label = new FormattedText(Math.Round(db).ToString("0", CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    LabelTypeface, 7, labelBrush);
                context.DrawText(label, new Point(scaleX + (scaleWidth - label.Width) / 2, y - 1));
            }
        }
        DrawLabel(context, "LEFT", leftX, meterHeight, barWidth, labelBrush);
        DrawLabel(context, "RIGHT", rightX, meterHeight, barWidth, labelBrush);
    }

    private void RenderHorizontal(DrawingContext context, IBrush labelBrush)
    {
        // 22 pixels are held back, mostly for the L/R captions left of the cells at x = 18.
        var width = Math.Max(1, Bounds.Width - 22);
        var cell = width / 28;
        for (var row = 0; row < 2; row++)
        {
            DrawLabel(context, row == 0 ? "L" : "R", 0, row * 12, 14, labelBrush);
            var db = LinearToDb(row == 0 ? _left : _right);
            for (var i = 0; i < 28; i++)
            {
                // The same -30 to +3 dB range split across 28 fixed cells.
                var segmentDb = -30 + i * 33.0 / 27;
                context.FillRectangle(new SolidColorBrush(db >= segmentDb ? SegmentColor(segmentDb) : InactiveSegmentColor(ActualThemeVariant)),
                    new Rect(18 + i * cell, 2 + row * 12, Math.Max(.5, cell - 2), 9));
            }
        }
        foreach (var label in new[] { -30, -15, 0, 3 })
            DrawLabel(context, label.ToString(CultureInfo.InvariantCulture), 10 + (label + 30) / 33.0 * (width - 10), 25, 20, labelBrush);
    }

    private static void DrawLabel(DrawingContext context, string label, double x, double y, double width, IBrush brush)
    {
        var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            LabelTypeface, 7, brush);
        context.DrawText(text, new Point(x + (width - text.Width) / 2, y + 2));
    }

    /// <summary>
    /// Levels at or below 0.00001 map to -60 dB, which avoids the log of zero and stays below every
    /// segment.
    /// </summary>
    private static double LinearToDb(float value)
        => value <= 0.00001f ? -60 : 20 * Math.Log10(value);
}
