/*
 * Keeps the loop markers in step across every loop display, routes keyboard shortcuts to
 * transport, pitch, speed and loop actions, and connects MIDI control surfaces whose values drive
 * the same controls. RefreshLoop reads the loop state from _playback and pushes it into each
 * checkbox, clock and waveform, then saves the track state and recomputes which loop-export menu
 * items are enabled. OnKeyDown resolves key gestures through _keyboardMapping, and OnKeyUp
 * releases the space-bar latch that OnKeyDown sets. ConnectMidi begins with DisconnectMidi, then
 * builds a processor and subscription for each enabled device. The two continuous-control methods
 * map absolute or relative controller values onto sliders, mixer lanes and the playback position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Platform.Mac;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Treats _playback as the single source of loop state and copies its A/B bounds and enabled
    /// flag to the full and compact views, every stem waveform and the recording waveform, so call
    /// it after any change made through _playback.
    /// </summary>
    private void RefreshLoop()
    {
        // _updatingLoop is true only while the two loop checkboxes are being set from playback
        // state, so code that checks it can tell these writes apart from a user toggling the box.
        _updatingLoop = true;
        _loopEnabled.IsChecked = _playback.LoopEnabled;
        _compactLoopEnabled.IsChecked = _playback.LoopEnabled;
        _updatingLoop = false;
        _loopDisplay.Text = $"A {FormatPrecise(_playback.LoopStartMilliseconds)}   B {FormatPrecise(_playback.LoopEndMilliseconds)}";
        _loopStartClock.Text = FormatPrecise(_playback.LoopStartMilliseconds);
        _loopEndClock.Text = FormatPrecise(_playback.LoopEndMilliseconds);
        _compactLoopStart.Text = _loopStartClock.Text;
        _compactLoopEnd.Text = _loopEndClock.Text;
        _transportStart.Text = $"A {FormatPrecise(_playback.LoopStartMilliseconds)}";
        _transportEnd.Text = $"B {FormatPrecise(_playback.LoopEndMilliseconds)}";
        SetMixerButtonState(_transportLoopButton, _playback.LoopEnabled ? "mixerLoop" : "mixerNeutral");
        _waveform.LoopStartMilliseconds = _playback.LoopStartMilliseconds;
        _waveform.LoopEndMilliseconds = _playback.LoopEndMilliseconds;
        _waveform.LoopEnabled = _playback.LoopEnabled;
        _compactWaveform.LoopStartMilliseconds = _playback.LoopStartMilliseconds;
        _compactWaveform.LoopEndMilliseconds = _playback.LoopEndMilliseconds;
        _compactWaveform.LoopEnabled = _playback.LoopEnabled;
        foreach (var stem in _stemControls)
        {
            stem.Waveform.LoopStartMilliseconds = _playback.LoopStartMilliseconds;
            stem.Waveform.LoopEndMilliseconds = _playback.LoopEndMilliseconds;
            stem.Waveform.LoopEnabled = _playback.LoopEnabled;
        }
        // Recording controls exist only some of the time, so their waveform is updated only when
        // present.
        if (_recordingControls is not null)
        {
            _recordingControls.Waveform.LoopStartMilliseconds = _playback.LoopStartMilliseconds;
            _recordingControls.Waveform.LoopEndMilliseconds = _playback.LoopEndMilliseconds;
            _recordingControls.Waveform.LoopEnabled = _playback.LoopEnabled;
        }
        // The new bounds are persisted before export availability is checked, because that check
        // reads the same playback loop values.
        SaveCurrentTrackState(persist: true);
        UpdateLoopExportAvailability();
    }

    /// <summary>
    /// Recomputes normalization availability, then enables the two export-loop menu items only if a
    /// detail export source is available, the loop is valid for the track length, and the source
    /// can map the loop onto its own range.
    /// </summary>
    private void UpdateLoopExportAvailability()
    {
        UpdateNormalizationAvailability();
        // The && chain short-circuits, so TryMapTimelineLoop runs only once the source exists and
        // the loop is valid.
        var available = _detailWaveformExportSource is { IsAvailable: true } source &&
                        PlaybackTimeline.IsValidLoop(_playback.LoopStartMilliseconds, _playback.LoopEndMilliseconds, _playback.LengthMilliseconds) &&
                        source.TryMapTimelineLoop(_playback.LoopStartMilliseconds, _playback.LoopEndMilliseconds, out _, out _);
        if (_fileExportLoopMenuItem is not null) _fileExportLoopMenuItem.IsEnabled = available;
        if (_waveformExportLoopMenuItem is not null) _waveformExportLoopMenuItem.IsEnabled = available;
    }


    /// <summary>
    /// Runs a fixed order of checks (menu focus, Escape cancel, undo and redo, Enter in the
    /// playlist) before any gesture reaches the configurable mapping, so those keys cannot be
    /// rebound.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (MenuOwnsKeyboardInput(e)) return;
        // Escape cancels a folder-drop scan while the import is flagged active or the scan's
        // completion task has not finished; otherwise Escape falls through to the mapping.
        if (e.Key == Key.Escape && (_folderDropImportActive || _folderDropScan?.Completion is { IsCompleted: false }))
        {
            _folderDropScan?.Cancel();
            e.Handled = true;
            return;
        }
        // Control counts as the shortcut modifier on every platform, and Meta (Command) also
        // counts on macOS.
        var shortcut = e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                       (OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta));
        // Ctrl+Z undoes and Ctrl+Shift+Z redoes; the tasks are started without being awaited, so
        // the key handler returns at once.
        if (shortcut && e.Key == Key.Z)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                _ = RedoRecordingAsync();
            else
                _ = UndoRecordingAsync();
            e.Handled = true;
            return;
        }
        if (shortcut && e.Key == Key.Y)
        {
            _ = RedoRecordingAsync();
            e.Handled = true;
            return;
        }
        var key = KeyboardInputRouting.NormalizeKey(e.Key.ToString());
        // Enter opens the selected track only when keyboard focus is inside the playlist, as
        // decided by RouteEnter.
        if (KeyboardInputRouting.RouteEnter(key, _playlistView.IsKeyboardFocusWithin) == EnterKeyRoute.OpenSelectedTrack)
        {
            OpenSelectedTrackIfNeeded(true);
            e.Handled = true;
            return;
        }

        var gesture = new KeyboardGesture(
            key,
            shortcut,
            e.KeyModifiers.HasFlag(KeyModifiers.Shift),
            e.KeyModifiers.HasFlag(KeyModifiers.Alt));
        if (_keyboardMapping.TryResolve(gesture, out var action))
        {
            // While a recording take exists, every pitch and speed action is blocked and a status
            // message is shown instead, so the DSP settings cannot change mid-take.
            if (_recordingTake is not null && action is KeyboardAction.Up13 or KeyboardAction.Down13 or KeyboardAction.CentsUp or KeyboardAction.CentsDown or KeyboardAction.SpeedDown or KeyboardAction.SpeedUp or KeyboardAction.SpeedCoarseDown or KeyboardAction.SpeedCoarseUp or KeyboardAction.ResetSpeed or KeyboardAction.ResetDsp
                or KeyboardAction.IncreasePitch or KeyboardAction.DecreasePitch or KeyboardAction.IncreaseCents or KeyboardAction.DecreaseCents or KeyboardAction.IncreaseSpeed or KeyboardAction.DecreaseSpeed or KeyboardAction.IncreaseSpeedFast or KeyboardAction.DecreaseSpeedFast or KeyboardAction.ResetPitch)
            {
                _status.Text = "Stop recording before changing speed or pitch";
                e.Handled = true;
                return;
            }
            // Holding space produces repeated key-down events, and the latch turns these into a
            // single toggle until OnKeyUp clears it. Play/pause bound to other keys is not
            // latched.
            if (action == KeyboardAction.PlayPause && e.Key == Key.Space)
            {
                if (_spacePlayPauseDown)
                {
                    e.Handled = true;
                    return;
                }
                _spacePlayPauseDown = true;
            }
            switch (action)
            {
                case KeyboardAction.Add: _ = AddAudioAsync(); break;
                case KeyboardAction.Open: _ = OpenPlaylistAsync(); break;
                case KeyboardAction.Save: _ = AddPlaylistAsync(); break;
                case KeyboardAction.PlayPause: TogglePlayPause(); break;
                case KeyboardAction.Previous: MoveTrack(-1); break;
                case KeyboardAction.Next: MoveTrack(1); break;
                // Cycles the nudge selector through indices 0 to 3; for example index 3 plus 1
                // wraps to 0.
                case KeyboardAction.Nudge: _nudge.SelectedIndex = (_nudge.SelectedIndex + 1) % 4; break;
                case KeyboardAction.Start: _playback.SeekMilliseconds(0); break;
                // Jumps are 5000 ms and frame steps are 500 ms, both applied through SeekBy.
                case KeyboardAction.JumpBack: SeekBy(-5000); break;
                case KeyboardAction.JumpForward: SeekBy(5000); break;
                case KeyboardAction.Frame18Back: SeekBy(-500); break;
                case KeyboardAction.Frame18Forward: SeekBy(500); break;
                case KeyboardAction.Up13: _pitch.Value += 1; break;
                case KeyboardAction.Down13: _pitch.Value -= 1; break;
                case KeyboardAction.CentsUp: _cents.Value += 1; break;
                case KeyboardAction.CentsDown: _cents.Value -= 1; break;
                // Fine speed steps are 0.01 and coarse steps are 0.05 of the rate, where 1 is
                // normal speed, as ResetSpeed shows.
                case KeyboardAction.SpeedDown: _speed.Value -= 0.01; break;
                case KeyboardAction.SpeedUp: _speed.Value += 0.01; break;
                case KeyboardAction.SpeedCoarseDown: _speed.Value -= 0.05; break;
                case KeyboardAction.SpeedCoarseUp: _speed.Value += 0.05; break;
                // The loop-marker actions change _playback first and then call RefreshLoop, which
                // brings every view and the saved state into line with the new markers.
                case KeyboardAction.SetLoopStart: _playback.SetLoopStart(); RefreshLoop(); break;
                case KeyboardAction.ClearLoop: _playback.ClearLoop(); RefreshLoop(); break;
                case KeyboardAction.SetLoopEnd: _playback.SetLoopEnd(); RefreshLoop(); break;
                case KeyboardAction.ResetSpeed: _speed.Value = 1; break;
                case KeyboardAction.ResetDsp: _pitch.Value = 0; _cents.Value = 0; break;
                // A null IsChecked counts as unchecked, so the toggle sets it to true.
                case KeyboardAction.LoopToggle: _loopEnabled.IsChecked = _loopEnabled.IsChecked != true; break;
                case KeyboardAction.Stop: _playback.SeekMilliseconds(0); TogglePlayPause(); break;
                case KeyboardAction.LoopStart: _playback.SeekMilliseconds(_playback.LoopStartMilliseconds); break;
                case KeyboardAction.Record: _ = ToggleRecordingAsync(); break;
                // The keyboard mapping names its actions as the external-control handler does.
                default: DispatchExternalAction(ExternalActionNames.GetValueOrDefault(action, action)); break;
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// The latch is cleared before the menu check, so a space released while a menu is open does
    /// not leave the next press swallowed.
    /// </summary>
    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;
        _spacePlayPauseDown = false;
        if (MenuOwnsKeyboardInput(e)) return;
        e.Handled = true;
    }

    /// <summary>
    /// Input belongs to a menu when the main menu is open, or when the event source or any logical
    /// ancestor is an open menu or has an open context menu.
    /// </summary>
    private bool MenuOwnsKeyboardInput(KeyEventArgs e)
    {
        return _mainMenu?.IsOpen == true ||
               e.Source is Control { } source &&
               source.GetSelfAndLogicalAncestors().Any(element =>
                   element is MenuBase { IsOpen: true } or Control { ContextMenu.IsOpen: true });
    }

    /// <summary>
    /// Calling DisconnectMidi first makes this safe to repeat, as the startup retry does, without
    /// doubling subscriptions or processors.
    /// </summary>
    private void ConnectMidi()
    {
        DisconnectMidi();
        var connected = 0;
        IReadOnlyList<MidiInputDevice> devices;
        try
        {
            // If device discovery throws, the error is reported and no device is connected.
            devices = CoreMidiInput.GetDevices();
        }
        catch (Exception ex)
        {
            ReportError($"MIDI device discovery failed: {ex.Message}", ex, "midi.discovery-failed");
            return;
        }

        foreach (var endpoint in devices)
            SupportDiagnostics.Information(
                "midi.endpoint-discovered",
                "MIDI source discovered.",
                new { Kind = "source", endpoint.Id, endpoint.Name, endpoint.UniqueId, endpoint.EntityName, endpoint.DeviceName });
        foreach (var device in devices)
        {
            var mcuPort = Cs18AiMcu.PortFor(device.Name);
            // The CS18 AI channel-extender port is logged and skipped before the enabled check, so
            // it is never connected.
            if (mcuPort == Cs18AiMcuPort.ChannelExtender)
            {
                SupportDiagnostics.Information(
                    "midi.cs18-extender-deferred",
                    "CS18AI EXT 1 secondary bank is detected but not enabled in this release.",
                    new { device.Name });
                continue;
            }
            if (!_externalControls.EnabledFor(device.Name)) continue;
            try
            {
                var profileId = _externalControls.ProfileFor(device.Name);
                var bindings = _externalControls.BindingsFor(device.Name);
                // An experimental Mackie profile with no saved bindings falls back to that
                // profile's default bindings for the device.
                if (bindings.Count == 0 && profileId == "Mackie MCU Transport (Experimental)")
                    bindings = ExternalControlProfiles.Defaults(profileId, device.Name);
                var processor = new ExternalControlProcessor(
                    bindings,
                    _externalControls.DeviceInterpretations?.GetValueOrDefault(device.Name),
                    _externalControls.DeviceContinuousBindings?.GetValueOrDefault(device.Name),
                    profileId,
                    mcuPort == Cs18AiMcuPort.Main,
                    _externalControls.DeviceLaneButtonBindings?.GetValueOrDefault(device.Name),
                    _externalControls.DeviceLaneContinuousBindings?.GetValueOrDefault(device.Name));
                // The broker callback may arrive off the UI thread, so each message is posted to
                // the dispatcher before ProcessMidi touches controls. Each lambda captures its own
                // device's processor.
                var subscription = DesktopMidiCaptureBroker.Subscribe(
                    device.Name,
                    message => Dispatcher.UIThread.Post(() => ProcessMidi(device.Name, processor, message)));
                _midiSubscriptions.Add(subscription);
                _midiProcessors.Add(processor);
                // Only the CS18 main port gets a registered processor, a decoder and an output
                // connection, which is what the startup retry checks for.
                if (mcuPort == Cs18AiMcuPort.Main)
                {
                    _cs18Processors[mcuPort] = processor;
                    _cs18Decoders.TryAdd(mcuPort, new Cs18AiMcuDecoder(mcuPort));
                    ConnectCs18Output(device.Name, mcuPort);
                }
                connected++;
                SupportDiagnostics.Information(
                    "midi.device-connected",
                    "MIDI control surface connected.",
                    new { device = device.Name, profile = profileId });
            }
            catch (Exception ex)
            {
                SupportDiagnostics.Failure(
                    "midi.device-connection-failed",
                    "Could not connect a MIDI control surface.",
                    ex,
                    new { device = device.Name });
                _status.Text = $"MIDI input unavailable: {device.Name}";
            }
        }
        if (connected > 0) _status.Text = $"{(OperatingSystem.IsWindows() ? "Windows MIDI" : "CoreMIDI")} connected: {connected} input(s)";
        SyncCs18Feedback();
    }

    /// <summary>
    /// Retries the full connection up to twice, after 800 ms and then 2000 ms, but only when the
    /// CS18 main device is enabled. Before each wait it stops early if both the main processor and
    /// main output exist.
    /// </summary>
    private async Task RetryCs18StartupConnectionAsync()
    {
        if (!_externalControls.EnabledFor("StudioLive CS18 AI Main")) return;
        foreach (var delayMilliseconds in new[] { 800, 2_000 })
        {
            if (_cs18Processors.ContainsKey(Cs18AiMcuPort.Main) && _cs18Outputs.ContainsKey(Cs18AiMcuPort.Main)) return;
            await Task.Delay(delayMilliseconds);
            ConnectMidi();
        }
    }

    /// <summary>
    /// Stops the feedback timer and clears its pending and cool-down flags before disposing the
    /// outputs, so no queued feedback is left waiting to be sent to a closed output. Every
    /// collection is emptied so ConnectMidi can rebuild from scratch.
    /// </summary>
    private void DisconnectMidi()
    {
        _cs18FeedbackTimer.Stop();
        _cs18FeedbackCoolingDown = false;
        _cs18FeedbackPending = false;
        foreach (var subscription in _midiSubscriptions) subscription.Dispose();
        _midiSubscriptions.Clear();
        foreach (var processor in _midiProcessors) processor.Reset();
        _midiProcessors.Clear();
        foreach (var decoder in _cs18Decoders.Values) decoder.Reset();
        _cs18Decoders.Clear();
        _cs18Processors.Clear();
        foreach (var output in _cs18Outputs.Values) output.Dispose();
        _cs18Outputs.Clear();
    }

    /// <summary>
    /// A lane control may carry both a button target and a continuous target, so both switches run.
    /// A lane index outside the current mixer lanes is ignored.
    /// </summary>
    private void ApplyLaneControl(ExternalLaneControl control, int value, bool relative)
    {
        var lanes = MixerLanes();
        if (control.Lane < 0 || control.Lane >= lanes.Count) return;
        var lane = lanes[control.Lane];
        switch (control.ButtonTarget)
        {
            case LaneButtonControlTarget.Select:
                SelectMixerLane(lane, true);
                break;
            case LaneButtonControlTarget.Mute:
                ToggleLaneMute(lane);
                break;
            case LaneButtonControlTarget.Solo:
                // Soloing a lane also unmutes it, and ApplyStemMix then applies the new solo and
                // mute state.
                lane.Soloed = !lane.Soloed;
                if (lane.Soloed) lane.Muted = false;
                ApplyStemMix();
                break;
        }
        switch (control.ContinuousTarget)
        {
            case LaneContinuousControlTarget.Volume:
                // In relative mode the value is a step added to the current value and clamped to
                // the slider range; in absolute mode the mapper converts the raw controller value.
                lane.Volume.Value = relative ? Math.Clamp(lane.Volume.Value + value, lane.Volume.Minimum, lane.Volume.Maximum) : ContinuousControlMapper.Volume(value);
                break;
            case LaneContinuousControlTarget.Pan:
                // Relative pan steps are scaled by 1/32, so a delta of +4 moves the pan by 0.125
                // before clamping.
                lane.Pan.Value = relative ? Math.Clamp(lane.Pan.Value + value / 32d, lane.Pan.Minimum, lane.Pan.Maximum) : ContinuousControlMapper.Pan(value);
                break;
        }
    }

    /// <summary>
    /// Status 248 (timing clock) and 254 (active sensing) are MIDI system real-time messages, and a
    /// note-on with note 0 and velocity 127 is also treated as noise.
    /// </summary>
    private static bool IsMidiNoise(MidiMessage message) =>
        message.Status == 248 || message.Status == 254 || (message.Status == 144 && message.Data1 == 0 && message.Data2 == 127);

    /// <summary>
    /// Sets each target from an absolute controller value through ContinuousControlMapper; the
    /// selected-lane targets do nothing when no lane is selected.
    /// </summary>
    private void ApplyContinuousControl(ContinuousControlTarget target, int value)
    {
        switch (target)
        {
            case ContinuousControlTarget.Volume:
                _volume.Value = ContinuousControlMapper.Volume(value);
                break;
            case ContinuousControlTarget.MasterPan:
                _masterPan.Value = ContinuousControlMapper.Pan(value);
                break;
            case ContinuousControlTarget.Speed:
                // The speed mapper's result is divided by 100, so a result of 125 sets a speed of
                // 1.25.
                _speed.Value = ContinuousControlMapper.Speed(value) / 100d;
                break;
            case ContinuousControlTarget.Semitone:
                _pitch.Value = ContinuousControlMapper.Semitones(value);
                break;
            case ContinuousControlTarget.Cent:
                _cents.Value = ContinuousControlMapper.Cents(value);
                break;
            case ContinuousControlTarget.Scrub:
                // Scrub maps the controller to a fraction of the track; with a 200000 ms track and
                // a fraction of 0.25, playback seeks to 50000 ms.
                _playback.SeekMilliseconds((long)(_playback.LengthMilliseconds * ContinuousControlMapper.Fraction(value)));
                break;
            case ContinuousControlTarget.ScrubRelative:
                // The relative offset is clamped to [0, length], so scrubbing back from 2000 ms by
                // 5000 ms stops at 0.
                _playback.SeekMilliseconds(Math.Clamp(
                    _playback.PositionMilliseconds + (long)ContinuousControlMapper.RelativeMilliseconds(value),
                    0,
                    _playback.LengthMilliseconds));
                break;
            case ContinuousControlTarget.SelectedLaneVolume:
                if (SelectedMixerLane() is { } volumeLane) volumeLane.Volume.Value = ContinuousControlMapper.Volume(value);
                break;
            case ContinuousControlTarget.SelectedLanePan:
                if (SelectedMixerLane() is { } panLane) panLane.Pan.Value = ContinuousControlMapper.Pan(value);
                break;
        }
    }

    /// <summary>
    /// Each delta unit is one volume step, 1/32 of pan, 0.01 of speed, one semitone or cent, or 100
    /// ms of scrub, and every result is clamped to its control's range.
    /// </summary>
    private void ApplyRelativeContinuousControl(ContinuousControlTarget target, int delta)
    {
        switch (target)
        {
            case ContinuousControlTarget.Volume:
                _volume.Value = Math.Clamp(_volume.Value + delta, _volume.Minimum, _volume.Maximum);
                break;
            case ContinuousControlTarget.MasterPan:
                _masterPan.Value = Math.Clamp(_masterPan.Value + delta / 32d, _masterPan.Minimum, _masterPan.Maximum);
                break;
            case ContinuousControlTarget.Speed:
                _speed.Value = Math.Clamp(_speed.Value + delta / 100d, _speed.Minimum, _speed.Maximum);
                break;
            case ContinuousControlTarget.Semitone:
                _pitch.Value = Math.Clamp(_pitch.Value + delta, _pitch.Minimum, _pitch.Maximum);
                break;
            case ContinuousControlTarget.Cent:
                _cents.Value = Math.Clamp(_cents.Value + delta, _cents.Minimum, _cents.Maximum);
                break;
            case ContinuousControlTarget.Scrub:
            case ContinuousControlTarget.ScrubRelative:
                // Both scrub targets act as relative here; for example a delta of -3 seeks 300 ms
                // back, but never before 0 or past the track length.
                _playback.SeekMilliseconds(Math.Clamp(_playback.PositionMilliseconds + delta * 100L, 0, _playback.LengthMilliseconds));
                break;
            case ContinuousControlTarget.SelectedLaneVolume:
                if (SelectedMixerLane() is { } volumeLane) volumeLane.Volume.Value = Math.Clamp(volumeLane.Volume.Value + delta, volumeLane.Volume.Minimum, volumeLane.Volume.Maximum);
                break;
            case ContinuousControlTarget.SelectedLanePan:
                if (SelectedMixerLane() is { } panLane) panLane.Pan.Value = Math.Clamp(panLane.Pan.Value + delta / 32d, panLane.Pan.Minimum, panLane.Pan.Maximum);
                break;
        }
    }
}
