/*
 * Connects a control surface's two MIDI ports to lane and global controls. Ports are identified by
 * their trimmed names, ignoring case. Feedback turns lane and modifier state into pitch-bend fader
 * positions and note lamps for the main port, and Cs18AiMcuDecoder turns incoming main-port
 * messages back into control events. Both sides use the same layout: pitch-bend channels 0–7 for
 * lanes and 8 for global volume, and notes 24–31 for select, 16–23 for mute and 8–15 for solo.
 * Messages from the extender port produce no events and receive no feedback.
 */
using MelbeFen.Core;

namespace MelbeFen.Pro.Features;

public enum Cs18AiMcuPort
{
    None,
    Main,
    Extender,
    /// <summary>
    /// This alias has the same value as Extender, so the two names compare equal.
    /// </summary>
    ChannelExtender = Extender
}

public enum Cs18AiControlKind
{
    None,
    LaneVolume,
    SelectLane,
    ToggleLaneMute,
    ToggleLaneSolo,
    GlobalVolume,
    SelectedTargetPanDelta,
    Volume = LaneVolume,
    Select = SelectLane,
    Mute = ToggleLaneMute,
    Solo = ToggleLaneSolo,
    Pan = SelectedTargetPanDelta,
    MasterVolume = GlobalVolume
}

/// <summary>
/// Lane is -1 for controls that are not tied to a lane. Value holds a 0–127 fader level for volume
/// events or a signed step for pan deltas.
/// </summary>
public readonly record struct Cs18AiControlEvent(
    Cs18AiControlKind Kind,
    int Lane = -1,
    int Value = 0);

public readonly record struct Cs18AiLaneState(
    double VolumePercent,
    bool Muted,
    bool Soloed,
    bool Selected);

public static class Cs18AiMcu
{
    public const string MainPortName = "StudioLive CS18 AI Main";
    public const string ExtenderPortName = "StudioLive CS18 AI EXT 1";

    /// <summary>
    /// A null, blank or unrecognized name gives None. Matching is exact apart from surrounding
    /// whitespace and case.
    /// </summary>
    public static Cs18AiMcuPort PortFor(string? name)
    {
        var trimmed = name?.Trim();
        if (string.Equals(trimmed, MainPortName, StringComparison.OrdinalIgnoreCase)) return Cs18AiMcuPort.Main;
        if (string.Equals(trimmed, ExtenderPortName, StringComparison.OrdinalIgnoreCase)) return Cs18AiMcuPort.Extender;
        return Cs18AiMcuPort.None;
    }

    public static bool IsPort(string? name) => PortFor(name) != Cs18AiMcuPort.None;
    public static bool IsMainPort(string? name) => PortFor(name) == Cs18AiMcuPort.Main;
    public static bool IsExtenderPort(string? name) => PortFor(name) == Cs18AiMcuPort.Extender;

    /// <summary>
    /// A lane is silenced when it is muted itself, or when another lane is soloed and this one is
    /// not. For example, with muted false, soloed false and anySolo true, the result is true.
    /// </summary>
    public static bool EffectiveMute(bool muted, bool soloed, bool anySolo) => muted || (anySolo && !soloed);

