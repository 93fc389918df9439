using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Platform.Windows;

/// <summary>
/// Creates WASAPI outputs for the Windows composition.
/// </summary>
public sealed class WasapiAudioOutputFactory : IAudioOutputFactory
{
    /// <summary>
    /// The 100 ms default becomes BufferMilliseconds of a default configuration.
    /// </summary>
    public IAudioOutput Create(int latencyMilliseconds = 100) => new WasapiAudioOutput(latencyMilliseconds);

    public IAudioOutput Create(AudioDeviceConfiguration configuration) => new WasapiAudioOutput(configuration);
}
