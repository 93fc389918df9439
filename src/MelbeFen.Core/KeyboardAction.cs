/*
 * Defines the action names, a key-plus-modifiers gesture and, for each edition, the list of
 * actions offered for binding. KeyboardActionCatalog.For returns the free list for Free and the
 * Pro list otherwise. Many enum members appear in neither list, and the two lists share eight
 * actions: PlayPause, SetLoopStart, SetLoopEnd, ClearLoop, ToggleLoop, ResetSpeed, ResetPitch and
 * PlayFromLoopStart.
 */
namespace MelbeFen.Core;

/// <summary>
/// Every keyboard and external-control action name in use. Names are keys in the keyboard JSON files and
/// numbers are persisted in external-control bindings, so members are only ever appended.
/// </summary>
public enum KeyboardAction
{
    /// <summary>
    /// Values are implicit, counting up from 0 here, so inserting or reordering a member shifts the
    /// number of every member after it.
    /// </summary>
    PlayPause,
    SeekBeginning,
    PreviousTrack,
    NextTrack,
    AddAudio,
    OpenPlaylist,
    AddPlaylist,
    SelectAllTracks,
    ChangeNudge,
    RewindToStart,
    SeekBackLarge,
    SeekForwardLarge,
    SeekBackSmall,
    SeekForwardSmall,
    IncreasePitch,
    DecreasePitch,
    IncreaseCents,
    DecreaseCents,
    IncreaseSpeed,
    DecreaseSpeed,
    IncreaseSpeedFast,
    DecreaseSpeedFast,
    SetLoopStart,
    SetLoopEnd,
    ClearLoop,
    ResetSpeed,
    ResetPitch,
    ToggleLoop,
    PlayFromStart,
    PlayFromLoopStart,
    ToggleRecording,
    StopTransport,
    /// <summary>
    /// ToggleGlobalMute, ToggleGlobalSolo and PreviousMixerLane through ToggleSelectedMixerTarget
    /// are in neither edition's list; the Pro list uses GlobalMute, GlobalSolo and the Track
    /// members instead.
    /// </summary>
    ToggleGlobalMute,
    ToggleGlobalSolo,
    UndoRecording,
    RedoRecording,
    PreviousMixerLane,
    NextMixerLane,
    ToggleSelectedLaneMute,
    ToggleSelectedLaneSolo,
    ToggleSelectedMixerTarget,
    Up13,
    Down13,
    CentsUp,
    CentsDown,
    SpeedUp,
    SpeedDown,
    SpeedCoarseUp,
    SpeedCoarseDown,
    ResetDsp,
    Add,
    Open,
    Save,
    Previous,
    Next,
    Nudge,
    Start,
    JumpBack,
    JumpForward,
    Frame18Back,
    Frame18Forward,
    LoopToggle,
    Stop,
    LoopStart,
    Record,
    PreviousLoop,
    NextLoop,
    CallLoopScene,
    PanicStop,
    SeekBackward,
    GlobalMute,
    GlobalSolo,
    TrackSelectPrevious,
    TrackSelectNext,
    TrackMute,
    TrackSolo,
    ToggleGlobalAndSelectedTrack,
    LaneMute,
    LaneSolo,
    Mute,
    RewindOneBeat,
    AddMarker,
    StopToTop,
    FastForward,
    SkipNotes9Up,
    RewindOneBar,
    NextMarker,
    ZoomOut,
    ZoomIn,
    /// <summary>
    /// OpenFile through ReturnToLoopStart appear only in the free list, never in the Pro one.
    /// </summary>
    OpenFile,
    ReturnToStart,
    NudgeBackLarge,
    NudgeForwardLarge,
    NudgeBackSmall,
    NudgeForwardSmall,
    SpeedDownSmall,
    SpeedUpSmall,
    SpeedDownLarge,
    SpeedUpLarge,
    PitchDown,
    PitchUp,
    ReturnToLoopStart
}

