/*
 * Holds the allowed ranges for playback rate, semitone and cent shifts, and turns them into
 * checked values or an equal-tempered pitch ratio.
 */
namespace MelbeFen.Core;

public static class PlaybackLimits
{
    public const double MinimumRate = 0.2;
    public const double MaximumRate = 2.0;
    public const int MinimumSemitones = -12;
    public const int MaximumSemitones = 12;
    public const int MinimumCents = -100;
    public const int MaximumCents = 100;

    /// <summary>
    /// The P0 format shows the bounds as percentages in the error message.
    /// </summary>
    public static double ValidateRate(double rate) => rate is >= MinimumRate and <= MaximumRate
        ? rate
        : throw new ArgumentOutOfRangeException(nameof(rate), rate,
            $"Rate must be between {MinimumRate:P0} and {MaximumRate:P0}.");

    public static double PitchRatio(int semitones, int cents)
    {
        if (semitones < MinimumSemitones || semitones > MaximumSemitones)
        {
            throw new ArgumentOutOfRangeException(nameof(semitones));
        }
        if (cents < MinimumCents || cents > MaximumCents)
        {
            throw new ArgumentOutOfRangeException(nameof(cents));
        }
        // Example: 12 semitones and 0 cents give 2.0; −12 and −100 give 2^(−13/12), about 0.472.
        return Math.Pow(2.0, (semitones + cents / 100.0) / 12.0);
    }
}
