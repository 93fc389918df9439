/*
 * Manages per-track state in the main window: loading a recorded take and aligning it onto the
 * track waveform, saving and restoring each track's mix, equalizer, speed and loop settings, and
 * the periodic clock refresh that drives the transport display, meters, loop enforcement and
 * end-of-track handling. LoadRecordingTakeCoreAsync reads recording metadata, rebuilds the
 * synchronized file when the metadata cannot be loaded, and sets the lane offset and duration
 * fields that ApplyStemMix consumes. SaveCurrentTrackState and RestoreTrackState share
 * _trackStates, keyed by track path, and the _restoringTrackState and _switchingTracks flags stop
 * saves while controls are being set. RefreshClock polls _playback on each tick and starts
 * HandleTrackEndedAsync once per track end, latched by _trackEndHandled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Licensing;
using Avalonia.Threading;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using MelbeFen.Platform.Mac;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The method compares sourcePath with _loadedTrackPath on entry and again after each await,
    /// because the user can switch tracks during a rebuild. A call for a track that is no longer
    /// loaded returns without touching the recording lane.
    /// </summary>
    private async Task LoadRecordingTakeCoreAsync(string sourcePath)
    {
        if (_recordingControls is null) return;
        if (!FileSystemPathComparer.Instance.Equals(sourcePath, _loadedTrackPath)) return;
        var directory = RecordingStorage.DirectoryForRead(sourcePath, _preferences.StemStoragePath);
        var metadataPath = Path.Combine(directory, "recording.json");
        // On Windows the storage is treated as usable without a check. On other platforms metadata
        // is read only when TrackStorageIdentity finds a recording that matches this directory and
        // source.
        var storageIsUsable = OperatingSystem.IsWindows()
            || TrackStorageIdentity.ReadRecording(directory, sourcePath, readOnly: false) is not null;
        var metadata = storageIsUsable ? RecordingTakeService.Load(metadataPath) : null;
        // The metadata file exists but did not load, so the synchronized audio is rebuilt from it
        // and the metadata is loaded again.
        if (metadata is null && storageIsUsable && File.Exists(metadataPath))
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    var preferredRoot = _preferences.StemStoragePath;
                    // Off Windows the rebuild targets the writable directory from PrepareForWrite,
                    // which is computed on a worker thread, and metadataPath is redirected there
                    // so the reload reads the rebuilt copy.
                    var writableDirectory = await Task.Run(() =>
                        RecordingStorage.PrepareForWrite(sourcePath, preferredRoot));
                    if (!FileSystemPathComparer.Instance.Equals(sourcePath, _loadedTrackPath)) return;
                    metadataPath = Path.Combine(writableDirectory, "recording.json");
                }
                _status.Text = "Rebuilding synchronized recording...";
                if (await RecordingTakeService.RebuildSynchronizedAsync(metadataPath, _playback.FfmpegPath))
                    metadata = RecordingTakeService.Load(metadataPath);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or ArgumentException)
            {
                // Never expose a partially rebuilt destination as the editable take.
                if (FileSystemPathComparer.Instance.Equals(sourcePath, _loadedTrackPath))
                {
                    ReportError("Could not recover this recording. Original files were retained.", exception,
                        "audio.recording-recovery-failed");
                }
            }
        }
        // The rebuild branch may have awaited, so the loaded track is checked once more before the
        // lane is changed.
        if (!FileSystemPathComparer.Instance.Equals(sourcePath, _loadedTrackPath)) return;
        // With no take, the lane is emptied and both timeline fields are zeroed before
        // ApplyStemMix, so the mix sees an empty recording lane.
        if (metadata is null)
        {
            _recordingControls.Waveform.Peaks = [];
            _recordingControls.SourcePath = null;
            _recordingTimelineOffsetMilliseconds = 0;
            _recordingSourceDurationMilliseconds = 0;
            ApplyStemMix();
            return;
        }
        // SynchronizedFile is resolved relative to the directory holding the metadata. After a
        // non-Windows rebuild, that is the writable directory.
        var alignedPath = Path.Combine(Path.GetDirectoryName(metadataPath)!, metadata.SynchronizedFile);
        try
        {
            var takePeaks = _playback.LoadRecording(sourcePath, alignedPath, metadata.SourceStartFrame);
            _recordingControls.Waveform.Peaks = AlignRecordingPeaks(takePeaks, metadata);
            _recordingControls.SourcePath = alignedPath;
            // The offset converts SourceStartFrame from frames at SynchronizedSampleRate into
            // milliseconds. If the rate were 48000, frame 96000 would give an offset of 2000 ms.
            _recordingTimelineOffsetMilliseconds = (long)Math.Round(
                metadata.SourceStartFrame * 1000.0 / RecordingTakeService.SynchronizedSampleRate);
            // Source duration is the captured duration scaled by the capture speed. For example,
            // 10000 ms captured at speed 0.5 covers 5000 ms of the track timeline.
            _recordingSourceDurationMilliseconds = (long)Math.Round(
                metadata.DurationMilliseconds * metadata.CaptureSpeed);
            // The lane's waveform spans the whole track length, so it lines up with the main
            // waveform.
            _recordingControls.Waveform.DurationMilliseconds = _playback.LengthMilliseconds;
            ApplyStemMix();
        }
        catch (Exception exception)
        {
            // A damaged optional lane must not prevent the original song or the
            // normal queue-advancement path from using this file.
            _recordingControls.Waveform.Peaks = Array.Empty<float>();
            _recordingControls.SourcePath = null;
            _recordingTimelineOffsetMilliseconds = 0;
            _recordingSourceDurationMilliseconds = 0;
            // The recording mix is switched off as well as the lane being cleared, so playback no
            // longer uses a take that failed to load.
            _playback.SetRecordingMix(false, default);
            ReportError("Recording lane unavailable; normal playback continues: "
                + exception.Message, exception, "audio.recording-lane-load-failed");
        }
    }

    /// <summary>
    /// The waveform view spans the whole track, but the aligned recording starts
    /// at the captured frame and ends at its captured duration.
    /// </summary>
    private IReadOnlyList<float> AlignRecordingPeaks(IReadOnlyList<float> takePeaks,
        RecordingTakeMetadata metadata)
    {
        // The raw take peaks are returned unaligned when either peak set is empty or the track
        // length is unknown, because then no bucket mapping can be computed.
        var trackPeaks = _playback.WaveformPeaks;
        if (takePeaks.Count == 0 || trackPeaks.Count == 0 || _playback.LengthMilliseconds <= 0)
            return takePeaks;
        // Converts the take to track time the same way as _recordingSourceDurationMilliseconds,
        // but unrounded. Alignment uses the track's bucket count, so both lanes share one
        // horizontal scale.
        var takeTimelineMilliseconds = metadata.DurationMilliseconds
            * metadata.CaptureSpeed;
        return RecordingWaveformAlignment.Align(takePeaks, trackPeaks.Count,
            _playback.LengthMilliseconds, metadata.SourceStartFrame,
            takeTimelineMilliseconds, RecordingTakeService.SynchronizedSampleRate);
    }

    /// <summary>
    /// The theme switch compares "Light" case-insensitively, while the variant choice below
    /// compares it exactly. Both the application-wide and the window variants are set.
    /// </summary>
    private void ApplyTheme(string colorScheme)
    {
        // Passes notify: false, so this update of the switch does not raise a theme change of its
        // own.
        _themeModeSwitch?.SetLight(
            string.Equals(colorScheme, "Light", StringComparison.OrdinalIgnoreCase), notify: false);
        var variant = colorScheme == "Light" ? ThemeVariant.Light : ThemeVariant.Dark;
        // Set the process-wide variant as well as this window's.
        if (Avalonia.Application.Current is { } application)
            application.RequestedThemeVariant = variant;
        RequestedThemeVariant = variant;
        // One brush per variant is parsed and shared by the full and compact waveforms.
        // InvalidateVisual makes both redraw with the new colour.
        var waveformBrush = Brush.Parse(variant == ThemeVariant.Light ? "#5D7185" : "#A9B7C8");
        _waveform.WaveColor = waveformBrush;
        _compactWaveform.WaveColor = waveformBrush;
        _waveform.InvalidateVisual();
        _compactWaveform.InvalidateVisual();
        // The mixer lane selection is restyled so its highlight follows the new theme.
        RefreshSelectedMixerLane(MixerLanes());
    }

    /// <summary>
    /// Returns the validated device configuration. When a calibration exists for the key built from
    /// this configuration and the resolved device ids, its compensation replaces
    /// LatencyCompensationMilliseconds; otherwise the configuration is returned unchanged.
    /// </summary>
    private AudioDeviceConfiguration ResolveAutomaticLatency()
    {
        var configuration = (_preferences.AudioDevices
            ?? new(AudioBackendKind.Wasapi, null, null)).Validate();
        // Use the persisted calibrated figure for the current scope; if it has not
        // been calibrated, retain the operator's configured safety latency.
        if (_preferences.AudioLatencyCalibrations is not { } calibrations)
            return configuration;
        // Refreshing the catalog supplies fallback device ids when the configuration leaves a
        // device unset.
        var catalog = _playback.RefreshAudioDevices();
        // When the source is system playback, capture comes from an output device, so the input
        // candidates are taken from the output list.
        var inputs = configuration.SourceKind == AudioSourceKind.SystemPlayback
            ? catalog.Outputs : catalog.Inputs;
        // An unset device id falls back to the first catalog entry, or to null when the list is
        // empty. The calibration key is then built from these resolved ids.
        var outputDeviceId = configuration.OutputDeviceId ?? catalog.Outputs.FirstOrDefault()?.Id;
        var inputDeviceId = configuration.InputDeviceId ?? inputs.FirstOrDefault()?.Id;
        var key = AudioLatencyCalibrationKey.Create(configuration, outputDeviceId, inputDeviceId);
        return calibrations.TryGetValue(key, out var calibration)
            ? configuration with { LatencyCompensationMilliseconds = calibration.CompensationMilliseconds }
            : configuration;
    }

    /// <summary>
    /// Redraws the recording lane during capture as an array with one bucket per track peak. It
    /// does nothing until live peaks exist and the track length is known.
    /// </summary>
    private void UpdateLiveRecordingWaveform()
    {
        if (_recordingControls is null || _liveRecordingPeaks.Count == 0) return;
        var trackPeaks = _playback.WaveformPeaks;
        if (trackPeaks.Count == 0 || _playback.LengthMilliseconds <= 0) return;
        var buckets = new float[trackPeaks.Count];
        // The start bucket is the capture start converted to milliseconds, then to a fraction of
        // the track, clamped into range. For example, a start at 50000 ms on a 200000 ms track
        // with 1000 buckets gives bucket 250.
        var startBucket = Math.Clamp((int)Math.Round(
            _liveRecordingStartFrame * 1000.0 / RecordingTakeService.SynchronizedSampleRate
            / _playback.LengthMilliseconds * buckets.Length), 0, buckets.Length);
        // A capture that starts at or past the end of the track has no visible bucket to draw
        // into.
        if (startBucket >= buckets.Length) return;
        // Peaks are captured in device source time.  Convert their retained
        // extent through the active speed and copy the full history into a linear,
        // aligned track-coordinate lane rather than restricting its visible width.
        var takeTimelineMilliseconds = _liveRecordingCapturedFrames * 1000.0 / Math.Max(1, _liveRecordingSampleRate)
            * _liveRecordingSpeed;
        // At least one bucket is drawn, and never more than remain after startBucket. A 20000 ms
        // take on a 200000 ms, 1000-bucket track spans 100 buckets.
        var recordingBuckets = Math.Clamp((int)Math.Round(
            takeTimelineMilliseconds / _playback.LengthMilliseconds * buckets.Length),
            1, buckets.Length - startBucket);
        for (var index = 0; index < recordingBuckets; index++)
        {
            // Each bucket takes the live peak at the proportional index, rounded down. With 400
            // peaks over 100 buckets, bucket 10 uses peak 40. The long cast keeps the product from
            // overflowing on long histories.
            var sourceIndex = Math.Min(_liveRecordingPeaks.Count - 1,
                (int)((long)index * _liveRecordingPeaks.Count / recordingBuckets));
            buckets[startBucket + index] = _liveRecordingPeaks[sourceIndex];
        }
        _recordingControls.Waveform.Peaks = buckets;
        _recordingControls.Waveform.DurationMilliseconds = _playback.LengthMilliseconds;
    }

    /// <summary>
    /// If the read location does not exist, the write location from PrepareForWrite is revealed
    /// instead. CreateDirectory makes sure the folder exists, and does nothing if it already does.
    /// </summary>
    private void OpenRecordingFolder()
    {
        if (_loadedTrackPath is null) return;
        var directory = RecordingStorage.DirectoryForRead(_loadedTrackPath, _preferences.StemStoragePath);
        if (!Directory.Exists(directory))
            directory = RecordingStorage.PrepareForWrite(_loadedTrackPath, _preferences.StemStoragePath);
        Directory.CreateDirectory(directory);
        // A false result from the reveal service is reported as an error to the user.
        if (!new MacFileRevealService().Reveal(directory))
            ReportError("Could not reveal the recording folder in Finder.");
    }

    /// <summary>
    /// Refuses while a take is being recorded. Despite the Task return type, all the work runs
    /// synchronously and a completed task is returned.
    /// </summary>
    private Task ClearAudioAsync()
    {
        if (_loadedTrackPath is null || _recordingTake is not null) return Task.CompletedTask;
        try
        {
            // Storage is prepared first, so a recovery failure stops the clear before anything is
            // deleted.
            RecordingStorage.PrepareForWrite(_loadedTrackPath, _preferences.StemStoragePath);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            ReportError("Could not recover the existing recording for clearing. "
                + "Original files were retained.", exception,
                "audio.recording-clear-recovery-failed");
            return Task.CompletedTask;
        }
        var metadataPath = RecordingStorage.MetadataPath(_loadedTrackPath, _preferences.StemStoragePath);
        if (!File.Exists(metadataPath)) return Task.CompletedTask;
        // A revision is captured before the delete, so undo can bring the recording back.
        CaptureRecordingRevision("Before clear audio");
        RecordingTakeService.Delete(metadataPath);
        if (_recordingControls is not null)
        {
            _recordingControls.Waveform.Peaks = Array.Empty<float>();
            _recordingControls.SourcePath = null;
        }
        _recordingTimelineOffsetMilliseconds = 0;
        _recordingSourceDurationMilliseconds = 0;
        // Normalization applied to the removed recording must not become the
        // blank lane's state.
        _recordingNormalizationEnabled = false;
        _recordingNormalizationGain = 1;
        // Turns off the recording mix to match the now empty lane.
        _playback.SetRecordingMix(false, default);
        // Captured after the delete so Redo can re-apply the cleared state.
        CaptureRecordingRevision("Audio cleared");
        _status.Text = "Audio lane cleared";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves only the start or only the end by delta milliseconds and keeps the current
    /// loop-enabled flag. RefreshLoop then updates the displayed loop.
    /// </summary>
    private void NudgeLoop(bool start, int delta)
    {
        if (_playback.LengthMilliseconds <= 0) return;
        var loopStart = start ? _playback.LoopStartMilliseconds + delta : _playback.LoopStartMilliseconds;
        var loopEnd = start ? _playback.LoopEndMilliseconds : _playback.LoopEndMilliseconds + delta;
        _playback.SetLoop(loopStart, loopEnd, _playback.LoopEnabled);
        RefreshLoop();
    }

    /// <summary>
    /// Maps the nudge selector index to milliseconds. Any other index, such as -1 when nothing is
    /// selected, falls back to 100.
    /// </summary>
    private int NudgeMilliseconds => _nudge.SelectedIndex switch
    {
        0 => 10,
        1 => 100,
        2 => 500,
        3 => 1000,
        _ => 100
    };

    /// <summary>
    /// _restoringTrackState stays raised until the finally clause, so SaveCurrentTrackState ignores
    /// calls made while controls are being set, even if an exception is thrown.
    /// </summary>
    private void RestoreTrackState(string path)
    {
        _restoringTrackState = true;
        try
        {
            // A track with no saved entry starts at speed 1, with no pitch or pan offset and the
            // preferred default equalizer.
            var state = _trackStates.TryGetValue(path, out var saved)
                ? saved
                : new DesktopTrackState(0, 0, false, 1, 0, 0,
                    _preferences.DefaultEqualizerEnabled,
                    _preferences.DefaultEqualizerPreset,
                    PresetGains(_preferences.DefaultEqualizerPreset));
            _speed.Value = state.Speed;
            _pitch.Value = state.Semitones;
            _cents.Value = state.Cents;
            _masterPan.Value = state.MasterPan;
            _equalizerEnabled.IsChecked = state.EqualizerEnabled;
            _equalizerPreset.SelectedItem = state.EqualizerPreset;
            // Gains that are missing or not exactly seven values are replaced by seven zero gains.
            var equalizerGains = state.EqualizerGains is { Length: 7 }
                ? state.EqualizerGains : new double[7];
            for (var index = 0; index < equalizerGains.Length; index++)
                _equalizerBands[index].Value = equalizerGains[index];
            _mainNormalizationEnabled = state.NormalizationEnabled;
            _mainNormalizationGain = state.NormalizationGain;
            _stemsEnabled.IsChecked = state.StemsEnabled;
            // Follow-playhead is always switched on, matching the true that SaveCurrentTrackState
            // always stores.
            _followPlayhead.IsChecked = true;
            // A stem mix that is not seven entries long is replaced by seven neutral stems at
            // volume 100, centred, unmuted and unsoloed, with gain 1.
            var restoredStemMix = state.StemMix is { Length: 7 }
                ? state.StemMix
                : Enumerable.Range(0, 7)
                    .Select(_ => new DesktopStemState(100, 0, false, false, false, 1)).ToArray();
            // The loop is bounded by both counts, so a mismatch between stem controls and saved
            // entries cannot index out of range.
            for (var index = 0; index < Math.Min(_stemControls.Count, restoredStemMix.Length); index++)
            {
                _stemControls[index].Volume.Value = restoredStemMix[index].Volume;
                _stemControls[index].Pan.Value = restoredStemMix[index].Pan;
                _stemControls[index].Muted = restoredStemMix[index].Muted;
                _stemControls[index].Soloed = restoredStemMix[index].Solo;
                _stemControls[index].NormalizationEnabled = restoredStemMix[index].NormalizationEnabled;
                _stemControls[index].NormalizationGain = restoredStemMix[index].NormalizationGain;
            }
            if (_recordingControls is not null)
            {
                var restoredRecordingMix = state.RecordingMix ?? new(100, 0, false, false, false, 1);
                _recordingControls.Volume.Value = restoredRecordingMix.Volume;
                _recordingControls.Pan.Value = restoredRecordingMix.Pan;
                _recordingControls.Muted = restoredRecordingMix.Muted;
                _recordingControls.Soloed = restoredRecordingMix.Solo;
                _recordingNormalizationEnabled = restoredRecordingMix.NormalizationEnabled;
                _recordingNormalizationGain = restoredRecordingMix.NormalizationGain;
            }
            // The audio settings are applied only after every control is set, so each Apply call
            // reads the complete restored state. Volume is skipped while the input meter mode is
            // active.
            ApplyStemMix();
            ApplyProcessing();
            if (!_inputMeterMode) ApplyVolume();
            ApplyMasterPan();
            ApplyEqualizer();
            RefreshDisplayedNormalization();
            // A saved loop is restored disabled, and only when PlaybackTimeline accepts it for the
            // current track length; otherwise any existing loop is cleared.
            if (PlaybackTimeline.IsValidLoop(state.LoopStartMilliseconds, state.LoopEndMilliseconds,
                _playback.LengthMilliseconds))
                _playback.SetLoop(state.LoopStartMilliseconds, state.LoopEndMilliseconds, false);
            else
                _playback.ClearLoop();
        }
        finally { _restoringTrackState = false; }
    }

    /// <summary>
    /// Does nothing unless the input meter mode is active. It switches the volume presentation back
    /// to output mode and stops capture.
    /// </summary>
    private void RestoreOutputVolumeAfterSongEditor()
    {
        if (!_inputMeterMode) return;
        ApplyVolumeModePresentation(inputMode: false);
        // The editor was opened from an input-level meter; leave that
        // monitoring mode after the editor closes.
        _playback.StopCapture();
    }

    /// <summary>
    /// All five state classes are removed before one is added, so a button carries exactly one of
    /// them. A new state class must also be added to this removal list.
    /// </summary>
    private static void SetMixerButtonState(Button button, string stateClass)
    {
        // Keep the state as a style class so every control uses one explicit palette.
        button.Classes.Remove("mixerNeutral");
        button.Classes.Remove("mixerMuted");
        button.Classes.Remove("mixerSoloed");
        button.Classes.Remove("mixerLoop");
        button.Classes.Remove("mixerPlay");
        button.Classes.Add(stateClass);
    }

    private void RefreshToggleButtonStates()
    {
        SetMixerButtonState(_stemsEnabled, _stemsEnabled.IsChecked == true ? "mixerPlay" : "mixerNeutral");
        SetMixerButtonState(_followPlayhead, _followPlayhead.IsChecked == true ? "mixerPlay" : "mixerNeutral");
        RefreshStemControlPresentation();
    }

    private void RefreshStemControlPresentation()
    {
        var hasEnabledStems = _stemsEnabled.IsChecked == true;
        var label = hasEnabledStems ? "Stems: On" : "Stems: Off";
        var help = hasEnabledStems ? "Disable stems and use the original track" : "Enable stems for this track";
        _stemsEnabled.Content = label;
        // The stems toggle is visible only when it is enabled and a playlist item is selected.
        _stemsEnabled.IsVisible = _stemsEnabled.IsEnabled && _playlist.SelectedPath is not null;
        ToolTip.SetTip(_stemsEnabled, help);
        AutomationProperties.SetName(_stemsEnabled, label);
        AutomationProperties.SetHelpText(_stemsEnabled, help);
        if (_openStemsFolderButton is not null)
            _openStemsFolderButton.IsVisible = _openStemsFolderButton.IsEnabled;
    }

    private void SaveCurrentTrackState(bool persist = true)
    {
        // Skipped during a restore or track switch, and when no track is loaded, so values that
        // are only partly applied are not stored under a track's path.
        if (_restoringTrackState || _switchingTracks || _loadedTrackPath is null) return;
        // Starts from the existing entry, so fields that are not listed below keep their saved
        // values.
        var state = _trackStates.GetValueOrDefault(_loadedTrackPath)
            ?? new DesktopTrackState(0, 0, false, 1, 0, 0, false, "Flat", null);
        // Zoom and view start are always stored as 1 and 0, and FollowPlayhead as true.
        // RecordingMix is null when there are no recording controls.
        _trackStates[_loadedTrackPath] = state with
        {
            LoopStartMilliseconds = _playback.LoopStartMilliseconds,
            LoopEndMilliseconds = _playback.LoopEndMilliseconds,
            LoopEnabled = _playback.LoopEnabled,
            Speed = _speed.Value,
            Semitones = (int)_pitch.Value,
            Cents = (int)_cents.Value,
            MasterPan = _masterPan.Value,
            StemsEnabled = _stemsEnabled.IsChecked == true,
            EqualizerEnabled = _equalizerEnabled.IsChecked == true,
            EqualizerPreset = _equalizerPreset.SelectedItem?.ToString() ?? "Flat",
            EqualizerGains = _equalizerBands.Select(band => band.Value).ToArray(),
            NormalizationEnabled = _mainNormalizationEnabled,
            NormalizationGain = _mainNormalizationGain,
            FollowPlayhead = true,
            WaveformZoom = 1,
            WaveformViewStartMilliseconds = 0,
            StemMix = _stemControls.Select(stem => new DesktopStemState(
                stem.Volume.Value, stem.Pan.Value, stem.Muted, stem.Soloed,
                stem.NormalizationEnabled, stem.NormalizationGain)).ToArray(),
            RecordingMix = _recordingControls is null ? null : new(
                _recordingControls.Volume.Value, _recordingControls.Pan.Value,
                _recordingControls.Muted, _recordingControls.Soloed,
                _recordingNormalizationEnabled, _recordingNormalizationGain)
        };
        if (persist) SaveSession();
    }

    /// <summary>
    /// Coalesce ordinary edits into one timer-based save.
    /// </summary>
    private void QueueCurrentTrackStateSave()
    {
        // The in-memory state is updated at once. Stop followed by Start restarts the timer
        // interval, so each edit in a burst pushes the timer's deadline back.
        SaveCurrentTrackState(persist: false);
        _trackStateSaveTimer.Stop();
        _trackStateSaveTimer.Start();
    }

    private async Task ShowOutputUnavailableNoticeAsync(string message)
    {
        // The flag allows only one notice at a time and is cleared in finally when the dialog
        // closes. Nothing is shown while the window is hidden.
        if (!IsVisible || _outputUnavailableNoticeVisible) return;
        _outputUnavailableNoticeVisible = true;
        try
        {
            await ParityDialogs.ShowNotice(this, "Audio output unavailable", message);
        }
        finally { _outputUnavailableNoticeVisible = false; }
    }

    private void RefreshClock()
    {
        RefreshAuthorizationNotice();
        var playbackError = _playback.PlaybackError;
        // A playback error is reported only when it changes, so a lasting error does not reopen
        // the notice on every tick. The status is reset only if it still shows the old error.
        if (playbackError != _lastPlaybackError)
        {
            if (playbackError is not null)
            {
                ReportError(playbackError, eventName: "audio.output-unavailable");
                _ = ShowOutputUnavailableNoticeAsync(playbackError);
            }
            else if (_status.Text == _lastPlaybackError)
                _status.Text = "Audio output ready.";
            _lastPlaybackError = playbackError;
        }
        // A loop take stops 25 ms before the loop end. The end is cleared first, so later ticks do
        // not call StopRecordingAsync again while it runs.
        if (_recordingTake is not null && _recordingLoopEndMilliseconds is { } liveLoopEnd
            && _playback.PositionMilliseconds >= liveLoopEnd - 25)
        {
            _recordingLoopEndMilliseconds = null;
            _ = StopRecordingAsync("Loop take saved");
        }
        _playback.EnforceLoop();
        var underruns = _playback.BufferedUnderrunCount;
        // Only the increase since the last log is reported, along with the device and processing
        // settings current at that tick.
        if (underruns > _lastLoggedUnderrunCount)
        {
            var newUnderruns = underruns - _lastLoggedUnderrunCount;
            _lastLoggedUnderrunCount = underruns;
            var currentConfiguration = (_preferences.AudioDevices
                ?? new(AudioBackendKind.Wasapi, null, null)).Validate();
            SupportDiagnostics.Warning("audio.buffer-underrun",
                $"Playback producer buffer underrun count increased by {newUnderruns}.",
                new
                {
                    underrunCount = underruns,
                    backend = currentConfiguration.Backend,
                    asioDriver = currentConfiguration.AsioDriverName,
                    bufferMilliseconds = currentConfiguration.BufferMilliseconds,
                    bufferFrames = currentConfiguration.BufferFrames,
                    speed = _speed.Value,
                    pitch = _pitch.Value,
                    cents = _cents.Value,
                    stems = _stemsEnabled.IsChecked == true
                });
        }

        // End of track means the engine reports it has ended and the position is within 50 ms of
        // the length.
        var ended = _playback.HasEnded
            && _playback.LengthMilliseconds > 0
            && _playback.PositionMilliseconds >= _playback.LengthMilliseconds - 50;
        // End actions run only when looping is off and playback was playing on the previous tick.
        // _trackEndHandled blocks repeats until a tick sees the track not ended.
        if (!_playback.LoopEnabled && ended && _playbackWasPlaying)
        {
            if (_recordingTake is not null)
                _ = StopRecordingAsync("Partial recording saved at end of song");
            if (!_trackEndHandled)
                _ = HandleTrackEndedAsync();
        }
        else if (!ended)
            _trackEndHandled = false;
        // Stored for the next tick's end check and for the transport buttons below.
        _playbackWasPlaying = _playback.State == AudioOutputState.Playing;
        if (_transportPlayButton is { } largeTransportButton)
        {
            SetMixerButtonState(largeTransportButton,
                _playbackWasPlaying ? "mixerPlay" : "mixerNeutral");
            largeTransportButton.Content = new TransportSymbol(
                _playbackWasPlaying ? TransportSymbolKind.Pause : TransportSymbolKind.Play);
            ToolTip.SetTip(largeTransportButton, _playbackWasPlaying ? "Pause" : "Play");
        }
        if (_compactTransportPlayButton is { } compactTransportButton)
        {
            SetMixerButtonState(compactTransportButton,
                _playbackWasPlaying ? "mixerPlay" : "mixerNeutral");
            compactTransportButton.Content = new TransportSymbol(
                _playbackWasPlaying ? TransportSymbolKind.Pause : TransportSymbolKind.Play);
            ToolTip.SetTip(compactTransportButton,
                _playbackWasPlaying ? "Pause" : "Play");
        }
        var position = _playback.PositionMilliseconds;
        // The flag is raised only while the slider value is written, and the value is capped at
        // the slider's Maximum.
        _updatingPosition = true;
        _position.Value = Math.Min(_position.Maximum, position);
        _updatingPosition = false;
        _waveform.PositionMilliseconds = position;
        _compactWaveform.PositionMilliseconds = position;
        foreach (var stem in _stemControls)
        {
            stem.Waveform.PositionMilliseconds = position;
            stem.Waveform.DurationMilliseconds = _playback.LengthMilliseconds;
        }
        if (_recordingControls is not null)
        {
            _recordingControls.Waveform.PositionMilliseconds = position;
            _recordingControls.Waveform.DurationMilliseconds = _playback.LengthMilliseconds;
        }
        if (_followPlayhead.IsChecked == true) _waveform.EnsureVisible(position);
        _currentClock.Text = FormatPrecise(position);
        _totalClock.Text = FormatPrecise(_playback.LengthMilliseconds);
        _compactCurrentClock.Text = _currentClock.Text;
        _compactTotalClock.Text = _totalClock.Text;
        _compactStatus.Text = _status.Text;
        var (left, right) = _inputMeterMode ? _playback.InputPeaks : _playback.OutputPeaks;
        // Each meter keeps the larger of the new peak and 72% of its previous value. A peak of 0.8
        // followed by silence decays to 0.576 and then to about 0.415.
        _meterLeft = Math.Max(left, _meterLeft * 0.72f);
        _meterRight = Math.Max(right, _meterRight * 0.72f);
        _stereoMeter.SetLevels(_meterLeft, _meterRight);
        _clock.Text = FormatPrecise(position) + " / " + FormatPrecise(_playback.LengthMilliseconds);
    }

    /// <summary>
    /// Both flags are set before any await, so ticks that arrive during playback start cannot
    /// trigger end handling again.
    /// </summary>
    private async Task HandleTrackEndedAsync()
    {
        _trackEndHandled = true;
        _playbackWasPlaying = false;
        // While playback is restricted by authorization, only the restriction message is shown and
        // the end behaviour is skipped.
        if (_playback.IsAuthorizationRestricted)
        {
            _status.Text = _playback.AuthorizationMessage;
            return;
        }
        switch (_preferences.EndBehavior)
        {
            case TrackEndBehavior.Replay:
                _playback.SeekMilliseconds(0);
                if (await TryStartPlaybackAsync())
                    _status.Text = "Replaying track";
                break;
            case TrackEndBehavior.PlayNextInPlaylist:
                // SelectNextAfter returns null when the loaded track is the last one in the
                // playlist.
                if (_playlist.SelectNextAfter(_loadedTrackPath) is null)
                    _status.Text = "End of playlist";
                else
                {
                    // Persist the completed track's state before opening the next one.
                    SaveCurrentTrackState();
                    RefreshPlaylist();
                    SaveSession();
                    OpenSelectedTrack();
                    // The latch is set again after OpenSelectedTrack and before playback starts.
                    _trackEndHandled = true;
                    if (await TryStartPlaybackAsync())
                        _status.Text = "Playing next track";
                }
                break;
            case TrackEndBehavior.Stop:
                _status.Text = "Playback complete";
                break;
        }
    }

    internal void RefreshAuthorizationNotice(LicenseValidationResult? status = null)
    {
        if (status is not null)
        {
            // The renewal notice is recomputed only when a status is passed in; otherwise the
            // previous value is kept. It is shown for a valid commercial license whose offline
            // grace ends within 14 days or has already ended. Ten days left shows the message;
            // twenty days clears it.
            _commercialRenewalNotice = status.IsValid && status.License?.Channel == "commercial" &&
                status.OfflineGraceEnds is { } grace && grace - DateTimeOffset.UtcNow <= TimeSpan.FromDays(14)
                    ? status.Message : null;
        }
        // When both apply, the authorization restriction message takes priority over the renewal
        // notice.
        _authorizationNotice.IsVisible = _playback.IsAuthorizationRestricted || _commercialRenewalNotice is not null;
        if (_authorizationNotice.IsVisible)
            _authorizationNotice.Text = _playback.IsAuthorizationRestricted
                ? _playback.AuthorizationMessage! : _commercialRenewalNotice!;
    }
}
