/*
 * Sends MIDI short messages to a Windows output device through winmm.dll, keeping at most one open
 * device handle at a time in _handle. GetDevices lists device ids, Open gets a handle for one id,
 * Send passes packed messages to that handle, and Close or Dispose resets and releases it. Outside
 * Windows, GetDevices returns no devices and Open throws, so Send then fails because no handle is
 * open.
 */
using System.Runtime.InteropServices;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed class MidiOutput : IDisposable
{
    /// <summary>
    /// Zero means no device is open. Send checks it before sending, and Close checks it so that
    /// repeated calls do nothing.
    /// </summary>
    private nint _handle;

    public static IReadOnlyList<MidiOutputDevice> GetDevices()
    {
        var devices = new List<MidiOutputDevice>();
        if (!OperatingSystem.IsWindows())
        {
            return devices;
        }
        // Ids run from 0 up to the current device count. An id whose capability query returns
        // nonzero is skipped, so the list can be shorter than the count.
        for (uint id = 0; id < midiOutGetNumDevs(); id++)
        {
            if (midiOutGetDevCaps(id, out var caps, (uint)Marshal.SizeOf<MidiOutCaps>()) == 0)
            {
                devices.Add(new MidiOutputDevice(id, caps.Name, null, null, null));
            }
        }
        return devices;
    }

    public void Open(uint deviceId)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows MIDI output is only available on Windows.");
        }
        // Releases any handle from an earlier Open, so reopening does not leave the old device
        // held.
        Close();
        var result = midiOutOpen(out _handle, deviceId, nint.Zero, nint.Zero, 0);
        if (result != 0)
        {
            throw new InvalidOperationException($"Could not open MIDI output (Windows error {result}).");
        }
    }

    public void Send(MidiMessage message)
    {
        if (_handle == nint.Zero)
        {
            throw new InvalidOperationException("Open a MIDI output before sending data.");
        }
        var result = midiOutShortMsg(_handle, message.Raw);
        if (result != 0)
        {
            throw new InvalidOperationException($"Could not send MIDI output (Windows error {result}).");
        }
    }

    /// <summary>
    /// Messages go out in order, and the first failure throws; messages before it have already been
    /// sent.
    /// </summary>
    public void Send(IReadOnlyList<MidiMessage> messages)
    {
        foreach (var message in messages)
        {
            Send(message);
        }
    }

    public void Close()
    {
        if (_handle == nint.Zero)
        {
            return;
        }
        // Reset runs before close so that notes still sounding on the device are silenced before
        // the handle is released.
        midiOutReset(_handle);
        midiOutClose(_handle);
        _handle = nint.Zero;
    }

    public void Dispose()
    {
        Close();
    }

    [DllImport("winmm.dll")]
    private static extern uint midiOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint midiOutGetDevCaps(uint deviceId, out MidiOutCaps caps, uint size);

    [DllImport("winmm.dll")]
    private static extern uint midiOutOpen(out nint handle, uint deviceId, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern uint midiOutShortMsg(nint handle, uint message);

    [DllImport("winmm.dll")]
    private static extern uint midiOutReset(nint handle);

    [DllImport("winmm.dll")]
    private static extern uint midiOutClose(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiOutCaps
    {
        public ushort ManufacturerId;
        public ushort ProductId;
        public uint DriverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;

        public ushort Technology;
        public ushort Voices;
        public ushort Notes;
        public ushort ChannelMask;
        public uint Support;
    }
}
