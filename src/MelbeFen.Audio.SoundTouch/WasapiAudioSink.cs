/*
 * Plays processed interleaved float audio on a WASAPI render device. Write optionally runs a
 * five-band per-channel equalizer into a reused buffer, converts the result to bytes, and appends
 * them to a two-second buffered provider. WasapiOut pulls from that buffer through a volume stage.
 * Dispose waits up to three seconds for the buffer to empty before closing the output.
 */
namespace MelbeFen.Audio.SoundTouch;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MelbeFen.Core;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

public sealed class WasapiAudioSink : IProcessedAudioSink
{
    private readonly BufferedWaveProvider _buffer;
    private readonly WasapiOut _output;
    private readonly VolumeSampleProvider _volume;
    private readonly int _sampleRate;
    private readonly int _channels;
    private byte[] _conversionBuffer = [];
    private float[] _equalizerBuffer = [];
    private bool _equalizerEnabled;
    private BiQuadFilter[][] _equalizerFilters = [];

    public WasapiAudioSink(AudioFormat format, int latencyMilliseconds = 100, string? deviceId = null)
    {
        format.Validate();
        _sampleRate = format.SampleRate;
        _channels = format.Channels;
        // Audio that would overflow the two-second buffer is dropped. ReadFully pads an empty
        // buffer with silence, so playback keeps running between writes.
        _buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels))
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true,
        };
        using var enumerator = new MMDeviceEnumerator();
        // A null id selects the default multimedia render endpoint.
        var device = deviceId is null ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : enumerator.GetDevice(deviceId);
        DeviceName = device.FriendlyName;
        _output = new WasapiOut(device, AudioClientShareMode.Shared, false, latencyMilliseconds);
        _volume = new VolumeSampleProvider(_buffer.ToSampleProvider());
        _output.Init(_volume);
        _output.Play();
    }

    public string DeviceName { get; }

    public static IReadOnlyList<(string Id, string Name)> GetActiveRenderDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(device => (device.ID, device.FriendlyName))
            .ToArray();
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        var audio = samples;
        if (_equalizerEnabled)
        {
            // The buffer grows only and is reused across writes.
            if (_equalizerBuffer.Length < samples.Length)
            {
                _equalizerBuffer = new float[samples.Length];
            }

            samples.CopyTo(_equalizerBuffer);
            for (var index = 0; index < samples.Length; index++)
            {
                var value = _equalizerBuffer[index];
                // Samples are interleaved, so index % channels picks that channel's filter chain;
                // in stereo, index 5 is channel 1. The filters keep state from one write to the
                // next.
                foreach (var filter in _equalizerFilters[index % _channels])
                {
                    value = filter.Transform(value);
                }
                _equalizerBuffer[index] = value;
            }
            audio = _equalizerBuffer.AsSpan(0, samples.Length);
        }

        // The checked arithmetic throws instead of wrapping on very large blocks.
        var bytes = checked(samples.Length * sizeof(float));
        if (_conversionBuffer.Length < bytes)
        {
            _conversionBuffer = new byte[bytes];
        }

        MemoryMarshal.AsBytes(audio).CopyTo(_conversionBuffer);
        _buffer.AddSamples(_conversionBuffer, 0, bytes);
    }

    public void Pause()
    {
        _output.Pause();
    }

    public void Resume()
    {
        _output.Play();
    }

    public void Clear()
    {
        _buffer.ClearBuffer();
    }

    public void SetVolume(float volume, bool muted)
    {
        // Muting writes 0, and the next SetVolume call sets a new level. Volumes are clamped, so
        // 1.5 becomes 1.
        _volume.Volume = muted ? 0f : Math.Clamp(volume, 0f, 1f);
    }

    public void SetEqualizer(bool enabled, string preset)
    {
        var gains = preset switch
        {
            "Guitar Focus" => new float[] { -2f, 1f, 3f, 2f, -1f },
            "Vocal Reduce" => new float[] { 1f, -2f, -4f, -2f, 1f },
            "Bass Focus" => new float[] { 5f, 3f, 0f, -1f, -2f },
            "Treble Focus" => new float[] { -2f, -1f, 0f, 3f, 5f },
            _ => new float[5],
        };
        var frequencies = new float[] { 80f, 320f, 1_200f, 4_800f, 12_000f };
        // Builds new filters on every call, dropping the old filter state. Each channel gets its
        // own chain, so channels never share filter state.
        _equalizerFilters = Enumerable.Range(0, _channels)
            .Select(_ => frequencies.Select((frequency, index) => BiQuadFilter.PeakingEQ(_sampleRate, frequency, 1f, gains[index])).ToArray())
            .ToArray();
        _equalizerEnabled = enabled;
    }

    public void Dispose()
    {
        // Polls every 10 ms so queued audio can finish playing, giving up after about three
        // seconds.
        var deadline = Environment.TickCount64 + 3_000L;
        while (_buffer.BufferedBytes > 0 && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(10);
        }

        _output.Dispose();
    }
}
