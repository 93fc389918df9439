// Stand-in for the miniaudio output factory: creates MiniAudioOutput instances on the virtual device.
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Platform.Mac;

public sealed class MiniAudioOutputFactory(bool requestLoopbackCapture = false) : IAudioOutputFactory
{
    public IAudioOutput Create(int latencyMilliseconds = 100) =>
        Create(new AudioDeviceConfiguration(BufferMilliseconds: latencyMilliseconds));

    public IAudioOutput Create(AudioDeviceConfiguration configuration) =>
        new MiniAudioOutput(configuration, requestLoopbackCapture);
}
