/*
 * Draws a stem's peak waveform, an optional loop region and a playhead, and turns left clicks into
 * seek times. Callers push peaks, position, duration and loop bounds through properties that
 * trigger a redraw. Render maps each pixel column to one peak and each time to an x position
 * through the duration, while TimeAt does the reverse mapping for clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace MelbeFen.Desktop;

public sealed class StemWaveformView : Control
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<StemWaveformView, IBrush?>(nameof(Background));
    public static readonly StyledProperty<IBrush?> PlayheadBrushProperty =
        AvaloniaProperty.Register<StemWaveformView, IBrush?>(nameof(PlayheadBrush), Brushes.White);

    private IReadOnlyList<float> _peaks = Array.Empty<float>();
    private double _positionMilliseconds;
    private long _durationMilliseconds = 1;
    private long _loopStartMilliseconds;
    private long _loopEndMilliseconds;
    private bool _loopEnabled;
    private double _amplitudeGain = 1.0;

    public IReadOnlyList<float> Peaks { get => _peaks; set { _peaks = value ?? Array.Empty<float>(); InvalidateVisual(); } }
    public double PositionMilliseconds { get => _positionMilliseconds; set { _positionMilliseconds = value; InvalidateVisual(); } }
    /// <summary>
    /// Held at 1 or more so the time-to-x divisions in Render never divide by zero.
    /// </summary>
    public long DurationMilliseconds { get => _durationMilliseconds; set { _durationMilliseconds = Math.Max(1, value); InvalidateVisual(); } }
    public long LoopStartMilliseconds { get => _loopStartMilliseconds; set { _loopStartMilliseconds = value; InvalidateVisual(); } }
    public long LoopEndMilliseconds { get => _loopEndMilliseconds; set { _loopEndMilliseconds = value; InvalidateVisual(); } }
    public bool LoopEnabled { get => _loopEnabled; set { _loopEnabled = value; InvalidateVisual(); } }
    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public double AmplitudeGain
    {
        get => _amplitudeGain;
        // Non-finite, zero or negative gains fall back to 1.0.
        set { _amplitudeGain = double.IsFinite(value) && value > 0 ? value : 1.0; InvalidateVisual(); }
    }
    public IBrush WaveColor { get; set; } = Brushes.Cyan;
    public IBrush? PlayheadBrush { get => GetValue(PlayheadBrushProperty); set => SetValue(PlayheadBrushProperty, value); }
    /// <summary>
    /// Raised with the clicked time in milliseconds.
    /// </summary>
    public event EventHandler<long>? SeekRequested;

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Background ?? Brush.Parse("#10171F"), bounds);
        // The background is still painted when the control is too small to draw anything else.
        if (bounds.Width <= 1 || bounds.Height <= 1) return;
        if (_peaks.Count > 0)
        {
            var pen = new Pen(WaveColor, 1);
            var center = bounds.Height / 2;
            for (var x = 0; x < (int)bounds.Width; x++)
            {
                // One peak per pixel column: with width 200 and 1000 peaks, x = 50 reads index
                // 250; the Min keeps rounding from running past the last peak.
                var index = Math.Min(_peaks.Count - 1, (int)(x / bounds.Width * _peaks.Count));
                // A peak of 1.0 at gain 1 spans the full height, and louder values are capped at
                // the edges.
                var amplitude = Math.Min(center, _peaks[index] * _amplitudeGain * center);
                context.DrawLine(pen, new Point(x + .5, center - amplitude), new Point(x + .5, center + amplitude));
            }
        }
        if (_loopEnabled && _loopEndMilliseconds > _loopStartMilliseconds)
        {
            var start = Math.Clamp(_loopStartMilliseconds / (double)_durationMilliseconds, 0, 1) * bounds.Width;
            var end = Math.Clamp(_loopEndMilliseconds / (double)_durationMilliseconds, 0, 1) * bounds.Width;
            // The loop band is at least 1 pixel wide, so a very short loop stays visible.
            context.FillRectangle(Brush.Parse("#2D43A047"), new Rect(start, 0, Math.Max(1, end - start), bounds.Height));
            context.DrawRectangle(new Pen(Brushes.LimeGreen), new Rect(start, 0, Math.Max(1, end - start), bounds.Height));
        }
        // Positions before 0 or past the duration pin the playhead to the left or right edge.
        var playhead = Math.Clamp(_positionMilliseconds / _durationMilliseconds, 0, 1) * bounds.Width;
        context.DrawLine(new Pen(PlayheadBrush), new Point(playhead, 0), new Point(playhead, bounds.Height));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (DurationMilliseconds <= 0 || Bounds.Width <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        SeekRequested?.Invoke(this, TimeAt(e.GetPosition(this).X, Bounds.Width, DurationMilliseconds));
    }

    /// <summary>
    /// For x = 150, width 300 and duration 60000 this returns 30000; clicks outside the control
    /// clamp to 0 or the full duration.
    /// </summary>
    internal static long TimeAt(double x, double width, long durationMilliseconds)
    {
        if (width <= 0 || durationMilliseconds <= 0) return 0;
        return (long)Math.Round(Math.Clamp(x / width, 0, 1) * durationMilliseconds);
    }
}
