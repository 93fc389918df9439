using MelbeFen.Audio.SoundTouch;
using MelbeFen.Platform.Windows;
using NAudio.Wave;

namespace MelbeFen.Tests.Platform.Windows;

/// <summary>The WASAPI output with its player handed in, as its internal constructor allows (no Windows device here).</summary>
public sealed class WasapiAudioOutputTests
{
    [Fact]
    public void MonitorLevelSetBeforeInitializationIsKeptThroughAReinitialization()
    {
        using var output = new WasapiAudioOutput(new AudioDeviceConfiguration(), _ => new IdlePlayer());
        var source = new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2)).ToSampleProvider();

        output.MonitorLevelDecibels = -6;
        output.Initialize(source);
        output.Initialize(source);

        Assert.Equal(-6, output.MonitorLevelDecibels);
    }

    private sealed class IdlePlayer : IWavePlayer
    {
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public float Volume { get; set; } = 1;
        public PlaybackState PlaybackState => PlaybackState.Stopped;
        public WaveFormat OutputWaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        public void Init(IWaveProvider waveProvider) { }
        public void Play() { }
        public void Pause() { }
        public void Stop() { }
        public void Dispose() { }
    }
}
