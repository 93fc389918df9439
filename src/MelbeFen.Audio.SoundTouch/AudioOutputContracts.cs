/*
 * Shared contracts between playback, capture and processed-output code: state and PCM format
 * enums, an output abstraction fed by NAudio sample or wave providers, and optional capabilities
 * an output may also implement. There is also a capture endpoint that raises packet and stop
 * events, and a sink that takes processed float samples along with volume and equalizer settings.
 */
using NAudio.Wave;

namespace MelbeFen.Audio.SoundTouch;

public enum AudioOutputState { Stopped, Playing, Paused }
public enum RecordingChannelMode { Mono = 1, Stereo = 2 }
/// <summary>
/// Int16, Int24, Bits24 and Pcm24 reuse the values of Sixteen and TwentyFour, so a numeric
/// comparison or switch treats each alias and its target as one value.
/// </summary>
public enum PcmBitDepth { Sixteen = 16, TwentyFour = 24, Int16 = Sixteen, Int24 = TwentyFour, Bits24 = TwentyFour, Pcm24 = TwentyFour }

public interface IAudioPlaybackPreparation
{
    Task PreparePlaybackAsync();
}

public interface IAsioDriverDescriptorProvider
{
    AsioDriverDescriptor AsioDriverDescriptor { get; }
}

public interface IAudioOutput : IDisposable
{
    AudioOutputState State { get; }
    void Initialize(ISampleProvider source);
    void Initialize(IWaveProvider source);
    void Play();
    void Pause();
    void Stop();
}

public interface IAudioOutputStatus
{
    string? PlaybackError { get; }
}

public interface IAudioSourceSwitchable
{
    void ReplaceSource(ISampleProvider source);
}

public interface IAudioCaptureEndpoint
{
    event EventHandler<AudioCapturePacket> CaptureData;
    event EventHandler<AudioCaptureStoppedEventArgs> CaptureStopped;
    bool IsCapturing { get; }
    bool MonitoringEnabled { get; set; }
    double MonitorLevelDecibels { get; set; }
    int EffectiveBufferMilliseconds { get; }
    void StartCapture();
    void StopCapture();
}

public interface IProcessedAudioSink : IDisposable
{
    void Write(ReadOnlySpan<float> samples);
    void Pause();
    void Resume();
    void Clear();
    void SetVolume(float volume, bool muted);
    void SetEqualizer(bool enabled, string preset);
}
