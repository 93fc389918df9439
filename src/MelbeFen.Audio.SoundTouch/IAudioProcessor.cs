namespace MelbeFen.Audio.SoundTouch;

using System;
using MelbeFen.Core;

/// <summary>
/// Time-stretch and pitch stage of the real-time pipeline; counts are interleaved samples.
/// </summary>
public interface IAudioProcessor : IDisposable
{
    /// <summary>
    /// Input and output lengths need not match, since stretching changes the sample count.
    /// </summary>
    int Process(ReadOnlySpan<float> input, Span<float> output, AudioFormat format);

    int Drain(Span<float> output, AudioFormat format);

    void Reset();
}
