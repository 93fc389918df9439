/*
 * Holds the speed and pitch settings and their allowed ranges. Validate passes Speed to
 * PlaybackLimits.ValidateRate and Semitones and Cents to PlaybackLimits.PitchRatio. It ignores
 * that ratio and returns itself if neither call throws.
 */
namespace MelbeFen.Core;

public readonly record struct AudioProcessingCapabilities(double MinimumSpeed, double MaximumSpeed, int MinimumSemitones, int MaximumSemitones, int MinimumCents, int MaximumCents, int CentStep);

public readonly record struct AudioProcessingParameters(double Speed, int Semitones, int Cents) {
    public AudioProcessingParameters Validate() {
        PlaybackLimits.ValidateRate(Speed); PlaybackLimits.PitchRatio(Semitones, Cents); return this;
    }
}
