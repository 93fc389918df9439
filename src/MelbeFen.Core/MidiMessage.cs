/*
 * A raw three-byte MIDI message with helpers that split the status byte into command and channel,
 * build string keys for bindings, and name the message type.
 */
namespace MelbeFen.Core;

public readonly record struct MidiMessage(byte Status, byte Data1, byte Data2, uint Timestamp = 0)
{
    public byte Command => (byte)(Status & 0xF0);
    public byte Channel => (byte)(Status & 0x0F);
    /// <summary>
    /// Note On, poly pressure and control change count as a press only with a nonzero second data
    /// byte, so a Note On at velocity zero is not a press.
    /// </summary>
    public bool IsPress => Command is 0x90 or 0xA0 or 0xB0 && Data2 > 0;
    public string Key => $"{Status:X2}:{Data1:X2}";
    /// <summary>
    /// Control change keys include the value byte, so each value of one controller binds
    /// separately.
    /// </summary>
    public string BindingKey => Command == 0xB0 ? $"{Key}:{Data2:X2}" : Key;
    /// <summary>
    /// Status goes in the low byte: 0x90, 0x3C, 0x64 packs to 0x643C90.
    /// </summary>
    public uint Raw => (uint)(Status | (Data1 << 8) | (Data2 << 16));
    public string Kind => Command switch
    {
        0x80 => "Note Off",
        0x90 => Data2 == 0 ? "Note Off" : "Note On",
        0xA0 => "Poly Pressure",
        0xB0 => "Control Change",
        0xC0 => "Program Change",
        0xD0 => "Channel Pressure",
        0xE0 => "Pitch Bend",
        0xF0 => Status switch
        {
            0xF8 => "Clock",
            0xFA => "Start",
            0xFB => "Continue",
            0xFC => "Stop",
            0xFE => "Active Sensing",
            0xFF => "System Reset",
            _ => "System"
        },
        _ => "Unknown"
    };

    public override string ToString() => $"{Status:X2}:{Data1:X2}:{Data2:X2}";
}
