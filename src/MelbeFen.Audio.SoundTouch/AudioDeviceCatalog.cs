/*
 * Lists audio endpoints and ASIO drivers. A refreshed snapshot keeps output devices, input devices
 * and driver descriptors, and its ASIO view keeps only endpoints whose Id appears in some driver's
 * id lists.
 */
namespace MelbeFen.Audio.SoundTouch;

public sealed record AudioDeviceCatalogSnapshot(
    IReadOnlyList<AudioDeviceDescriptor> Outputs,
    IReadOnlyList<AudioDeviceDescriptor> Inputs,
    IReadOnlyList<AsioDriverDescriptor> AsioDrivers)
{
    public static AudioDeviceCatalogSnapshot Empty { get; } = new([], [], []);

    /// <summary>
    /// Returns the full lists unfiltered.
    /// </summary>
    public (IReadOnlyList<AudioDeviceDescriptor> Outputs, IReadOnlyList<AudioDeviceDescriptor> Inputs) WindowsAudio =>
        (Outputs, Inputs);

    /// <summary>The endpoints that belong to a listed ASIO driver's hardware.</summary>
    public (IReadOnlyList<AudioDeviceDescriptor> Outputs, IReadOnlyList<AudioDeviceDescriptor> Inputs) Asio =>
        (Outputs.Where(device => AsioDrivers.Any(driver => driver.OutputIds.Contains(device.Id))).ToArray(),
         Inputs.Where(device => AsioDrivers.Any(driver => driver.InputIds.Contains(device.Id))).ToArray());
}

public interface IAudioDeviceCatalog
{
    AudioDeviceCatalogSnapshot Refresh();

    string ShowAsioControlPanel(string driverName);

    /// <summary>
    /// The default implementation returns null, so implementers without driver details need not
    /// override it.
    /// </summary>
    AsioDriverDescriptor? GetAsioDriverDetails(string driverName) => null;
}
