/*
 * Wraps the Windows winmm MIDI input API. It lists input devices, opens and starts one device at a
 * time, and raises MessageReceived for each data message the driver delivers through a native
 * callback. Dispose just closes.
 */
using System.Runtime.InteropServices;
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public sealed class MidiInput : IDisposable
{
    public MidiInput()
    {
        // The delegate is kept in a field so it stays reachable as long as this object, since
        // native code keeps calling it after midiInOpen returns.
        _callback = OnMidiMessage;
    }

    public event EventHandler<MidiMessage>? MessageReceived;

    public static IReadOnlyList<MidiInputDevice> GetDevices()
    {
        var result = new List<MidiInputDevice>();
        uint count = midiInGetNumDevs();
        // Device ids are the indexes 0 to count-1; a device whose capability query fails is
        // skipped, so ids in the result can have gaps.
        for (uint i = 0; i < count; i++)
            if (midiInGetDevCaps(i, out MidiInCaps caps, (uint)Marshal.SizeOf<MidiInCaps>()) == 0)
                result.Add(new MidiInputDevice(i, caps.Name));
        return result;
    }

    public void Open(uint deviceId)
    {
        // Closing first means a second Open replaces the current device rather than leaving its
        // handle open.
        Close();
        uint result = midiInOpen(out _handle, deviceId, _callback, IntPtr.Zero, CallbackFunction);
        if (result != 0) throw new InvalidOperationException($"Could not open MIDI input (Windows error {result}).");
        result = midiInStart(_handle);
        // If starting fails, the opened handle is closed before throwing, leaving the object
        // closed.
        if (result != 0) { midiInClose(_handle); _handle = IntPtr.Zero; throw new InvalidOperationException($"Could not start MIDI input (Windows error {result})."); }
    }

    public void Start(uint deviceId) => Open(deviceId);

    public void Close()
    {
        if (_handle == IntPtr.Zero) return;
        // Stops input, then resets and closes; return codes are ignored, and the cleared handle
        // makes later calls do nothing.
        midiInStop(_handle);
        midiInReset(_handle);
        midiInClose(_handle);
        _handle = IntPtr.Zero;
    }

    public void Dispose() => Close();

    private const uint CallbackFunction = 0x0003_0000;
    private const uint MimData = 0x3C3, MimMoreData = 0x3CC;
    private readonly MidiInCallback _callback;
    private IntPtr _handle;
    private delegate void MidiInCallback(IntPtr handle, uint message, IntPtr instance, UIntPtr parameter1, UIntPtr parameter2);

    private void OnMidiMessage(IntPtr handle, uint message, IntPtr instance, UIntPtr parameter1, UIntPtr parameter2)
    {
        // Only the two data message kinds are forwarded. Handlers run on whatever thread the
        // driver calls back on.
        if (message != MimData && message != MimMoreData) return;
        ulong data = parameter1.ToUInt64();
        // The low three bytes of parameter1 are passed lowest first, with parameter2 truncated to
        // 32 bits.
        MessageReceived?.Invoke(this, new MidiMessage((byte)data, (byte)(data >> 8), (byte)(data >> 16), (uint)parameter2.ToUInt64()));
    }

    [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiInGetDevCaps(uint deviceId, out MidiInCaps caps, uint size);
    [DllImport("winmm.dll")] private static extern uint midiInOpen(out IntPtr handle, uint deviceId, MidiInCallback callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint midiInStart(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint midiInStop(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint midiInReset(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint midiInClose(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiInCaps
    {
        public ushort ManufacturerId, ProductId;
        public uint DriverVersion;
        /// <summary>
        /// Name is a fixed 32-character inline buffer, so Marshal.SizeOf gives the size passed to
        /// midiInGetDevCaps.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Support;
    }
}
