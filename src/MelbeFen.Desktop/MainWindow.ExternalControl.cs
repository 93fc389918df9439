/*
 * Routes keyboard actions and CS18AI MCU controller events to transport, pitch, speed, loop and
 * mixer operations, and sends mixer state back to the controller as MIDI feedback. The shared
 * state is `_selectedMixerLaneIndex`: -1 means external controls act on the master, and any other
 * value indexes the list that `MixerLanes` rebuilds on each call. Every change of selection goes
 * through `RefreshSelectedMixerLane` for visuals and status text and then `SyncCs18Feedback`,
 * which throttles sends with a cooldown flag and a timer. The rest of the file is small static
 * builders for cards, buttons, labels and rows.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Principal;
using System.Xml.Linq;
using MelbeFen.Audio;
using MelbeFen.StemSeparation.Spike;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Licensing;
using MelbeFen.Platform;
using MelbeFen.Platform.Mac;
using MelbeFen.Pro.Features;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Maps each action to one call or control change. Async operations are started with a discard,
    /// so their exceptions stay in the returned task and do not reach this method. Actions without
    /// a case do nothing.
    /// </summary>
    private void DispatchExternalAction(KeyboardAction action)
    {
        switch (action)
        {
            case KeyboardAction.AddAudio: _ = AddAudioAsync(); break;
            case KeyboardAction.OpenPlaylist: _ = OpenPlaylistAsync(); break;
            case KeyboardAction.AddPlaylist: _ = AddPlaylistAsync(); break;
            case KeyboardAction.SelectAllTracks: _playlistView.SelectAll(); break;
            case KeyboardAction.PlayPause: TogglePlayPause(); break;
            case KeyboardAction.PreviousTrack: MoveTrack(-1); break;
            case KeyboardAction.NextTrack: MoveTrack(1); break;
            // Cycles the nudge selector through indices 0 to 3: 3 becomes (3+1)%4 = 0, and an
            // unselected -1 also becomes 0.
            case KeyboardAction.ChangeNudge: _nudge.SelectedIndex = (_nudge.SelectedIndex + 1) % 4; break;
            case KeyboardAction.RewindToStart: _playback.SeekMilliseconds(0); break;
            case KeyboardAction.SeekBackLarge: SeekBy(-5000); break;
            case KeyboardAction.SeekForwardLarge: SeekBy(5000); break;
            case KeyboardAction.SeekBackSmall: SeekBy(-500); break;
            case KeyboardAction.SeekForwardSmall: SeekBy(500); break;
            case KeyboardAction.IncreasePitch: _pitch.Value += 1; break;
            case KeyboardAction.DecreasePitch: _pitch.Value -= 1; break;
            case KeyboardAction.IncreaseCents: _cents.Value += 1; break;
            case KeyboardAction.DecreaseCents: _cents.Value -= 1; break;
            // Fine speed steps are 0.01 and fast steps are 0.05. A reset sets speed back to 1.
            case KeyboardAction.DecreaseSpeed: _speed.Value -= 0.01; break;
            case KeyboardAction.IncreaseSpeed: _speed.Value += 0.01; break;
            case KeyboardAction.DecreaseSpeedFast: _speed.Value -= 0.05; break;
            case KeyboardAction.IncreaseSpeedFast: _speed.Value += 0.05; break;
            case KeyboardAction.SetLoopStart: _playback.SetLoopStart(); RefreshLoop(); break;
            case KeyboardAction.ClearLoop: _playback.ClearLoop(); RefreshLoop(); break;
            case KeyboardAction.SetLoopEnd: _playback.SetLoopEnd(); RefreshLoop(); break;
            case KeyboardAction.ResetSpeed: _speed.Value = 1; break;
            case KeyboardAction.ResetPitch: _pitch.Value = 0; _cents.Value = 0; break;
            // IsChecked is nullable, so null and false both become true, and only true becomes
            // false.
            case KeyboardAction.ToggleLoop: _loopEnabled.IsChecked = _loopEnabled.IsChecked != true; break;
            case KeyboardAction.PlayFromStart: _playback.SeekMilliseconds(0); TogglePlayPause(); break;
            case KeyboardAction.PlayFromLoopStart: _playback.SeekMilliseconds(_playback.LoopStartMilliseconds); break;
            case KeyboardAction.ToggleRecording: _ = ToggleRecordingAsync(); break;
            case KeyboardAction.StopTransport: StopTransport(); break;
            case KeyboardAction.ToggleGlobalMute: ToggleGlobalMute(); break;
            case KeyboardAction.ToggleGlobalSolo: ToggleGlobalSolo(); break;
            case KeyboardAction.UndoRecording: _ = UndoRecordingAsync(); break;
            case KeyboardAction.RedoRecording: _ = RedoRecordingAsync(); break;
            case KeyboardAction.PreviousMixerLane: MoveSelectedMixerLane(-1); break;
            case KeyboardAction.NextMixerLane: MoveSelectedMixerLane(1); break;
            case KeyboardAction.ToggleSelectedLaneMute: ToggleSelectedLaneMute(); break;
            case KeyboardAction.ToggleSelectedLaneSolo: ToggleSelectedLaneSolo(); break;
            // Flips between the master and a lane target and saves the session, unlike selection
            // that comes from the controller.
            case KeyboardAction.ToggleSelectedMixerTarget: SetExternalControlTarget(!ExternalControlsTargetSelectedLane, true); break;
        }
    }

    /// <summary>
    /// Builds a new list on every call: stems in their order, then the recording lane last if it
    /// exists. Controller lane numbers and the selected index both refer to positions in this list.
    /// </summary>
    private IReadOnlyList<StemControls> MixerLanes()
    {
        var lanes = new List<StemControls>(_stemControls);
        if (_recordingControls is not null) lanes.Add(_recordingControls);
        return lanes;
    }
    /// <summary>
    /// Returns null when the master is targeted (index -1) or there are no lanes. Otherwise it
    /// clamps the stored index in place so a shrunken list still yields a lane; for example, index
    /// 4 with 3 lanes becomes 2 and stays 2.
    /// </summary>
    private StemControls? SelectedMixerLane()
    {
        var lanes = MixerLanes();
        if (lanes.Count == 0 || _selectedMixerLaneIndex < 0) return null;
        _selectedMixerLaneIndex = Math.Clamp(_selectedMixerLaneIndex, 0, lanes.Count - 1);
        return lanes[_selectedMixerLaneIndex];
    }

    /// <summary>
    /// Finds the lane by reference identity and ignores a lane that is not in the current list.
    /// SetExternalControlTarget(true) leaves an already non-negative index unchanged and is told
    /// not to save.
    /// </summary>
    private void SelectMixerLane(StemControls lane, bool activateExternalControls = false)
    {
        var lanes = MixerLanes();
        var index = -1;
        for (var i = 0; i < lanes.Count; i++) if (ReferenceEquals(lanes[i], lane)) { index = i; break; }
        if (index < 0) return;
        _selectedMixerLaneIndex = index;
        if (activateExternalControls) SetExternalControlTarget(true, save: false);
        RefreshSelectedMixerLane(lanes);
        SyncCs18Feedback();
    }

    private void MoveSelectedMixerLane(int delta)
    {
        var lanes = MixerLanes();
        if (lanes.Count == 0) return;
        // From the master (-1), a negative delta picks the last lane and a positive one picks the
        // first. Otherwise the index wraps, and adding Count offsets C#'s negative remainder. With
        // 3 lanes, index 0 and delta -1 gives (0 + -1 + 3) % 3 = 2.
        _selectedMixerLaneIndex = _selectedMixerLaneIndex < 0
            ? (delta < 0 ? lanes.Count - 1 : 0)
            : (_selectedMixerLaneIndex + (delta % lanes.Count) + lanes.Count) % lanes.Count;
        RefreshSelectedMixerLane(lanes);
        SyncCs18Feedback();
    }

    /// <summary>
    /// Collapses each pair of targets to its lane form or master form depending on the current
    /// target, so the speed control drives lane volume when a lane is selected. Targets outside
    /// these pairs pass through unchanged.
    /// </summary>
    internal static ContinuousControlTarget RouteContinuousTarget(ContinuousControlTarget target, bool selectedLane) => target switch
    {
        ContinuousControlTarget.PanMaster or ContinuousControlTarget.PanLane => selectedLane ? ContinuousControlTarget.PanLane : ContinuousControlTarget.PanMaster,
        ContinuousControlTarget.SpeedControl or ContinuousControlTarget.VolumeLane => selectedLane ? ContinuousControlTarget.VolumeLane : ContinuousControlTarget.SpeedControl,
        _ => target
    };

    /// <summary>
    /// Applies the same pairing to mute and solo, so one physical button toggles either the global
    /// state or the selected lane's state.
    /// </summary>
    internal static KeyboardAction RouteExternalAction(KeyboardAction action, bool selectedLane) => action switch
    {
        KeyboardAction.ToggleGlobalMute or KeyboardAction.ToggleSelectedLaneMute => selectedLane ? KeyboardAction.ToggleSelectedLaneMute : KeyboardAction.ToggleGlobalMute,
        KeyboardAction.ToggleGlobalSolo or KeyboardAction.ToggleSelectedLaneSolo => selectedLane ? KeyboardAction.ToggleSelectedLaneSolo : KeyboardAction.ToggleGlobalSolo,
        _ => action
    };
    /// <summary>
    /// The target has no separate flag and is derived only from the sign of the selected index.
    /// </summary>
    private bool ExternalControlsTargetSelectedLane => _selectedMixerLaneIndex >= 0;
    private string ExternalControlTargetLabel => SelectedMixerLane()?.Name ?? "Master";
    private void SetExternalControlTarget(bool selectedLane, bool save)
    {
        // Switching to a lane with none selected picks the first lane. With no lanes, the index
        // stays -1 and the target remains the master. An existing lane selection is kept.
        if (selectedLane && _selectedMixerLaneIndex < 0 && MixerLanes().Count > 0) _selectedMixerLaneIndex = 0;
        else if (!selectedLane) _selectedMixerLaneIndex = -1;
        RefreshSelectedMixerLane(MixerLanes());
        SyncCs18Feedback();
        if (save) SaveSession();
    }
    private void SelectMasterTarget()
    {
        _selectedMixerLaneIndex = -1;
        RefreshSelectedMixerLane(MixerLanes());
        SyncCs18Feedback();
    }
    /// <summary>
    /// Keeps at most one feedback output per port and returns early if the port already has one.
    /// Every discovered destination is logged before matching, which helps diagnose a missing
    /// match. If anything throws, any output registered for the port is removed and disposed.
    /// </summary>
    private void ConnectCs18Output(string inputName, Cs18AiMcuPort port)
    {
        if (_cs18Outputs.ContainsKey(port)) return;
        try
        {
            var destinations = CoreMidiOutput.GetDevices();
            foreach (var destination in destinations)
                SupportDiagnostics.Information("midi.endpoint-discovered", "MIDI destination discovered.", new { kind = "destination", destination.Id, destination.Name, destination.UniqueId, destination.EntityName, destination.DeviceName });
            var matchingDestination = Cs18AiMcu.MatchingOutput(inputName, destinations);
            if (matchingDestination is null)
            { SupportDiagnostics.Warning("midi.cs18-output-unavailable", "CS18AI input connected without a matching MIDI output.", new { inputName }); return; }
            var output = new CoreMidiOutput(); output.Open(matchingDestination.Id);
            _cs18Outputs.Add(port, output);
            SupportDiagnostics.Information("midi.cs18-duplex-connected", "CS18AI MCU input and feedback output connected.", new { inputName, output = matchingDestination.Name, endpoint = matchingDestination.UniqueId, entity = matchingDestination.EntityName, device = matchingDestination.DeviceName, port, match = "trimmed display names equal ignoring case" });
        }
        catch (Exception error)
        { SupportDiagnostics.Failure("midi.cs18-output-failed", "Could not open CS18AI MIDI feedback output.", error, new { inputName }); if (_cs18Outputs.Remove(port, out var old)) old.Dispose(); }
    }
    /// <summary>
    /// Lane-indexed events whose lane falls outside the current list are ignored, yet the dispatch
    /// is still logged. Volume values are absolute through the mapper. Pan is relative: a value of
    /// 8 adds 8/64 = 0.125, clamped to the control's range, on the selected lane or on the master
    /// pan when no lane is selected.
    /// </summary>
    private void ApplyCs18Control(Cs18AiControlEvent control)
    {
        var lanes = MixerLanes();
        switch (control.Kind)
        {
            case Cs18AiControlKind.Volume when control.Lane >= 0 && control.Lane < lanes.Count: lanes[control.Lane].Volume.Value = ContinuousControlMapper.Volume(control.Value); break;
            case Cs18AiControlKind.Select when control.Lane >= 0 && control.Lane < lanes.Count: SelectMixerLane(lanes[control.Lane], activateExternalControls: true); break;
            case Cs18AiControlKind.Mute when control.Lane >= 0 && control.Lane < lanes.Count: ToggleLaneMute(lanes[control.Lane]); break;
            // Soloing a lane clears its mute, matching ToggleSelectedLaneSolo.
            case Cs18AiControlKind.Solo when control.Lane >= 0 && control.Lane < lanes.Count: lanes[control.Lane].Soloed = !lanes[control.Lane].Soloed; if (lanes[control.Lane].Soloed) lanes[control.Lane].Muted = false; ApplyStemMix(); break;
            case Cs18AiControlKind.Pan: { var selected = SelectedMixerLane(); if (selected is not null) selected.Pan.Value = Math.Clamp(selected.Pan.Value + control.Value / 64d, selected.Pan.Minimum, selected.Pan.Maximum); else _masterPan.Value = Math.Clamp(_masterPan.Value + control.Value / 64d, _masterPan.Minimum, _masterPan.Maximum); break; }
            case Cs18AiControlKind.MasterVolume: _volume.Value = ContinuousControlMapper.Volume(control.Value); break;
        }
        SupportDiagnostics.Information("midi.cs18-control-dispatched", "CS18AI MCU control dispatched.", new { control.Kind, control.Lane, control.Value });
    }
    /// <summary>
    /// Does nothing without outputs. During the cooldown it only marks feedback as pending;
    /// otherwise it starts a new cooldown and sends at once. The lane snapshot is built once and
    /// shared by all ports, and only the modifier state, defaulting to None, differs per port.
    /// </summary>
    private void SyncCs18Feedback()
    {
        if (_cs18Outputs.Count == 0) return;
        if (_cs18FeedbackCoolingDown) { _cs18FeedbackPending = true; return; }
        _cs18FeedbackCoolingDown = true; _cs18FeedbackTimer.Start();
        var lanes = MixerLanes().Select((lane, index) => new Cs18AiLaneState(lane.Volume.Value, lane.Muted, lane.Soloed, index == _selectedMixerLaneIndex)).ToArray();
        try
        {
            foreach (var (port, output) in _cs18Outputs)
            {
                var modifiers = _cs18Processors.GetValueOrDefault(port)?.Modifiers ?? ExternalModifiers.None;
                var feedback = Cs18AiMcu.Feedback(port, lanes, _volume.Value, modifiers);
                output.Send(feedback);
                SupportDiagnostics.Information("midi.cs18-feedback-snapshot", "CS18AI feedback snapshot sent.", new { port, messages = feedback.Count });
            }
        }
        catch (Exception error)
        { SupportDiagnostics.Failure("midi.cs18-feedback-failed", "Could not update CS18AI MCU state.", error); foreach (var output in _cs18Outputs.Values) output.Dispose(); _cs18Outputs.Clear(); }
    }
    /// <summary>
    /// With index -1 no lane is highlighted. The SelectedMixerLane call for the status text can
    /// clamp an index that is out of range.
    /// </summary>
    private void RefreshSelectedMixerLane(IReadOnlyList<StemControls> lanes)
    {
        for (var i = 0; i < lanes.Count; i++)
        { var selected = i == _selectedMixerLaneIndex; lanes[i].Label.FontWeight = selected ? FontWeight.ExtraBold : FontWeight.SemiBold; lanes[i].SelectionBorder.BorderBrush = selected ? lanes[i].Label.Foreground : Brushes.Transparent; lanes[i].Container.Opacity = selected ? 1 : 0.88; }
        _status.Text = SelectedMixerLane() is { } lane ? "Selected multitrack lane: " + lane.Name : "Selected multitrack control: Master";
    }
    /// <summary>
    /// Flips only the global mute flag, and ApplyVolume applies it.
    /// </summary>
    private void ToggleGlobalMute() { _muted = !_muted; ApplyVolume(); }
    /// <summary>
    /// Treats the first stem as the master lane. It is a no-op without stems, and soloing clears
    /// the mute.
    /// </summary>
    private void ToggleGlobalSolo()
    {
        if (_stemControls.Count == 0) return;
        var master = _stemControls[0];
        master.Soloed = !master.Soloed;
        if (master.Soloed) master.Muted = false;
        ApplyStemMix();
    }
    private void ToggleSelectedLaneMute() { if (SelectedMixerLane() is { } lane) ToggleLaneMute(lane); }
    /// <summary>
    /// A solo counts here only when stems are enabled and checked, the lane is a stem other than
    /// the first, and some stem after the first (possibly this lane) is soloed. The new mute is the
    /// inverse of what Cs18AiMcu.EffectiveMute reports. Muting clears the solo; unmuting under an
    /// active solo solos the lane.
    /// </summary>
    private void ToggleLaneMute(StemControls lane)
    {
        var others = _stemControls.Skip(1);
        var effectiveSolo = _stemsEnabled.IsEnabled && _stemsEnabled.IsChecked == true && others.Contains(lane) && others.Any(stem => stem.Soloed);
        lane.Muted = !Cs18AiMcu.EffectiveMute(lane.Muted, lane.Soloed, effectiveSolo);
        if (lane.Muted) lane.Soloed = false;
        else if (effectiveSolo) lane.Soloed = true;
        ApplyStemMix();
    }
    private void ToggleSelectedLaneSolo()
    {
        if (SelectedMixerLane() is not { } lane) return;
        lane.Soloed = !lane.Soloed;
        if (lane.Soloed) lane.Muted = false;
        ApplyStemMix();
    }
    /// <summary>
    /// Returns false and shows a status message when playback refuses to start new Pro work, so
    /// callers can return before doing anything.
    /// </summary>
    private bool RequireProAuthorization()
    {
        if (_playback.CanBeginProOperation) return true;
        ReportError("Pro authorization is no longer active. Renew or activate this installation before starting new Pro work. Your existing work is preserved.");
        return false;
    }
    /// <summary>
    /// Logs a warning without an exception and a failure with one, and in both cases shows the
    /// message in the status bar.
    /// </summary>
    private void ReportError(string message, Exception? exception = null, string eventName = "ui.warning")
    { if (exception is null) SupportDiagnostics.Warning(eventName, message); else SupportDiagnostics.Failure(eventName, message, exception); _status.Text = message; }
    private ExternalControlSettings LoadExternalControls()
    {
        // The legacy file in the same directory is read only when the current file is missing and
        // the legacy one exists. Otherwise the current path is passed even if the file does not
        // exist.
        var legacy = Path.Combine(Path.GetDirectoryName(_externalControlsPath)!, "external-control.json");
        return DesktopExternalControlStore.Load(!File.Exists(_externalControlsPath) && File.Exists(legacy) ? legacy : _externalControlsPath);
    }

    /// <summary>
    /// Applies the "card" style class and clips the child to the rounded corners.
    /// </summary>
    private static Border Card(Control child) => new() { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(12), ClipToBounds = true, Child = child, Classes = { "card" } };
    /// <summary>
    /// A null action creates a button without a click handler.
    /// </summary>
    internal static Button TransportButton(TransportSymbolKind symbol, Action? action, string toolTip)
    {
        var button = new Button { Content = new TransportSymbol(symbol), Width = TransportButtonWidth, Height = TransportButtonHeight, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        if (action is not null) button.Click += (_, _) => action();
        ToolTip.SetTip(button, toolTip);
        return button;
    }
    private static TextBlock SectionLabel(string text) => new() { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Classes = { "subtle" }, VerticalAlignment = VerticalAlignment.Center };
    private static TextBlock ColoredLabel(string text, string color) => new() { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(color) };
    private static StackPanel CompactTimestamp(string label, string color, TextBlock timestamp)
    {
        var caption = ColoredLabel(label, color); caption.HorizontalAlignment = HorizontalAlignment.Center;
        timestamp.HorizontalAlignment = HorizontalAlignment.Center; timestamp.TextAlignment = TextAlignment.Center;
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch }; panel.Children.Add(caption); panel.Children.Add(timestamp); return panel;
    }
    /// <summary>
    /// The label is uppercased in the star column, so the value and action sit at the right in
    /// auto-sized columns.
    /// </summary>
    private static Grid ValueHeader(string label, Control value, Control action)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") }; grid.Children.Add(SectionLabel(label.ToUpperInvariant()));
        Grid.SetColumn(value, 1); value.Margin = new Thickness(4, 0); grid.Children.Add(value); Grid.SetColumn(action, 2); grid.Children.Add(action); return grid;
    }
    private static StackPanel Labeled(string label, Control control)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The fixed 82-pixel label width lines up the controls of stacked rows.
        panel.Children.Add(new TextBlock { Text = label, Width = 82, VerticalAlignment = VerticalAlignment.Center }); panel.Children.Add(control); return panel;
    }
    private static StackPanel Row(params Control[] controls) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 }; foreach (var c in controls) p.Children.Add(c); return p; }
    private static Button Button(string text, Action action, string? tip = null) { var b = new Button { Content = text, Padding = new Thickness(11, 6) }; if (tip is not null) ToolTip.SetTip(b, tip); b.Click += (_, _) => action(); return b; }
    private static Button Button(Control content, Action action, string? tip = null) { var b = new Button { Content = content, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center }; if (tip is not null) ToolTip.SetTip(b, tip); b.Click += (_, _) => action(); return b; }
    /// <summary>
    /// The async handler awaits the task, so an exception from it is rethrown on the UI thread and
    /// not lost as it is in DispatchExternalAction.
    /// </summary>
    private static Button Button(string text, Func<Task> action, string? tip = null) { var b = new Button { Content = text, Padding = new Thickness(11, 6) }; if (tip is not null) ToolTip.SetTip(b, tip); b.Click += async (_, _) => await action(); return b; }
    private static MenuItem MenuItem(string header, Action action) { var item = new MenuItem { Header = header }; item.Click += (_, _) => action(); return item; }
}
