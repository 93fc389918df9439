// Stand-in for the Core Audio device list: the virtual device's one output and one input.
using MelbeFen.Audio.SoundTouch;

namespace MelbeFen.Platform.Mac;

public sealed class MacAudioDeviceCatalog : IAudioDeviceCatalog
{
    public AudioDeviceCatalogSnapshot Refresh() => new(
        [new AudioDeviceDescriptor(VirtualAudioDevice.OutputId, VirtualAudioDevice.OutputName, 2)],
        [new AudioDeviceDescriptor(VirtualAudioDevice.InputId, VirtualAudioDevice.InputName, 2)],
        []);

    public string ShowAsioControlPanel(string driverName) =>
        throw new PlatformNotSupportedException("ASIO is available only on Windows.");
}
