namespace MelbeFen.Audio.SoundTouch;

public sealed record AudioDeviceCatalogSnapshot(
    IReadOnlyList<AudioDeviceDescriptor> Outputs,
    IReadOnlyList<AudioDeviceDescriptor> Inputs,
    IReadOnlyList<AsioDriverDescriptor> AsioDrivers)
{
    public static AudioDeviceCatalogSnapshot Empty { get; } = new([], [], []);
}

public interface IAudioDeviceCatalog
{
    AudioDeviceCatalogSnapshot Refresh();

    string ShowAsioControlPanel(string driverName);

    AsioDriverDescriptor? GetAsioDriverDetails(string driverName) => null;
}