    /// <summary>
    /// An output is looked up only for a recognized input port name, and the first output with the
    /// same trimmed name is returned.
    /// </summary>
    public static MidiOutputDevice? MatchingOutput(string inputName, IEnumerable<MidiOutputDevice> outputs) =>
        IsPort(inputName)
            ? outputs.FirstOrDefault(output => string.Equals(output.Name.Trim(), inputName.Trim(), StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>Builds fader and lamp feedback for the main port. Extender owns no feedback.</summary>
    public static IReadOnlyList<MidiMessage> Feedback(
        Cs18AiMcuPort port,
        IReadOnlyList<Cs18AiLaneState> lanes,
        double globalVolumePercent,
        ExternalModifiers modifiers = ExternalModifiers.None)
    {
        var messages = new List<MidiMessage>();
        // The extender port gets an empty list.
        if (port != Cs18AiMcuPort.Main) return messages;
        // Eight lanes are always sent. Lanes not present in the list use the default state, which
        // puts the fader at 0 and turns all lamps off.
        for (var lane = 0; lane < 8; lane++)
        {
            var state = lane < lanes.Count ? lanes[lane] : default;
            AddPitchBend(messages, lane, state.VolumePercent);
            AddLamp(messages, 24 + lane, state.Selected);
            AddLamp(messages, 16 + lane, state.Muted);
            AddLamp(messages, 8 + lane, state.Soloed);
        }
        // Channel 8 gives status 0xE8, which the decoder reads back as global volume.
        AddPitchBend(messages, 8, globalVolumePercent);
        AddLamp(messages, 70, modifiers.HasFlag(ExternalModifiers.Shift));
        AddLamp(messages, 71, modifiers.HasFlag(ExternalModifiers.Option));
        AddLamp(messages, 72, modifiers.HasFlag(ExternalModifiers.Ctrl));
        return messages;
    }

    /// <summary>
    /// The 14-bit value is sent as low seven bits and then high seven bits. For example, 50% gives
    /// 8192, which is sent as 0 and 64.
    /// </summary>
    private static void AddPitchBend(List<MidiMessage> messages, int channel, double percent)
    {
        var value = PercentTo14Bit(percent);
        messages.Add(new MidiMessage((byte)(0xE0 | channel), (byte)(value & 0x7F), (byte)((value >> 7) & 0x7F), 0));
    }

    private static void AddLamp(List<MidiMessage> messages, int note, bool on) =>
        messages.Add(new MidiMessage(0x90, (byte)note, on ? (byte)127 : (byte)0, 0));

    private static int PercentTo14Bit(double percent) => (int)Math.Round(Math.Clamp(percent, 0, 100) / 100.0 * 16383.0);
}

public sealed class Cs18AiMcuDecoder(Cs18AiMcuPort port)
{
    public bool TryProcess(MidiMessage message, out Cs18AiControlEvent control)
    {
        control = default;
        // Channel 8 is excluded here, so it reaches the 0xE8 global-volume check below.
        if (port == Cs18AiMcuPort.Main && message.Command == 0xE0 && message.Channel < 8)
        {
            // The two data bytes are rejoined into a 14-bit value and scaled to 0–127. For
            // example, 16383 gives 127 and 8192 gives 64.
            control = new Cs18AiControlEvent(Cs18AiControlKind.LaneVolume, message.Channel, Normalize14Bit((message.Data2 << 7) | message.Data1));
            return true;
        }
        // A note-off, or a note-on with velocity 0, counts as a release. It returns true so the
        // message is treated as handled, but control stays at its default None kind.
        if (port == Cs18AiMcuPort.Main && message.Command is 0x80 or 0x90)
        {
            var pressed = message.Command == 0x90 && message.Data2 > 0;
            var (kind, lane) = message.Data1 switch
            {
                >= 24 and <= 31 => (Cs18AiControlKind.SelectLane, message.Data1 - 24),
                >= 16 and <= 23 => (Cs18AiControlKind.ToggleLaneMute, message.Data1 - 16),
                >= 8 and <= 15 => (Cs18AiControlKind.ToggleLaneSolo, message.Data1 - 8),
                _ => (Cs18AiControlKind.None, -1)
            };
            if (kind == Cs18AiControlKind.None) return false;
            if (pressed) control = new Cs18AiControlEvent(kind, lane);
            return true;
        }
        if (port == Cs18AiMcuPort.Main && message.Status == 0xE8)
        {
            control = new Cs18AiControlEvent(Cs18AiControlKind.GlobalVolume, -1, Normalize14Bit((message.Data2 << 7) | message.Data1));
            return true;
        }
        // Controller numbers 16–23 and 60 all adjust pan on whatever target is selected, not on a
        // lane of their own.
        if (port == Cs18AiMcuPort.Main && message.Command == 0xB0 && ((message.Data1 >= 16 && message.Data1 <= 23) || message.Data1 == 60))
        {
            var delta = RelativeDelta(message.Data2);
            if (delta != 0) control = new Cs18AiControlEvent(Cs18AiControlKind.SelectedTargetPanDelta, Value: delta);
            return true;
        }
        return false;
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Bit 6 carries the sign and the low six bits the size. For example, 0x01 gives +1, 0x41 gives
    /// -1, and 0x40 gives 0, which produces no event.
    /// </summary>
    private static int RelativeDelta(byte value)
    {
        var magnitude = value & 0x3F;
        if (magnitude == 0) return 0;
        return (value & 0x40) == 0 ? magnitude : -magnitude;
    }

    private static int Normalize14Bit(int value) => (int)Math.Round(Math.Clamp(value, 0, 16383) / 16383.0 * 127.0);
}
