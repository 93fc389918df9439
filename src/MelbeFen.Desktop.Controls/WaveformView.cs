/*
 * Draws a track's peak waveform, loop region and playhead, and turns pointer and wheel input into
 * requests. Most setters store into fields and call InvalidateVisual. Render and TimeAt share one
 * mapping from time to x: the view starts at _viewStartMilliseconds and spans VisibleMilliseconds
 * across the control width. A press followed by release seeks, and a move past the drag threshold
 * selects a loop. The wheel changes zoom or scroll and raises ViewChanged. The control never moves
 * its own playhead; the position changes only through PositionMilliseconds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace MelbeFen.Desktop;

/// <summary>
/// Track waveform with playhead and A/B loop. A click seeks, a drag selects a loop,
/// the wheel scrolls the visible range, Ctrl+wheel zooms time and Shift+wheel zooms amplitude.
/// </summary>
public sealed class WaveformView : Control
{
    /// <summary>
    /// Styled so that styles can set it; AffectsRender in the static constructor redraws the
    /// control when it changes.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<WaveformView, IBrush?>(nameof(Background));
    public static readonly StyledProperty<IBrush?> PlayheadBrushProperty =
        AvaloniaProperty.Register<WaveformView, IBrush?>(nameof(PlayheadBrush), Brushes.White);

    /// <summary>
    /// Horizontal distance only: vertical movement never turns a press into a drag.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// Peaks divide the whole duration into equal slices, so slice i covers time i/Count of the
    /// track. A peak of 1.0 fills half the height at gain 1 and vertical zoom 1.
    /// </summary>
    private IReadOnlyList<float> _peaks = Array.Empty<float>();
    private long _positionMilliseconds;
    private long _durationMilliseconds;
    private long _loopStartMilliseconds;
    private long _loopEndMilliseconds;
    private bool _loopEnabled;
    private double _amplitudeGain = 1.0;
    private double _horizontalZoom = 1.0;
    private double _verticalZoom = 1.0;
    /// <summary>
    /// Time at the left edge of the view, kept within 0 to duration minus the visible span by
    /// ClampViewStart.
    /// </summary>
    private long _viewStartMilliseconds;
    /// <summary>
    /// Non-null from a left press until release or capture loss. _dragging stays true from the
    /// first move past the threshold until the gesture ends.
    /// </summary>
    private Point? _pressPoint;
    private bool _dragging;

    static WaveformView()
    {
        AffectsRender<WaveformView>(BackgroundProperty, PlayheadBrushProperty);
    }

    public IReadOnlyList<float> Peaks { get => _peaks; set { _peaks = value ?? Array.Empty<float>(); InvalidateVisual(); } }
    public long DurationMilliseconds
    {
        get => _durationMilliseconds;
        // The visible span depends on the duration, so the view start is clamped again.
        set { _durationMilliseconds = Math.Max(0, value); _viewStartMilliseconds = ClampViewStart(_viewStartMilliseconds); InvalidateVisual(); }
    }
    /// <summary>
    /// Playhead and loop times are not clamped here; Render clamps the loop edges and hides a
    /// playhead that falls outside the view.
    /// </summary>
    public long PositionMilliseconds { get => _positionMilliseconds; set { _positionMilliseconds = value; InvalidateVisual(); } }
    public long LoopStartMilliseconds { get => _loopStartMilliseconds; set { _loopStartMilliseconds = value; InvalidateVisual(); } }
    public long LoopEndMilliseconds { get => _loopEndMilliseconds; set { _loopEndMilliseconds = value; InvalidateVisual(); } }
    public bool LoopEnabled { get => _loopEnabled; set { _loopEnabled = value; InvalidateVisual(); } }
    public double AmplitudeGain
    {
        get => _amplitudeGain;
        // Zero, negative, NaN or infinite gain falls back to 1.
        set { _amplitudeGain = double.IsFinite(value) && value > 0 ? value : 1.0; InvalidateVisual(); }
    }
    public double HorizontalZoom
    {
        get => _horizontalZoom;
        // Clamped to 1..64 and the view start is re-clamped, because zooming shrinks the visible
        // span. Example: a duration of 120000 at zoom 4 shows 30000, so the view start may range
        // from 0 to 90000.
        set { _horizontalZoom = double.IsFinite(value) ? Math.Clamp(value, 1, 64) : 1; _viewStartMilliseconds = ClampViewStart(_viewStartMilliseconds); InvalidateVisual(); }
    }
    public double VerticalZoom
    {
        get => _verticalZoom;
        set { _verticalZoom = double.IsFinite(value) ? Math.Clamp(value, 1, 16) : 1; InvalidateVisual(); }
    }
    public long ViewStartMilliseconds
    {
        get => _viewStartMilliseconds;
        set { _viewStartMilliseconds = ClampViewStart(value); InvalidateVisual(); }
    }
    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? PlayheadBrush { get => GetValue(PlayheadBrushProperty); set => SetValue(PlayheadBrushProperty, value); }
    /// <summary>
    /// A plain property without invalidation: a new brush shows at the next render.
    /// </summary>
    public IBrush WaveColor { get; set; } = Brushes.Cyan;
    public event EventHandler<long>? SeekRequested;
    public event EventHandler? ViewChanged;
    public event EventHandler<(long StartMilliseconds, long EndMilliseconds)>? LoopSelectionChanged;

    /// <summary>
    /// Example: 100000 ms at zoom 3 gives 33333. The minimum of 1 keeps Render's division by the
    /// span nonzero whenever a duration exists.
    /// </summary>
    private long VisibleMilliseconds => _durationMilliseconds <= 0 ? 0 : Math.Max(1, (long)Math.Round(_durationMilliseconds / _horizontalZoom));

    /// <summary>
    /// At zoom 1 the upper bound is 0, so the view cannot scroll.
    /// </summary>
    private long ClampViewStart(long value) => Math.Clamp(value, 0, Math.Max(0, _durationMilliseconds - VisibleMilliseconds));

    /// <summary>Scrolls the zoomed view so the given time is on screen.</summary>
    public void EnsureVisible(long milliseconds)
    {
        // At zoom 1 the whole track is visible, so there is nothing to scroll.
        if (_durationMilliseconds <= 0 || _horizontalZoom <= 1) return;
        var visible = VisibleMilliseconds;
        if (milliseconds >= _viewStartMilliseconds && milliseconds < _viewStartMilliseconds + visible) return;
        // Puts the target a tenth of the span from the left edge. Example: span 30000 and target
        // 50000 give a start of 47000, after clamping.
        ViewStartMilliseconds = milliseconds - visible / 10;
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Background ?? Brush.Parse("#10171F"), bounds);
        // The background is filled first, so a tiny or empty control still shows it.
        if (bounds.Width <= 1 || bounds.Height <= 1 || _durationMilliseconds <= 0) return;
        var visible = (double)VisibleMilliseconds;
        // Gives a negative x or one past the width for times outside the view; callers clamp or
        // skip those.
        double X(long milliseconds) => (milliseconds - _viewStartMilliseconds) / visible * bounds.Width;
        if (_peaks.Count > 0)
        {
            var pen = new Pen(WaveColor, 1);
            var center = bounds.Height / 2;
            // One vertical line per pixel column, drawn at x + .5 so the 1-unit pen sits on the
            // pixel rather than across two.
            for (var x = 0; x < (int)bounds.Width; x++)
            {
                var time = _viewStartMilliseconds + x / bounds.Width * visible;
                // Example: width 600, start 0, span 30000, x 300 gives time 15000. With a duration
                // of 120000 and 1200 peaks that is index 150. The clamp covers time equal to the
                // duration.
                var index = Math.Clamp((int)(time / _durationMilliseconds * _peaks.Count), 0, _peaks.Count - 1);
                // Capped at the half-height, so high gain or zoom never draws past the control.
                var amplitude = Math.Min(center, _peaks[index] * _amplitudeGain * _verticalZoom * center);
                context.DrawLine(pen, new Point(x + .5, center - amplitude), new Point(x + .5, center + amplitude));
            }
        }
        // The loop is drawn whenever its end is after its start; LoopEnabled only picks between
        // two fill brushes.
        if (_loopEndMilliseconds > _loopStartMilliseconds)
        {
            var start = Math.Clamp(X(_loopStartMilliseconds), 0, bounds.Width);
            var end = Math.Clamp(X(_loopEndMilliseconds), 0, bounds.Width);
            // At least 1 wide, so the band stays visible when both edges clamp to the same border.
            var area = new Rect(start, 0, Math.Max(1, end - start), bounds.Height);
            context.FillRectangle(Brush.Parse(_loopEnabled ? "#3316B8F3" : "#1416B8F3"), area);
            context.DrawLine(new Pen(Brush.Parse("#16B8F3"), 1.5), new Point(start, 0), new Point(start, bounds.Height));
            context.DrawLine(new Pen(Brush.Parse("#F2B632"), 1.5), new Point(end, 0), new Point(end, bounds.Height));
        }
        var playhead = X(_positionMilliseconds);
        if (playhead >= 0 && playhead <= bounds.Width)
            context.DrawLine(new Pen(PlayheadBrush ?? Brushes.White, 1.5), new Point(playhead, 0), new Point(playhead, bounds.Height));
    }

    /// <summary>
    /// Inverse of Render's mapping, with x clamped to the control. Example: width 600, start 47000,
    /// span 30000, x 150 gives 54500. Returns 0 without a width or duration.
    /// </summary>
    internal long TimeAt(double x)
    {
        if (Bounds.Width <= 0 || _durationMilliseconds <= 0) return 0;
        return Math.Clamp(_viewStartMilliseconds + (long)Math.Round(Math.Clamp(x / Bounds.Width, 0, 1) * VisibleMilliseconds), 0, _durationMilliseconds);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_durationMilliseconds <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _pressPoint = e.GetPosition(this);
        _dragging = false;
        // Capture keeps move and release events coming when the pointer leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressPoint is not { } press) return;
        var point = e.GetPosition(this);
        // The threshold applies only before the drag starts; after that, every move updates the
        // selection.
        if (!_dragging && Math.Abs(point.X - press.X) < DragThreshold) return;
        _dragging = true;
        // Min and Max make a leftward drag work. The fields are written directly as a live
        // preview; the final range is reported on release.
        _loopStartMilliseconds = TimeAt(Math.Min(press.X, point.X));
        _loopEndMilliseconds = TimeAt(Math.Max(press.X, point.X));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pressPoint is not { } press) return;
        // The flag is read before the gesture state is cleared, which the capture release below
        // may also do through OnPointerCaptureLost.
        var dragged = _dragging;
        _pressPoint = null;
        _dragging = false;
        e.Pointer.Capture(null);
        var point = e.GetPosition(this);
        if (dragged)
        {
            var start = TimeAt(Math.Min(press.X, point.X));
            var end = TimeAt(Math.Max(press.X, point.X));
            // A drag whose ends map to the same time, such as two points clamped past one border,
            // reports nothing.
            if (end > start)
                LoopSelectionChanged?.Invoke(this, (start, end));
        }
        else
        {
            // Only reports the time; the owner decides whether to set PositionMilliseconds.
            SeekRequested?.Invoke(this, TimeAt(point.X));
        }
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture ends the gesture without a seek or a loop event.
        _pressPoint = null;
        _dragging = false;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_durationMilliseconds <= 0 || e.Delta.Y == 0) return;
        // The two factors are reciprocal (1.25 × 0.8 = 1), so one notch in and one notch out
        // restore the zoom.
        var factor = e.Delta.Y > 0 ? 1.25 : 0.8;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var anchor = TimeAt(e.GetPosition(this).X);
            var ratio = Bounds.Width > 0 ? Math.Clamp(e.GetPosition(this).X / Bounds.Width, 0, 1) : 0;
            HorizontalZoom = _horizontalZoom * factor;
            // Keeps the time under the pointer at the same screen fraction. Example: x 150 of 600
            // (ratio .25), anchor 54500, zoom 4→5 on 120000 gives span 24000 and start 54500 −
            // 6000 = 48500.
            ViewStartMilliseconds = anchor - (long)Math.Round(ratio * VisibleMilliseconds);
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            VerticalZoom = _verticalZoom * factor;
        }
        else if (_horizontalZoom > 1)
        {
            // A notch scrolls a tenth of the span, e.g. 3000 for a span of 30000. A positive delta
            // moves toward earlier times.
            ViewStartMilliseconds = _viewStartMilliseconds - (long)Math.Round(Math.Sign(e.Delta.Y) * VisibleMilliseconds / 10.0);
        }
        else
        {
            // Left unhandled at zoom 1 so the wheel event can still scroll a parent.
            return;
        }
        ViewChanged?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }
}
