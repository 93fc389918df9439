/*
 * Drives the mixer side of the main window: the shared volume slider (master output or input
 * trim), master pan, equalizer and presets, per-lane peak normalization, and loading or creating
 * the six cached stems. _stemControls holds Main at index 0 and six stems at indexes 1 to 6, so a
 * lane's engine stem index is its list index minus one. Long steps run through await or Task.Run,
 * and each captures the track path (and the lane or recording source) first, then discards its
 * result if that state changed meanwhile. The flags _switchingVolumeMode,
 * _syncingNormalizationControl and _applyingMultitrackPreset are raised while this code sets
 * controls itself. _normalizationInProgress and _stemCreationCancellation each keep a second
 * normalization or stem creation from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Pro.Features;
using MelbeFen.Core;
using MelbeFen.Platform;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Flips the slider between output and input mode. It does nothing while an input meter start
    /// is still pending. Leaving input mode stops capture only when no recording take exists, so an
    /// active recording keeps its capture running.
    /// </summary>
    private async Task ToggleVolumeModeAsync()
    {
        if (_startingInputMeter) return;
        ApplyVolumeModePresentation(!_inputMeterMode);
        if (_inputMeterMode)
            await StartInputMeterAsync();
        else if (_recordingTake is null)
            _playback.StopCapture();
    }

    /// <summary>
    /// Retargets the one _volume slider. In input mode it shows a trim of -24 to +24 dB that resets
    /// to 0; in output mode it shows 0 to 100 that resets to 100. The finally block clears
    /// _switchingVolumeMode even if a step throws.
    /// </summary>
    private void ApplyVolumeModePresentation(bool inputMode)
    {
        _inputMeterMode = inputMode;
        _switchingVolumeMode = true;
        try
        {
            _volumeMode.Content = _inputMeterMode ? "Input" : "Output";
            _mute.IsEnabled = !_inputMeterMode;
            if (_inputMeterMode)
            {
                // A null AudioDevices falls back to a default configuration, so the trim always
                // comes from a validated value.
                var devices = (_preferences.AudioDevices ?? new AudioDeviceConfiguration()).Validate();
                _volume.Minimum = -24;
                _volume.Maximum = 24;
                _volume.ResetValue = 0;
                _volume.Value = devices.InputTrimDecibels;
                // The format gives an explicit sign, so +3 shows as "+3 dB", -5 as "-5 dB" and 0
                // as "0 dB".
                _volumeDisplay.Text = $"{devices.InputTrimDecibels:+0;-0;0} dB";
                ToolTip.SetTip(_volume, "Software input trim. Lower the interface preamp itself if its signal clips before CytaZa.");
            }
            else
            {
                _volume.Minimum = 0;
                _volume.Maximum = 100;
                _volume.ResetValue = 100;
                _volume.Value = _preferences.MasterVolume;
                ToolTip.SetTip(_volume, "Master output volume");
                ApplyVolume();
            }
        }
        finally { _switchingVolumeMode = false; }
    }

    /// <summary>
    /// Returns early if a start is already pending, the slider has left input mode, or capture is
    /// already running, for example for a recording.
    /// </summary>
    private async Task StartInputMeterAsync()
    {
        if (_startingInputMeter || !_inputMeterMode || _playback.IsCapturing) return;
        // The flag is cleared in the outer finally on success or failure, so ToggleVolumeModeAsync
        // can act again afterwards.
        _startingInputMeter = true;
        try
        {
            await _playback.StartInputMeterReadyAsync();
            _status.Text = "Input meter active • monitoring off";
        }
        catch (Exception exception)
        {
            // On failure the slider goes back to the output range and master volume and mute is
            // re-enabled. Only then is the error reported, so the UI never stays in input mode
            // without a running meter.
            _inputMeterMode = false;
            _switchingVolumeMode = true;
            try
            {
                _volumeMode.Content = "Output";
                _mute.IsEnabled = true;
                _volume.Minimum = 0;
                _volume.Maximum = 100;
                _volume.ResetValue = 100;
                _volume.Value = _preferences.MasterVolume;
                ApplyVolume();
            }
            finally { _switchingVolumeMode = false; }
            ReportError("Could not start input meter: " + exception.Message, exception, "audio.input-meter-start-failed");
        }
        finally { _startingInputMeter = false; }
    }

    /// <summary>
    /// Clamps the slider value to ±24 dB, applies it to the engine and the label, and then saves it
    /// to preferences.
    /// </summary>
    private void ApplyInputTrim()
    {
        var trim = Math.Clamp(_volume.Value, -24, 24);
        _playback.SetInputTrim(trim);
        _volumeDisplay.Text = $"{trim:+0;-0;0} dB";
        // Builds new preference records with with-expressions. _preferences is replaced only after
        // Save succeeds. If the save fails, the engine keeps the new trim while the stored and
        // in-memory preferences keep the old one.
        var devices = (_preferences.AudioDevices ?? new AudioDeviceConfiguration()) with { InputTrimDecibels = trim };
        var preferences = _preferences with { AudioDevices = devices };
        try
        {
            _preferencesStore.Save(preferences);
            _preferences = preferences;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { ReportError("Could not save input trim.", null, "ui.warning"); }
    }

    private void ApplyMasterPan()
    {
        // The history revision is captured before the pan changes, so undo returns to the previous
        // pan.
        CaptureHistoryRevision("Master pan change");
        _playback.SetMasterPan(_masterPan.Value);
        // Values within ±0.01 show as "C". For example, -0.35 shows "L 35" and 0.8 shows "R 80".
        _masterPanDisplay.Text = _masterPan.Value < -0.01
            ? "L " + Math.Abs(_masterPan.Value * 100).ToString("0")
            : _masterPan.Value > 0.01 ? "R " + (_masterPan.Value * 100).ToString("0") : "C";
        QueueCurrentTrackStateSave();
    }

    /// <summary>
    /// Puts the chosen lane's peaks in the main waveform. A lane with no peaks is ignored so the
    /// current view stays.
    /// </summary>
    private void ShowStemInMainWaveform(StemControls stem)
    {
        if (stem.Waveform.Peaks.Count == 0) return;
        _waveform.Peaks = stem.Waveform.Peaks;
        _displayedLaneName = stem.Name;
        // The export source is chosen by lane name. Main needs only its file. Audio also needs the
        // track path, the recording's timeline offset and its source duration. Any other name is
        // treated as a stem. A lane without a SourcePath cannot be exported.
        _detailWaveformExportSource = stem.SourcePath is null ? null :
            stem.Name == "Main" ? DetailWaveformExportSource.ForMain(stem.SourcePath) :
            stem.Name == "Audio" ? DetailWaveformExportSource.ForAudio(
                _loadedTrackPath, stem.SourcePath, _recordingTimelineOffsetMilliseconds,
                _recordingSourceDurationMilliseconds) :
            DetailWaveformExportSource.ForStem(_loadedTrackPath, stem.Name, stem.SourcePath);
        _waveform.DurationMilliseconds = _playback.LengthMilliseconds;
        var name = _loadedTrackPath is null ? "No track loaded" : Path.GetFileName(_loadedTrackPath);
        // Stem lanes append their name to the file name, for example "song.wav — Bass"; Main shows
        // the file name alone.
        _track.Text = stem.Name == "Main" ? name : name + " — " + stem.Name;
        // The normalization checkbox and waveform gain follow the newly displayed lane, since each
        // lane keeps its own normalization state.
        RefreshDisplayedNormalization();
        _status.Text = "Showing " + stem.Name + " waveform";
        UpdateLoopExportAvailability();
    }

    private void ApplyEqualizer()
    {
        // Gain labels use the same index as the bands, so _equalizerGainDisplays must be at least
        // as long as _equalizerBands.
        for (var index = 0; index < _equalizerBands.Length; index++)
            _equalizerGainDisplays[index].Text = _equalizerBands[index].Value.ToString("+0;-0;0");
        // The engine receives the enabled flag and every band value in band order. The values are
        // sent even when the equalizer is unchecked.
        _playback.SetEqualizer(_equalizerEnabled.IsChecked == true,
            _equalizerBands.Select(band => band.Value).ToArray());
        QueueCurrentTrackStateSave();
    }

    /// <summary>
    /// Only sets the band slider values. The loop runs over the preset's seven gains, so at least
    /// seven bands must exist.
    /// </summary>
    private void ApplyPreset(string preset)
    {
        var gains = PresetGains(preset);
        for (var index = 0; index < gains.Length; index++) _equalizerBands[index].Value = gains[index];
    }

    /// <summary>
    /// Each preset gives seven band gains from the lowest band to the highest. An unknown name
    /// returns seven zeros, which is a flat curve.
    /// </summary>
    private static double[] PresetGains(string preset) => preset switch
    {
        "Guitar Focus" => [-2, -1, 1, 3, 2, 1, -1],
        "Vocal Reduce" => [1, 0, -2, -4, -4, -1, 1],
        "Bass Focus" => [6, 4, 2, 0, -1, -2, -2],
        "Treble Focus" => [-2, -2, -1, 0, 2, 4, 6],
        _ => new double[7]
    };

    /// <summary>
    /// Handles the normalize checkbox for whichever lane is displayed. It returns while track state
    /// is being restored, while the checkbox is being set by code, or while another normalization
    /// runs.
    /// </summary>
    private async Task ApplyNormalizationAsync()
    {
        if (_restoringTrackState || _syncingNormalizationControl || _normalizationInProgress) return;
        var requestedEnabled = _normalize.IsChecked == true;

        // The Audio (recording) lane has its own gain fields and stale-result check, so it is
        // handed off before the Pro and capability checks below.
        if (_displayedLaneName == "Audio")
        {
            if (requestedEnabled)
                await NormalizeRecordingAsync();
            else
                ResetRecordingNormalization();
            return;
        }

        // Pro authorization is needed only to enable, not to remove. A refused check resyncs the
        // checkbox to the lane's real state.
        if (requestedEnabled && !RequireProAuthorization())
        {
            RefreshDisplayedNormalization();
            return;
        }

        if (requestedEnabled && !CanNormalizeDisplayedAudio)
        {
            SetNormalizationControl(DisplayedNormalization().Enabled);
            return;
        }

        // The track and lane are captured before any await. Results that arrive after either
        // changes are dropped, so a gain is never applied to a different lane or track.
        var trackAtStart = _loadedTrackPath;
        var laneAtStart = _displayedLaneName;
        _normalizationInProgress = true;
        UpdateNormalizationAvailability();
        try
        {
            // Index 0 is Main, so only indexes above 0 are stems. A name not found (-1) falls
            // through to the Main branches below.
            var stemIndex = _stemControls.FindIndex(stem => stem.Name == _displayedLaneName);
            if (stemIndex > 0)
            {
                var stem = _stemControls[stemIndex];
                if (!requestedEnabled)
                {
                    stem.NormalizationEnabled = false;
                    stem.NormalizationGain = 1;
                    ApplyStemMix();
                    _status.Text = stem.Name + " peak normalization removed";
                    RefreshDisplayedNormalization();
                }
                else
                {
                    try
                    {
                        _status.Text = "Analyzing " + stem.Name + " peak...";
                        // Peak analysis runs off the UI thread. Lane 3 maps to engine stem 2.
                        var gain = await Task.Run(() => _playback.CalculateStemPeakNormalizationGain(stemIndex - 1));
                        // Also checks that the lane object is still in the list, since the stem
                        // lanes may have been rebuilt during the analysis.
                        if (trackAtStart != _loadedTrackPath || laneAtStart != _displayedLaneName ||
                            !_stemControls.Contains(stem))
                            return;
                        stem.NormalizationGain = gain;
                        stem.NormalizationEnabled = true;
                        ApplyStemMix();
                        _status.Text = stem.Name + " peak normalization enabled (" +
                            stem.NormalizationGain.ToString("0.###") + "×)";
                        RefreshDisplayedNormalization();
                    }
                    catch (Exception exception)
                    {
                        if (trackAtStart != _loadedTrackPath || laneAtStart != _displayedLaneName ||
                            !_stemControls.Contains(stem))
                            return;
                        // A failed analysis unchecks the box before the error is reported.
                        SetNormalizationControl(false);
                        ReportError("Could not normalize " + stem.Name + ": " + exception.Message,
                            exception, "audio.stem-normalize-failed");
                    }
                }
            }
            else if (!requestedEnabled)
            {
                _mainNormalizationEnabled = false;
                _mainNormalizationGain = 1;
                ApplyStemMix();
                _status.Text = "Main peak normalization removed";
                RefreshDisplayedNormalization();
            }
            else
            {
                try
                {
                    _status.Text = "Analyzing Main peak...";
                    var gain = await Task.Run(() => _playback.CalculatePeakNormalizationGain());
                    if (trackAtStart != _loadedTrackPath || laneAtStart != _displayedLaneName) return;
                    _mainNormalizationGain = gain;
                    _mainNormalizationEnabled = true;
                    ApplyStemMix();
                    _status.Text = "Main peak normalization enabled (" +
                        _mainNormalizationGain.ToString("0.###") + "×)";
                    RefreshDisplayedNormalization();
                }
                catch (Exception exception)
                {
                    if (trackAtStart != _loadedTrackPath || laneAtStart != _displayedLaneName) return;
                    SetNormalizationControl(false);
                    ReportError("Could not normalize track: " + exception.Message, exception,
                        "audio.track-normalize-failed");
                }
            }
        }
        finally
        {
            // Runs on every path, including the stale-result returns, so the busy flag never
            // sticks and the checkbox ends matching the stored state.
            _normalizationInProgress = false;
            RefreshDisplayedNormalization();
        }
    }

    /// <summary>
    /// Returns early, resyncing the checkbox, if work is already running, there is no recording
    /// audio, or normalization is already on.
    /// </summary>
    private async Task NormalizeRecordingAsync()
    {
        if (_normalizationInProgress || !RecordingAudioAvailable || _recordingNormalizationEnabled)
        {
            RefreshDisplayedNormalization();
            return;
        }
        if (!RequireProAuthorization())
        {
            RefreshDisplayedNormalization();
            return;
        }

        var trackAtStart = _loadedTrackPath;
        // The recording's source path is the stale-result key here, so replacing the recording
        // during analysis discards the gain.
        var sourceAtStart = _recordingControls?.SourcePath;
        _normalizationInProgress = true;
        UpdateNormalizationAvailability();
        try
        {
            _status.Text = "Analyzing Audio lane peak...";
            var gain = await Task.Run(() => _playback.CalculateRecordingPeakNormalizationGain());
            if (trackAtStart != _loadedTrackPath || sourceAtStart != _recordingControls?.SourcePath) return;
            _recordingNormalizationGain = gain;
            _recordingNormalizationEnabled = true;
            ApplyStemMix();
            RefreshDisplayedNormalization();
            _status.Text = "Audio peak normalization enabled (" +
                _recordingNormalizationGain.ToString("0.###") + "×)";
        }
        catch (Exception exception)
        {
            // Unlike the other lanes, failure does not uncheck the box here; the finally refresh
            // resets it from the still-disabled state.
            if (trackAtStart != _loadedTrackPath || sourceAtStart != _recordingControls?.SourcePath) return;
            ReportError("Could not normalize Audio lane: " + exception.Message, exception,
                "audio.recording-normalize-failed");
        }
        finally
        {
            _normalizationInProgress = false;
            RefreshDisplayedNormalization();
        }
    }

    /// <summary>
    /// Does nothing while an analysis runs or when nothing is applied. Otherwise it restores unity
    /// gain (1) and remixes.
    /// </summary>
    private void ResetRecordingNormalization()
    {
        if (_normalizationInProgress || !_recordingNormalizationEnabled) return;
        _recordingNormalizationEnabled = false;
        _recordingNormalizationGain = 1;
        ApplyStemMix();
        RefreshDisplayedNormalization();
        _status.Text = "Audio peak normalization removed";
    }

    /// <summary>
    /// Syncs the checkbox and waveform scaling to the displayed lane. A disabled lane draws at gain
    /// 1, so the waveform is unscaled.
    /// </summary>
    private void RefreshDisplayedNormalization()
    {
        var display = DisplayedNormalization();
        SetNormalizationControl(display.Enabled);
        _waveform.AmplitudeGain = display.Enabled ? display.Gain : 1;
        UpdateNormalizationAvailability();
    }

    /// <summary>
    /// Returns the stored state for Main, Audio or a stem found by name. An unknown lane name gives
    /// (false, 1).
    /// </summary>
    private (bool Enabled, double Gain) DisplayedNormalization()
    {
        switch (_displayedLaneName)
        {
            case "Main":
                return (_mainNormalizationEnabled, _mainNormalizationGain);
            case "Audio":
                return (_recordingNormalizationEnabled, _recordingNormalizationGain);
            default:
                var stem = _stemControls.FirstOrDefault(item => item.Name == _displayedLaneName);
                return stem is null ? (false, 1) : (stem.NormalizationEnabled, stem.NormalizationGain);
        }
    }

    private void SetNormalizationControl(bool enabled)
    {
        // While this flag is set, ApplyNormalizationAsync ignores the checkbox change this
        // assignment may trigger.
        _syncingNormalizationControl = true;
        _normalize.IsChecked = enabled;
        _syncingNormalizationControl = false;
    }

    /// <summary>
    /// Records the stem folder and its files. A null list becomes empty. The open button is enabled
    /// only when a folder is set and it holds exactly six files.
    /// </summary>
    private void SetStemFolder(string? directory, IReadOnlyList<string>? files = null)
    {
        _stemFolder = directory;
        _stemFolderFiles = files?.ToArray() ?? [];
        if (_openStemsFolderButton is not null)
            _openStemsFolderButton.IsEnabled = directory is not null && _stemFolderFiles.Count == 6;
        if (_selectCachedStemsButton is not null)
            // A complete cache directory may contain another track's files until
            // that track is reopened; never disclose them as this track's copies.
            _selectCachedStemsButton.IsEnabled = _loadedTrackPath is not null && directory is null;
        RefreshStemControlPresentation();
    }

    /// <summary>
    /// Returns true only for exactly six files that each pass the ordinary-path check, exist and
    /// are non-empty. All stops at the first failure, and IO or access errors give false.
    /// </summary>
    private bool StemFolderFilesExist()
    {
        try
        {
            return _stemFolderFiles.Count == 6
                && _stemFolderFiles.All(path =>
                {
                    PrivateOwnedStorage.RequireOrdinaryPath(path);
                    return File.Exists(path) && new FileInfo(path).Length > 0;
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the files on disk again before opening. If they are gone, the folder state is cleared
    /// so the button is disabled, and a warning is shown.
    /// </summary>
    private async Task OpenStemsFolderAsync()
    {
        var directory = _stemFolder;
        if (directory is null || !StemFolderFilesExist())
        {
            SetStemFolder(null);
            ReportError("No complete cached stems are available for this track.", null, "ui.warning");
            return;
        }
        try
        {
            // An injected opener is used when present; otherwise the platform shell opens the
            // folder. A false result becomes a warning.
            if (!await (_stemFolderOpener?.Invoke(directory) ?? OpenStemFolderInShellAsync(directory)))
                ReportError("Could not open the stems folder.", null, "ui.warning");
        }
        catch (Exception exception)
        {
            ReportError("Could not open the stems folder.", exception, "stems.folder-open-failed");
        }
    }

    /// <summary>
    /// Runs /usr/bin/open with no shell. ArgumentList passes each argument on its own, so spaces in
    /// the full path need no quoting.
    /// </summary>
    internal static ProcessStartInfo MacStemFolderOpenInfo(string directory) => new("/usr/bin/open")
    {
        UseShellExecute = false,
        ArgumentList = { "-a", "Finder", Path.GetFullPath(directory) }
    };

    private async Task<bool> OpenStemFolderInShellAsync(string directory)
    {
        // Other systems go through the Avalonia launcher, which returns its own success flag.
        if (!OperatingSystem.IsMacOS())
            return await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(directory));
        using var process = Process.Start(MacStemFolderOpenInfo(directory));
        if (process is null) return false;
        // Waits up to ten seconds. On expiry, WaitAsync throws TimeoutException, which
        // OpenStemsFolderAsync reports as a failure.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return process.ExitCode == 0;
    }

    private Task LoadCachedStemsAsync(string path, bool activateAfterCreation = false) =>
        RunStorageLoadAsync(() => LoadCachedStemsCoreAsync(path, activateAfterCreation));

    /// <summary>
    /// _storageLoadGate guards only the _storageLoads list. The gate is held while start runs its
    /// synchronous part and the task is registered, not during the await, so several loads can run
    /// at once.
    /// </summary>
    private async Task RunStorageLoadAsync(Func<Task> start)
    {
        await _storageLoadGate.WaitAsync();
        Task pending;
        try
        {
            pending = start();
            _storageLoads.Add(pending);
        }
        finally
        {
            _storageLoadGate.Release();
        }

        try { await pending; }
        finally
        {
            // The task is taken off the list even when it fails. Its exception then propagates to
            // the caller.
            await _storageLoadGate.WaitAsync();
            try { _storageLoads.Remove(pending); }
            finally { _storageLoadGate.Release(); }
        }
    }

    /// <summary>
    /// Needs the engine to allow a Pro operation, unless it is called after stem creation, and
    /// needs path to still be the loaded track.
    /// </summary>
    private async Task LoadCachedStemsCoreAsync(string path, bool activateAfterCreation = false)
    {
        if (!activateAfterCreation && !_playback.CanBeginProOperation) return;
        if (!FileSystemPathComparer.Instance.Equals(path, _loadedTrackPath)) return;
        var directory = StemStorage.DirectoryForRead(path, _preferences.StemStoragePath);
        var stemSet = StemCacheSets.Discover(directory);
        // The folder state is cleared before loading, so the open button cannot point at an
        // earlier directory while the load runs.
        SetStemFolder(null);
        // With no cached set, the stems toggle is disabled and stem lanes 1 to 6 lose their peaks
        // and sources. Main keeps its own.
        if (stemSet is null)
        {
            _stemsEnabled.IsChecked = false;
            _stemsEnabled.IsEnabled = false;
            _stemStatus.Text = "No cached stems";
            foreach (var stem in _stemControls.Skip(1))
                stem.Waveform.Peaks = [];
            foreach (var stem in _stemControls.Skip(1))
                stem.SourcePath = null;
            UpdateLoopExportAvailability();
            return;
        }

        try
        {
            _stemStatus.Text = "Loading cached stems...";
            var loaded = await Task.Run(() => _playback.LoadCachedStems(path, directory));
            // A track switched during the load makes the result stale, so nothing is applied.
            if (!FileSystemPathComparer.Instance.Equals(path, _loadedTrackPath)) return;
            // Only a full set of six stems enables the toggle, the folder and the ready status.
            _stemsEnabled.IsEnabled = loaded.Count == 6;
            if (loaded.Count == 6)
            {
                var mainPath = _playback.StemSourcePath(0);
                if (mainPath is not null)
                    SetStemFolder(
                        Path.GetDirectoryName(mainPath),
                        Enumerable.Range(0, 6).Select(_playback.StemSourcePath).OfType<string>().ToArray());
            }
            _stemStatus.Text = loaded.Count == 6 ? "Cached stems ready" : "Could not load cached stems";

            // Lanes are filled only when all seven exist. Main gets the current waveform and track
            // path, and stem lane i+1 gets loaded stem i.
            if (_stemControls.Count == 7)
            {
                _stemControls[0].Waveform.Peaks = _waveform.Peaks;
                _stemControls[0].SourcePath = path;
                for (var index = 0; index < Math.Min(6, loaded.Count); index++)
                {
                    _stemControls[index + 1].Waveform.Peaks = loaded[index];
                    _stemControls[index + 1].SourcePath = _playback.StemSourcePath(index);
                }
            }
            // Stems are switched on automatically only right after creation; a normal load keeps
            // the user's toggle choice.
            if (activateAfterCreation && loaded.Count == 6)
            {
                ActivateCreatedStems();
                _stemStatus.Text = "Cached stems ready • stems active • Main muted";
            }
            else if (loaded.Count == 6)
            {
                _stemStatus.Text = _stemsEnabled.IsChecked == true
                    ? "Cached stems ready • stems active"
                    : "Cached stems ready • original active";
            }
            ApplyStemMix();
            UpdateLoopExportAvailability();
        }
        catch (Exception exception)
        {
            SupportDiagnostics.Failure("stems.cache-load-failed", "Could not load cached stems.", exception);
            // Disk-full errors get the storage message instead of the raw exception text.
            _stemStatus.Text = AudioStorage.IsDiskFull(exception) ? AudioStorage.FullMessage("temporary audio")
                : "Could not load cached stems: " + exception.Message;
        }
    }

    /// <summary>
    /// Needs all seven lanes. It mutes and unsolos Main so the stems replace it.
    /// </summary>
    private void ActivateCreatedStems()
    {
        if (_stemControls.Count != 7) return;
        var main = _stemControls[0];
        main.Muted = true;
        main.Soloed = false;
        // Switch the engine after all UI state is coherent. This prevents an
        // abandoned creation task from associating its result with a later track.
        _stemsEnabled.IsChecked = true;
    }

    /// <summary>
    /// Selects the lane first. The mix changes only when stems are available and switched on.
    /// Clicking Main or the stem already in focus returns to the default mix; clicking another stem
    /// focuses it.
    /// </summary>
    private void HandleMixerLaneLabelClick(StemControls lane)
    {
        SelectMixerLane(lane, true);
        if (!_stemsEnabled.IsEnabled || _stemsEnabled.IsChecked != true) return;
        if (lane == _stemControls[0] || IsFocusedStemMix(lane))
            ApplyDefaultMultitrackMix();
        else if (_stemControls.Skip(1).Contains(lane))
            ApplyFocusedStemMix(lane);
    }

    /// <summary>
    /// A lane counts as focused when it is at 100 and every other stem is at 50, within 0.001.
    /// Main's volume is not checked.
    /// </summary>
    private bool IsFocusedStemMix(StemControls lane)
    {
        if (Math.Abs(lane.Volume.Value - 100) >= 0.001) return false;
        return _stemControls.Skip(1)
            .Where(candidate => candidate != lane)
            .All(candidate => Math.Abs(candidate.Volume.Value - 50) < 0.001);
    }

    private void ApplyDefaultMultitrackMix() => ApplyMultitrackMix(null);

    private void ApplyFocusedStemMix(StemControls lane) => ApplyMultitrackMix(lane);

    /// <summary>
    /// Both presets put Main at 100, centered, muted and unsoloed. Stems are centered, unmuted and
    /// unsoloed, all at 100 by default, or the focused one at 100 and the rest at 50.
    /// </summary>
    private void ApplyMultitrackMix(StemControls? focusedStem)
    {
        if (_stemControls.Count != 7) return;
        _applyingMultitrackPreset = true;
        try
        {
            var main = _stemControls[0];
            main.Volume.Value = 100;
            main.Pan.Value = 0;
            main.Muted = true;
            main.Soloed = false;
            foreach (var stem in _stemControls.Skip(1))
            {
                stem.Volume.Value = focusedStem is null || stem == focusedStem ? 100 : 50;
                stem.Pan.Value = 0;
                stem.Muted = false;
                stem.Soloed = false;
            }
        }
        finally
        {
            _applyingMultitrackPreset = false;
        }
        // The mix is applied once, after the flag is cleared and every value is set.
        ApplyStemMix();
    }

    /// <summary>
    /// Checks in order: Pro authorization, no creation already running, a track loaded, and the
    /// separation worker available.
    /// </summary>
    private async Task CreateStemsAsync()
    {
        if (!RequireProAuthorization()) return;
        if (_stemCreationCancellation is not null)
        {
            _stemStatus.Text = "Stem creation is already running.";
            return;
        }
        if (_loadedTrackPath is null)
        {
            _stemStatus.Text = "Open a track before creating stems.";
            return;
        }
        if (!_stemWorker.IsAvailable)
        {
            _stemStatus.Text = "Stem-separation components are not installed in this build.";
            return;
        }

        // A non-null source also marks creation as running. The finally block disposes it and sets
        // it back to null.
        _stemCreationCancellation = new CancellationTokenSource();
        if (_createStemsButton is not null) _createStemsButton.IsEnabled = false;
        if (_cancelStemsButton is not null) _cancelStemsButton.IsEnabled = true;
        _stemStatus.Text = "Starting stem creation...";
        _status.Text = "Stem creation runs at low priority; playback remains available";
        // The source path is captured so that switching tracks later does not redirect the output.
        // The result is reloaded only if this track is still open.
        var sourcePath = _loadedTrackPath;
        var trackDuration = TimeSpan.FromMilliseconds(_playback.LengthMilliseconds);
        var provisional = StemStorage.DirectoryFor(sourcePath, _preferences.StemStoragePath);
        // Progress<T> posts each update to the UI context it was created on. Phase "Separating"
        // with 2 of 6 shows "Separating 2/6"; a Total of 0 shows the phase alone.
        var progress = new Progress<StemCreationProgress>(item =>
        {
            var suffix = item.Total > 0 ? $" {item.Completed}/{item.Total}" : string.Empty;
            _stemStatus.Text = item.Phase + suffix;
        });
        try
        {
            // Windows reserves immutable storage identity in its OS-bound journal.
            // These filesystems already have a stable Unix device/inode identity.
            if (!OperatingSystem.IsWindows()) TrackStorageIdentity.Initialize(provisional, sourcePath);
            await _stemWorker.CreateAsync(sourcePath, provisional, progress, _stemCreationCancellation.Token,
                trackDuration, _preferences.StemFileFormat, StemStorage.DestinationPolicy(_preferences.StemStoragePath));
            // activateAfterCreation skips the CanBeginProOperation check and switches the new
            // stems on.
            if (FileSystemPathComparer.Instance.Equals(sourcePath, _loadedTrackPath))
                await LoadCachedStemsAsync(sourcePath, activateAfterCreation: true);
        }
        catch (OperationCanceledException)
        {
            SupportDiagnostics.Information("stems.creation-cancelled", "Stem creation was cancelled by the user.");
            _stemStatus.Text = "Stem creation cancelled";
        }
        catch (Exception exception)
        {
            SupportDiagnostics.Failure("stems.creation-failed", "Could not create stems.", exception);
            _stemStatus.Text = AudioStorage.IsDiskFull(exception) ? AudioStorage.FullMessage("stem creation")
                : "Could not create stems: " + exception.Message;
        }
        finally
        {
            // A retained workspace is logged as a warning instead of the cleanup notice. The
            // cleanup notice is added after whatever status the try or catch left.
            var workspace = _stemWorker.RetainedWorkspaceId;
            if (workspace is not null)
                SupportDiagnostics.Warning("stems.private-workspace-retained",
                    "Stem work was retained because owned child completion could not be established.",
                    new { Workspace = workspace });
            else if (_stemWorker.CleanupIncomplete)
            {
                _stemStatus.Text += "; some temporary working files could not be removed";
                SupportDiagnostics.Warning("stems.cleanup-incomplete",
                    "Stem working files could not be completely removed from the selected folder.");
            }
            _stemCreationCancellation.Dispose();
            _stemCreationCancellation = null;
            // Buttons are reset on every outcome, so a new creation can be started.
            if (_createStemsButton is not null) _createStemsButton.IsEnabled = true;
            if (_cancelStemsButton is not null) _cancelStemsButton.IsEnabled = false;
        }
    }
}
