/*
 * Carries captured audio to event handlers. A packet holds interleaved float samples, their format
 * and an optional start timestamp, and a stop event holds any exception.
 */
using MelbeFen.Core;

namespace MelbeFen.Audio.SoundTouch;

public sealed class AudioCapturePacket(
    float[] samples,
    int sampleRate,
    int channels,
    long startTimestamp = 0,
    long timestampFrequency = 0) : EventArgs
{
    public float[] Samples { get; } = samples;
    public int SampleRate { get; } = sampleRate;
    public int Channels { get; } = channels;
    public int Frames => Channels > 0 ? Samples.Length / Channels : 0;
    public long StartTimestamp { get; } = startTimestamp;
    public long TimestampFrequency { get; } = timestampFrequency;
    /// <summary>
    /// A zero timestamp, the default, means no start time was supplied.
    /// </summary>
    public bool HasStartTimestamp => StartTimestamp != 0 && TimestampFrequency > 0;
}

public sealed class AudioCaptureStoppedEventArgs(Exception? exception) : EventArgs
{
    public Exception? Exception { get; } = exception;
}
