/*
 * Estimates recording latency by comparing the loudness shapes of a played reference signal and
 * its captured recording. Measure first rejects short, non-finite, clipped or near-silent input.
 * It then reduces both signals to mean-removed envelopes of about one millisecond per bin, so each
 * lag step is roughly one millisecond. It tries every lag within range and keeps the one with the
 * highest normalized correlation. The result is accepted only if that peak is strong and clearly
 * above any lag more than 20 bins away; the capture start offset is then added to it.
 */
namespace MelbeFen.Pro.Features;

public static class AudioLatencyCorrelation
{
    public static AudioLatencyCalibrationResult Measure(
        IReadOnlyList<float> reference, IReadOnlyList<float> captured, int sampleRate,
        int maximumLatencyMilliseconds = 1000, double captureStartFromReferenceMilliseconds = 0)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(captured);
        if (!double.IsFinite(captureStartFromReferenceMilliseconds)) throw new ArgumentOutOfRangeException(nameof(captureStartFromReferenceMilliseconds));
        // The reference must hold at least a tenth of a second of samples, and the capture at
        // least a quarter of the reference's length.
        if (sampleRate <= 0 || reference.Count < sampleRate / 10 || captured.Count < reference.Count / 4)
            return AudioLatencyCalibrationResult.Failure("Calibration recording was too short.");
        if (captured.Any(sample => !float.IsFinite(sample))) return AudioLatencyCalibrationResult.Failure("Calibration recording contained invalid samples.");
        if (captured.Max(sample => Math.Abs(sample)) >= 0.999f) return AudioLatencyCalibrationResult.Failure("Calibration input clipped. Lower output or input gain and retry.");

        var referenceEnvelope = Envelope(reference, sampleRate, 1000);
        var capturedEnvelope = Envelope(captured, sampleRate, 1000);
        // This test uses the raw average levels, before mean removal makes every envelope average
        // zero.
        if (referenceEnvelope.Max() < 0.005 || capturedEnvelope.Max() < 0.005)
            return AudioLatencyCalibrationResult.Failure("Calibration signal was silent or too quiet.");
        // Removing the mean makes the correlation follow changes in level rather than constant
        // background level.
        Normalize(referenceEnvelope); Normalize(capturedEnvelope);
        // The search is limited to half the longer envelope. For example, with 2000 and 3000 bins
        // the bound is 1500, so the default 1000 applies.
        var maximumLag = Math.Min(maximumLatencyMilliseconds, Math.Max(0, Math.Max(referenceEnvelope.Length, capturedEnvelope.Length) / 2));
        var correlations = new double[maximumLag * 2 + 1];
        var bestLag = 0;
        var bestCorrelation = double.NegativeInfinity;
        for (var lag = -maximumLag; lag <= maximumLag; lag++)
        {
            // A positive lag pairs reference[i] with captured[i + lag], which means the capture is
            // late by that many bins.
            var referenceStart = Math.Max(0, -lag);
            var capturedStart = Math.Max(0, lag);
            var overlap = Math.Min(referenceEnvelope.Length - referenceStart, capturedEnvelope.Length - capturedStart);
            // Lags with too little overlap are skipped and keep a correlation of 0 in the array.
            // That 0 still counts toward secondBest.
            if (overlap <= referenceEnvelope.Length / 4) continue;
            double dot = 0, referenceEnergy = 0, capturedEnergy = 0;
            for (var index = 0; index < overlap; index++)
            {
                var referenceValue = referenceEnvelope[referenceStart + index];
                var capturedValue = capturedEnvelope[capturedStart + index];
                dot += referenceValue * capturedValue; referenceEnergy += referenceValue * referenceValue; capturedEnergy += capturedValue * capturedValue;
            }
            // Epsilon prevents division by zero when one slice has no energy, for example a flat
            // stretch after mean removal.
            var correlation = dot / Math.Sqrt(Math.Max(double.Epsilon, referenceEnergy * capturedEnergy));
            correlations[lag + maximumLag] = correlation;
            // The strict comparison means that on a tie the earliest lag, which is the most
            // negative, wins.
            if (correlation <= bestCorrelation) continue;
            bestCorrelation = correlation; bestLag = lag;
        }
        // Lags within 20 bins of the peak are left out, so the peak's own shoulders cannot count
        // as a rival. The value is -1 when no other lag remains.
        var secondBest = correlations.Where((_, index) => Math.Abs(index - maximumLag - bestLag) > 20).DefaultIfEmpty(-1).Max();
        if (bestCorrelation < 0.65) return AudioLatencyCalibrationResult.Failure($"Calibration confidence was too low ({bestCorrelation:0.00}). Check routing and retry.");
        if (bestCorrelation - secondBest < 0.08) return AudioLatencyCalibrationResult.Failure("Calibration result was ambiguous. Reduce background sound and retry.");
        // Adds the time between starting the reference and starting the capture, rounded to whole
        // milliseconds.
        var recommended = bestLag + (int)Math.Round(captureStartFromReferenceMilliseconds);
        return new AudioLatencyCalibrationResult(true, recommended, bestCorrelation,
            $"Detected {recommended} ms recording latency (confidence {bestCorrelation:0.00}).");
    }

    /// <summary>
    /// Each bin holds the mean absolute sample over one window, and a short final window is
    /// averaged over its own length. For example, at 48 kHz the window is 48 samples, so 100
    /// samples give windows of 48, 48 and 4.
    /// </summary>
    private static double[] Envelope(IReadOnlyList<float> samples, int sampleRate, int envelopeRate)
    {
        var windowSize = Math.Max(1, sampleRate / envelopeRate);
        var result = new double[(samples.Count + windowSize - 1) / windowSize];
        for (var window = 0; window < result.Length; window++)
        {
            var start = window * windowSize;
            var end = Math.Min(samples.Count, start + windowSize);
            double sum = 0;
            for (var index = start; index < end; index++) sum += Math.Abs(samples[index]);
            result[window] = sum / Math.Max(1, end - start);
        }
        return result;
    }

    /// <summary>
    /// Centres the envelope on zero in place.
    /// </summary>
    private static void Normalize(double[] samples)
    {
        var mean = samples.Average();
        for (var index = 0; index < samples.Length; index++) samples[index] -= mean;
    }
}
