namespace MelbeFen.Desktop;

/// <summary>Places the peaks of a recorded take on the track's waveform timeline.</summary>
internal static class RecordingWaveformAlignment
{
    /// <param name="peaks">Peaks spread evenly over the take.</param>
    /// <param name="count">Number of peaks of the track waveform; the result has as many.</param>
    /// <param name="lengthMilliseconds">Length of the track timeline.</param>
    /// <param name="startFrame">Track frame at which the take starts.</param>
    /// <param name="wallMilliseconds">Duration the take covers on the timeline.</param>
    /// <param name="sampleRate">Frames per second of <paramref name="startFrame"/>.</param>
    public static IReadOnlyList<float> Align(IReadOnlyList<float> peaks, int count, long lengthMilliseconds,
        long startFrame, double wallMilliseconds, int sampleRate)
    {
        // For degenerate input the take's peaks come back unchanged, so the result may not hold
        // count entries.
        if (peaks.Count == 0 || count <= 0 || lengthMilliseconds <= 0 || sampleRate <= 0
            || !double.IsFinite(wallMilliseconds) || wallMilliseconds <= 0)
            return peaks;
        var aligned = new float[count];
        var bucketMilliseconds = (double)lengthMilliseconds / count;
        var startMilliseconds = startFrame * 1000d / sampleRate;
        for (var bucket = 0; bucket < count; bucket++)
        {
            // The bucket's span in take time; with a 10000 ms track, 100 buckets and the take at
            // frame 48000 of 48000 Hz, bucket 10 covers take 0–100 ms.
            var from = bucket * bucketMilliseconds - startMilliseconds;
            var to = from + bucketMilliseconds;
            // Buckets entirely before or after the take stay zero.
            if (to <= 0 || from >= wallMilliseconds) continue;
            var first = (int)Math.Floor(Math.Max(0, from) / wallMilliseconds * peaks.Count);
            var last = (int)Math.Ceiling(Math.Min(wallMilliseconds, to) / wallMilliseconds * peaks.Count);
            float peak = 0;
            // Reads at least one peak even when first and last round to the same index.
            for (var index = Math.Max(0, first); index < Math.Min(peaks.Count, Math.Max(last, first + 1)); index++)
                peak = Math.Max(peak, peaks[index]);
            aligned[bucket] = peak;
        }
        return aligned;
    }
}
