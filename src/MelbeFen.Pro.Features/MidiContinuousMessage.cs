/*
 * Reduces a MIDI message to a key and a 0-127 value: control changes keep their own key and second
 * data byte, except controllers 15 and 47. Pitch bend is keyed by status byte and scaled. All
 * other messages return false.
 */
namespace MelbeFen.Pro.Features;

using MelbeFen.Core;

/// <summary>Normalises continuous MIDI control-change and pitch-bend messages.</summary>
public static class MidiContinuousMessage
{
    public static bool TryRead(MidiMessage message, out string key, out int value)
    {
        key = string.Empty;
        value = 0;

        if (message.Command == 0xB0 && message.Data1 != 15 && message.Data1 != 47)
        {
            key = message.Key;
            value = message.Data2;
            return true;
        }

        if (message.Command == 0xE0)
        {
            key = $"{message.Status:X2}";
            // The 14-bit bend is rescaled to 0-127: the centre value 8192 gives about 63.50, which
            // rounds to 64.
            value = (int)Math.Round((message.Data2 << 7 | message.Data1) / 16_383d * 127d);
            return true;
        }

        return false;
    }
}
