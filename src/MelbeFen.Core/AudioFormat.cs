/*
 * Holds a sample rate and channel count; Validate returns the value unchanged only when the rate
 * is positive and there are 1 to 8 channels.
 */
namespace MelbeFen.Core;

public readonly record struct AudioFormat(int SampleRate, int Channels) {
    public AudioFormat Validate() {
        if (SampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(SampleRate));
        if (Channels is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(Channels));
        return this;
    }
}
