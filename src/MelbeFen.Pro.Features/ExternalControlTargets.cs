namespace MelbeFen.Pro.Features;

/// <summary>Modifier slots of an external control surface (numbers are persisted).</summary>
[Flags]
public enum ExternalModifiers
{
    /// <summary>
    /// Single-bit values so that held modifiers combine into one flag set.
    /// </summary>
    None = 0,
    Ctrl = 1,
    Option = 2,
    Shift = 4,
    Alt = 8,
    /// <summary>
    /// Aliases share a value with Ctrl and Alt and are not separate flags.
    /// </summary>
    Control = Ctrl,
    Alternate = Alt
}

/// <summary>Modifier keys reported by the HUI protocol.</summary>
[Flags]
public enum HuiModifiers
{
    /// <summary>
    /// Bit order differs from ExternalModifiers (Shift is 2 here, 4 there), so the two must never
    /// be cast into each other.
    /// </summary>
    None = 0,
    Ctrl = 1,
    Shift = 2,
    Option = 4,
    Alternate = 8,
    Control = Ctrl
}

/// <summary>
/// How one MIDI message is read. Values below <see cref="ButtonPress"/> produce nothing;
/// <see cref="Default"/> (0, a missing entry) means the profile's automatic reading.
/// </summary>
public enum MidiMessageInterpretation
{
    /// <summary>
    /// Order matters: the processor treats every value below ButtonPress as producing nothing.
    /// </summary>
    Default = 0,
    Ignore = 1,
    ButtonPress = 2,
    ButtonRelease = 3,
    CtrlPress = 4,
    CtrlRelease = 5,
    OptionPress = 6,
    OptionRelease = 7,
    ShiftPress = 8,
    ShiftRelease = 9,
    AltPress = 10,
    AltRelease = 11,
    /// <summary>
    /// The names from here on are aliases of the values above.
    /// </summary>
    Trigger = ButtonPress,
    Ctrl = CtrlPress,
    Opt = OptionPress,
    OptRelease = OptionRelease,
    Shift = ShiftPress,
    Alt = AltPress
}

/// <summary>Continuous (fader, knob, jog) targets; the spellings after the first nine share their roles.</summary>
public enum ContinuousControlTarget
{
    MasterVolume = 0,
    MasterPan = 1,
    Speed = 2,
    PitchSemitone = 3,
    PitchCent = 4,
    ScrubAbsolute = 5,
    ScrubRelative = 6,
    TrackVolume = 7,
    TrackPan = 8,
    /// <summary>
    /// Aliases resolve to the same numbers, so a switch over this enum cannot have separate cases
    /// for them.
    /// </summary>
    Volume = MasterVolume,
    GlobalVolume = MasterVolume,
    Pan = MasterPan,
    PanMaster = MasterPan,
    SpeedControl = Speed,
    Pitch = PitchSemitone,
    Semitone = PitchSemitone,
    PitchSemitones = PitchSemitone,
    Cent = PitchCent,
    PitchCents = PitchCent,
    Scrub = ScrubAbsolute,
    SelectedLaneVolume = TrackVolume,
    LaneVolume = TrackVolume,
    VolumeLane = TrackVolume,
    SelectedLanePan = TrackPan,
    LanePan = TrackPan,
    PanLane = TrackPan
}

/// <summary>Button targets of one mixer lane.</summary>
public enum LaneButtonControlTarget
{
    Select,
    Mute,
    Solo
}

/// <summary>Continuous targets of one mixer lane.</summary>
public enum LaneContinuousControlTarget
{
    Volume,
    Pan
}
