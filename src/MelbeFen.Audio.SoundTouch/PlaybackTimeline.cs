/*
 * Converts between pixel positions on a timeline of a given width and millisecond positions in a
 * track, clamping to the track, and checks loop ranges.
 */
namespace MelbeFen.Audio.SoundTouch;

using System;

public static class PlaybackTimeline
{
    public static long TimeFromPixel(double x, double width, long durationMilliseconds)
    {
        if (!double.IsFinite(x) || !double.IsFinite(width) || width <= 0.0 || durationMilliseconds <= 0L)
        {
            return 0L;
        }

        // Example: x = 150, width = 600 and a 240000 ms duration give ratio 0.25, which is 60000
        // ms. Any x past the width clamps to the full duration.
        return (long)Math.Round(Math.Clamp(x / width, 0.0, 1.0) * durationMilliseconds);
    }

    public static double PixelFromTime(long milliseconds, double width, long durationMilliseconds)
    {
        if (!double.IsFinite(width) || width <= 0.0 || durationMilliseconds <= 0L)
        {
            return 0.0;
        }

        return Math.Clamp((double)milliseconds / durationMilliseconds, 0.0, 1.0) * width;
    }

    /// <summary>
    /// Start may be zero, but an empty or reversed range is rejected.
    /// </summary>
    public static bool IsValidLoop(long startMilliseconds, long endMilliseconds, long durationMilliseconds) =>
        durationMilliseconds > 0L && startMilliseconds >= 0L && endMilliseconds > startMilliseconds && endMilliseconds <= durationMilliseconds;
}
