/*
 * Runs interleaved float audio through the SoundTouch library. Each Process or Drain call pushes
 * format and tempo/pitch settings to the library only when they differ from what was last applied,
 * feeds whole frames in, and returns as many interleaved samples as fit in the output. A format
 * change clears the library's buffered audio and forces the parameters to be applied again.
 */
namespace MelbeFen.Audio.SoundTouch;

using System;
using MelbeFen.Core;
using global::SoundTouch;

public sealed class SoundTouchAudioProcessor : IAudioProcessor
{
    private readonly SoundTouchProcessor _processor = new();
    private AudioFormat? _configuredFormat;
    private AudioProcessingParameters _parameters = new(1.0, 0, 0);
    private AudioProcessingParameters? _appliedParameters;
    private bool _disposed;

    public AudioProcessingCapabilities Capabilities { get; } = new(
        MinimumSpeed: 0.20,
        MaximumSpeed: 2.00,
        MinimumSemitones: -12,
        MaximumSemitones: 12,
        MinimumCents: -100,
        MaximumCents: 100,
        CentStep: 1);

    public AudioProcessingParameters Parameters
    {
        get => _parameters;
        // The new value takes effect on the next Process or Drain call.
        set => _parameters = value.Validate();
    }

    public int Process(ReadOnlySpan<float> input, Span<float> output, AudioFormat format)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        format.Validate();
        // Example: 1023 samples in stereo is half a frame short and is rejected.
        if (input.Length % format.Channels != 0)
        {
            throw new ArgumentException("Input must contain complete frames.", nameof(input));
        }

        if (output.Length % format.Channels != 0)
        {
            throw new ArgumentException("Output must contain complete frames.", nameof(output));
        }

        ConfigureFormat(format);
        ApplyParameters();
        _processor.PutSamples(ref input, input.Length / format.Channels);
        // ReceiveSamples counts frames, so 512 stereo frames become 1024 returned samples.
        return _processor.ReceiveSamples(ref output, output.Length / format.Channels) * format.Channels;
    }

    public int Drain(Span<float> output, AudioFormat format)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        format.Validate();
        ConfigureFormat(format);
        ApplyParameters();
        // Pushes out the audio the library is still holding; only as much as fits in the output is
        // returned per call.
        _processor.Flush();
        return _processor.ReceiveSamples(ref output, output.Length / format.Channels) * format.Channels;
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _processor.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _processor.Clear();
        _disposed = true;
    }

    private void ConfigureFormat(AudioFormat format)
    {
        if (_configuredFormat == format)
        {
            return;
        }

        _processor.Clear();
        _processor.SampleRate = format.SampleRate;
        _processor.Channels = format.Channels;
        _configuredFormat = format;
        // Makes the next ApplyParameters write tempo and pitch to the reconfigured library.
        _appliedParameters = null;
    }

    private void ApplyParameters()
    {
        var parameters = _parameters;
        if (_appliedParameters == parameters)
        {
            return;
        }

        _processor.Tempo = parameters.Speed;
        // Example: 2 semitones and -50 cents give a pitch shift of 1.5 semitones.
        _processor.PitchSemiTones = parameters.Semitones + (parameters.Cents / 100d);
        _appliedParameters = parameters;
    }
}