/// <summary>A key (the Avalonia key name as text) with its modifiers; Control is Cmd on macOS.</summary>
public readonly record struct KeyboardGesture
{
    /// <summary>
    /// The Ctrl parameter sets Control. Record equality compares all four properties, and Key by
    /// its exact text, so two spellings of one key make different gestures.
    /// </summary>
    public KeyboardGesture(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
    {
        this.Key = Key;
        Control = Ctrl;
        this.Shift = Shift;
        this.Alt = Alt;
    }

    /// <summary>
    /// A default KeyboardGesture leaves Key null.
    /// </summary>
    public string Key { get; init; }
    public bool Control { get; init; }
    public bool Shift { get; init; }
    public bool Alt { get; init; }
}

/// <summary>The commands each edition offers for keyboard shortcuts and external controls.</summary>
public static class KeyboardActionCatalog
{
    /// <summary>
    /// Twenty-two actions, enumerated in this order.
    /// </summary>
    private static readonly KeyboardAction[] FreeActions =
    [
        KeyboardAction.OpenFile, KeyboardAction.PlayPause, KeyboardAction.Stop, KeyboardAction.ReturnToStart,
        KeyboardAction.NudgeBackLarge, KeyboardAction.NudgeForwardLarge, KeyboardAction.NudgeBackSmall, KeyboardAction.NudgeForwardSmall,
        KeyboardAction.SpeedDownSmall, KeyboardAction.SpeedUpSmall, KeyboardAction.SpeedDownLarge, KeyboardAction.SpeedUpLarge,
        KeyboardAction.PitchDown, KeyboardAction.PitchUp, KeyboardAction.ResetSpeed, KeyboardAction.ResetPitch,
        KeyboardAction.SetLoopStart, KeyboardAction.SetLoopEnd, KeyboardAction.ClearLoop, KeyboardAction.ToggleLoop,
        KeyboardAction.PlayFromLoopStart, KeyboardAction.ReturnToLoopStart
    ];

    /// <summary>
    /// Forty actions with no repeats.
    /// </summary>
    private static readonly KeyboardAction[] ProActions =
    [
        KeyboardAction.AddAudio, KeyboardAction.OpenPlaylist, KeyboardAction.AddPlaylist, KeyboardAction.SelectAllTracks,
        KeyboardAction.PlayPause, KeyboardAction.PreviousTrack, KeyboardAction.NextTrack, KeyboardAction.ChangeNudge,
        KeyboardAction.SeekBeginning, KeyboardAction.SeekBackLarge, KeyboardAction.SeekForwardLarge,
        KeyboardAction.SeekBackSmall, KeyboardAction.SeekForwardSmall,
        KeyboardAction.IncreasePitch, KeyboardAction.DecreasePitch, KeyboardAction.IncreaseCents, KeyboardAction.DecreaseCents,
        KeyboardAction.IncreaseSpeed, KeyboardAction.DecreaseSpeed, KeyboardAction.IncreaseSpeedFast, KeyboardAction.DecreaseSpeedFast,
        KeyboardAction.SetLoopStart, KeyboardAction.SetLoopEnd, KeyboardAction.ClearLoop, KeyboardAction.ToggleLoop,
        KeyboardAction.ResetSpeed, KeyboardAction.ResetPitch, KeyboardAction.PlayFromStart, KeyboardAction.PlayFromLoopStart,
        KeyboardAction.ToggleRecording, KeyboardAction.StopTransport, KeyboardAction.UndoRecording, KeyboardAction.RedoRecording,
        KeyboardAction.GlobalMute, KeyboardAction.GlobalSolo, KeyboardAction.TrackSelectPrevious, KeyboardAction.TrackSelectNext,
        KeyboardAction.TrackMute, KeyboardAction.TrackSolo, KeyboardAction.ToggleGlobalAndSelectedTrack
    ];

    /// <summary>
    /// Any value other than Free, including an undefined cast, gets the Pro list.
    /// </summary>
    public static IEnumerable<KeyboardAction> For(ProductEdition edition) =>
        edition == ProductEdition.Free ? FreeActions : ProActions;
}
