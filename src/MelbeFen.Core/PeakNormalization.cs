namespace MelbeFen.Core;

public static class PeakNormalization
{
    /// <summary>
    /// Gain that brings the given peak to full scale; unity when the peak is not a finite positive number.
    /// </summary>
    public static double GainForPeak(double peak)
    {
        // A peak of 0.5 gives a gain of 2. Zero, negative, NaN and infinite peaks give 1.
        return !(double.IsFinite(peak) && peak > 0) ? 1 : 1 / peak;
    }
}
