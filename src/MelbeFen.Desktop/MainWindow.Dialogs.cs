/*
 * Wires the main window's controls, waveform views, playback engine callbacks and timers to their
 * handlers, and runs the file, folder, playlist and settings dialogs. Several flags
 * (_updatingPlaylistSelection, _updatingLoop, _updatingPosition, _applyingEqualizerPreset,
 * _switchingVolumeMode, _restoringTrackState) let handlers tell a programmatic control change from
 * a user action, so the code's own updates do not loop back. Audio capture packets are timestamped
 * and anchored to the playback timeline with Interlocked operations, and UI work from them is
 * posted to the UI thread. When the window closes, background work is cancelled, state is saved
 * and the playback, update and MIDI resources are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelbeFen.Core;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Licensing;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Subscribes every handler and starts the clock timer, so it must run exactly once per window;
    /// a second call would attach each handler twice.
    /// </summary>
    private void WireEvents()
    {
        _playlistView.SelectionChanged += (_, _) =>
        {
            // A negative index means the selection was cleared, and the flag means the change came
            // from code, so neither is treated as a user pick.
            if (_updatingPlaylistSelection || _playlistView.SelectedIndex < 0)
            {
                return;
            }
            // The dropdown is mirrored and the session saved only when _playlist.Select reports
            // success.
            if (_playlist.Select(_playlistView.SelectedIndex))
            {
                if (_studyPlaylistDropdown is not null)
                {
                    // The flag is raised while the dropdown is updated so that selection handlers
                    // which check it, including the one above, ignore this echo.
                    _updatingPlaylistSelection = true;
                    _studyPlaylistDropdown.SelectedIndex = _playlist.SelectedIndex;
                    _updatingPlaylistSelection = false;
                }
                SaveSession();
            }
        };
        _playlistView.DoubleTapped += (_, _) => OpenSelectedTrackIfNeeded(true);
        // Tunnel routing with handledEventsToo lets this see presses even when the list marks them
        // handled; a third (or later) click opens the track and starts playback, and the event is
        // then marked handled.
        _playlistView.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                if (e.ClickCount < 3)
                {
                    return;
                }
                OpenSelectedTrackIfNeeded(true);
                _ = TryStartPlaybackAsync();
                e.Handled = true;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Each press clears any earlier drag state, and only a single left-button click records
        // the drag origin, source index and its container.
        _playlistView.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                var point = e.GetCurrentPoint(_playlistView);
                ResetPlaylistDrag();
                if (!point.Properties.IsLeftButtonPressed || e.ClickCount != 1)
                {
                    return;
                }
                _playlistDragOrigin = point.Position;
                _playlistDragIndex = PlaylistIndexFromSource(e.Source);
                _playlistDragItem = _playlistDragIndex >= 0
                    ? _playlistView.ContainerFromIndex(_playlistDragIndex) as ListBoxItem
                    : null;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _playlistView.AddHandler(
            InputElement.PointerMovedEvent,
            (_, e) =>
            {
                // Moves are ignored unless a press recorded an origin and a valid index and the
                // left button is still down.
                if (_playlistDragOrigin is not { } origin ||
                    _playlistDragIndex < 0 ||
                    !e.GetCurrentPoint(_playlistView).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                var position = e.GetPosition(_playlistView);
                // The pointer must move 5 pixels on either axis before a drag starts: from
                // (10,10), a move to (13,14) is still a click, but (16,10) starts the drag.
                if (!_playlistDragActive &&
                    Math.Abs(position.X - origin.X) < 5 &&
                    Math.Abs(position.Y - origin.Y) < 5)
                {
                    return;
                }
                // Once the drag is active, further moves change nothing; the drop target is only
                // computed on release.
                if (_playlistDragActive)
                {
                    return;
                }
                _playlistDragActive = true;
                // Capturing the pointer makes the release reach the list even if the pointer
                // leaves it.
                e.Pointer.Capture(_playlistView);
                if (_playlistDragItem is not null)
                {
                    _playlistDragItem.Opacity = 0.55;
                }
                _playlistView.Cursor = new Cursor(StandardCursorType.SizeAll);
                _status.Text = "Drag to move playlist track";
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _playlistView.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, e) =>
            {
                // Drag state is read before ResetPlaylistDrag clears it.
                var sourceIndex = _playlistDragIndex;
                var targetIndex = PlaylistIndexAt(e.GetPosition(_playlistView));
                var wasDragging = _playlistDragActive;
                ResetPlaylistDrag();
                e.Pointer.Capture(null);
                // A reorder happens only after a real drag onto a different index, and nothing is
                // refreshed or saved if Reorder refuses.
                if (!wasDragging ||
                    sourceIndex < 0 ||
                    sourceIndex == targetIndex ||
                    !_playlist.Reorder(sourceIndex, targetIndex))
                {
                    return;
                }
                _playlistIsDirty = true;
                RefreshPlaylist();
                SaveSession();
                _status.Text = "Playlist reordered";
                e.Handled = true;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _loopEnabled.IsCheckedChanged += (_, _) =>
        {
            if (_updatingLoop)
            {
                return;
            }
            // SetLoopEnabled refuses when A and B are not valid; the checkbox is then unchecked
            // under _updatingLoop so this handler does not run again for that change.
            if (!_playback.SetLoopEnabled(_loopEnabled.IsChecked ?? false))
            {
                _updatingLoop = true;
                _loopEnabled.IsChecked = false;
                _updatingLoop = false;
                _status.Text = "Set valid A and B points before enabling loop";
            }
            RefreshLoop();
        };
        _waveform.SeekRequested += (_, milliseconds) =>
        {
            _playback.SeekMilliseconds(milliseconds);
            RefreshClock();
        };
        _compactWaveform.SeekRequested += (_, milliseconds) =>
        {
            _playback.SeekMilliseconds(milliseconds);
            RefreshClock();
        };
        // Dragging a loop region on either waveform sets the loop and enables it at once.
        _waveform.LoopSelectionChanged += (_, loop) =>
        {
            _playback.SetLoop(loop.StartMilliseconds, loop.EndMilliseconds, enabled: true);
            RefreshLoop();
        };
        _compactWaveform.LoopSelectionChanged += (_, loop) =>
        {
            _playback.SetLoop(loop.StartMilliseconds, loop.EndMilliseconds, enabled: true);
            RefreshLoop();
        };
        _compactLoopEnabled.IsCheckedChanged += (_, _) =>
        {
            if (_updatingLoop)
            {
                return;
            }
            // The compact checkbox only forwards to the main one, so the validation above is
            // shared by both.
            _loopEnabled.IsChecked = _compactLoopEnabled.IsChecked;
        };
        _waveform.ViewChanged += (_, _) => SaveCurrentTrackState(true);
        _position.PropertyChanged += (_, e) =>
        {
            // _updatingPosition is raised when code moves the slider, so only user changes seek
            // playback.
            if (!_updatingPosition && e.Property == RangeBase.ValueProperty)
            {
                _playback.SeekMilliseconds((long)_position.Value);
            }
        };
        _speed.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                ApplyProcessing();
            }
        };
        _pitch.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                // Pitch and cents share one processing path and pass the slider that changed.
                ApplyPitchProcessing(_pitch);
            }
        };
        _cents.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                ApplyPitchProcessing(_cents);
            }
        };
        _volume.PropertyChanged += (_, e) =>
        {
            // The same slider serves as input trim in input-meter mode and as output volume
            // otherwise; changes made while the mode is switching are ignored.
            if (e.Property != RangeBase.ValueProperty || _switchingVolumeMode)
            {
                return;
            }
            if (_inputMeterMode)
            {
                ApplyInputTrim();
            }
            else
            {
                ApplyVolume();
            }
        };
        _masterPan.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                ApplyMasterPan();
            }
        };
        _mute.Click += (_, _) => ToggleGlobalMute();
        _equalizerEnabled.IsCheckedChanged += (_, _) => ApplyEqualizer();
        _equalizerPreset.SelectionChanged += (_, _) =>
        {
            // While the flag is set, band changes made by the preset do not switch the selector to
            // Custom; finally clears it even if applying throws.
            _applyingEqualizerPreset = true;
            try
            {
                // A null selection is treated as Flat, and Custom keeps the current band values.
                var preset = _equalizerPreset.SelectedItem?.ToString() ?? "Flat";
                if (preset != "Custom")
                {
                    ApplyPreset(preset);
                }
                ApplyEqualizer();
            }
            finally
            {
                _applyingEqualizerPreset = false;
            }
        };
        foreach (var band in _equalizerBands)
        {
            band.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty)
                {
                    return;
                }
                // A manual band edit selects Custom, which fires the selection handler above; it
                // skips ApplyPreset for Custom but calls ApplyEqualizer, and this handler then
                // calls it again.
                if (!_applyingEqualizerPreset &&
                    _equalizerPreset.SelectedItem?.ToString() != "Custom")
                {
                    _equalizerPreset.SelectedItem = "Custom";
                }
                ApplyEqualizer();
            };
        }
        _normalize.IsCheckedChanged += async (_, _) => await ApplyNormalizationAsync();
        _stemsEnabled.PropertyChanged += (_, args) =>
        {
            if (args.Property == InputElement.IsEnabledProperty)
            {
                RefreshStemControlPresentation();
            }
        };
        _stemsEnabled.IsCheckedChanged += (_, _) =>
        {
            // Only a user check, not one made while restoring track state, resets the mix to the
            // multitrack default; otherwise the existing stem mix is reapplied after the toggle
            // states refresh.
            var checkedByUser = !_restoringTrackState && _stemsEnabled.IsChecked.GetValueOrDefault();
            if (checkedByUser)
            {
                ApplyDefaultMultitrackMix();
            }
            RefreshToggleButtonStates();
            if (!checkedByUser)
            {
                ApplyStemMix();
            }
        };
        _followPlayhead.IsCheckedChanged += (_, _) => RefreshToggleButtonStates();
        _volumeMode.Click += async (_, _) => await ToggleVolumeModeAsync();
        _recordButton.Click += async (_, _) => await ToggleRecordingAsync();
        // Each capture packet is written to the active take; until the take is anchored, the
        // handler also tries to find the source frame that was playing when the first packet
        // began.
        _playback.CaptureData += (_, packet) =>
        {
            var recordingTake = _recordingTake;
            if (recordingTake is not null &&
                Volatile.Read(ref _recordingTimelineAnchored) == 0)
            {
                var currentTimestamp = Stopwatch.GetTimestamp();
                // Packet length in Stopwatch ticks: 480 frames at 48000 Hz is 0.01 s, which is
                // 100000 ticks at a frequency of 10000000.
                var packetDuration = (long)Math.Round(
                    (double)packet.Frames / packet.SampleRate * Stopwatch.Frequency);
                // A device timestamp is rescaled to Stopwatch units; without one, the start is
                // estimated as now minus the packet length.
                var packetStartTimestamp = packet.HasStartTimestamp
                    ? (long)Math.Round(
                        packet.StartTimestamp * (double)Stopwatch.Frequency / packet.TimestampFrequency)
                    : currentTimestamp - packetDuration;
                // Only the first packet stores its start, because the exchange succeeds only while
                // the field is still 0; later packets get that stored value back.
                var firstPacketStart = Interlocked.CompareExchange(
                    ref _recordingFirstPacketStartTimestamp,
                    packetStartTimestamp,
                    0);
                if (firstPacketStart == 0)
                {
                    firstPacketStart = packetStartTimestamp;
                }
                // Asks playback which source frame was playing at the first packet's start time.
                var anchored =
                    _playback.TryGetPositionFrameAtTimestamp(
                        firstPacketStart,
                        Stopwatch.Frequency,
                        out var sourceFrame);
                // If that lookup fails, an estimate is computed, but only for the first packet
                // itself and not on macOS; otherwise later packets retry the lookup with the same
                // first-packet time.
                if (!anchored &&
                    !OperatingSystem.IsMacOS() &&
                    firstPacketStart == packetStartTimestamp)
                {
                    // Current position in frames at the synchronized rate, computed as
                    // milliseconds times rate divided by 1000.
                    var currentPositionFrame = (long)Math.Round(_playback.PositionMilliseconds * RecordingTakeService.SynchronizedSampleRate / 1000d);
                    sourceFrame = RecordingTakeService.CapturePacketStartFrame(
                        _recordingInitialSourceFrame,
                        _recordingPlaybackWasPlaying,
                        currentPositionFrame,
                        packet.Frames,
                        packet.SampleRate,
                        _liveRecordingSpeed,
                        _recordingPlaybackStartedTimestamp,
                        currentTimestamp,
                        Stopwatch.Frequency);
                    anchored = true;
                }
                // The exchange from 0 to 1 makes sure only one packet ever sets the take's start
                // frame.
                if (anchored &&
                    Interlocked.CompareExchange(
                        ref _recordingTimelineAnchored,
                        1,
                        0) == 0)
                {
                    recordingTake.SetSourceStartFrame(sourceFrame);
                    Interlocked.Exchange(ref _liveRecordingStartFrame, sourceFrame);
                }
            }
            // With no take active nothing is written, but the peak below is still computed.
            recordingTake?.TryWrite(packet);
            // Peak is the largest absolute sample value, or 0 for an empty packet.
            var peak = packet.Samples.Length == 0
                ? 0f
                : packet.Samples.Select(Math.Abs).Max();
            // UI updates are posted to the UI thread, and _recordingTake is checked again there
            // because recording may have stopped after the packet arrived.
            Dispatcher.UIThread.Post(() =>
            {
                if (_recordingTake is not null)
                {
                    _liveRecordingPeaks.Add(peak);
                    _liveRecordingCapturedFrames += packet.Frames;
                    // A packet reporting a sample rate of zero or less keeps the previous rate.
                    _liveRecordingSampleRate = packet.SampleRate > 0
                        ? packet.SampleRate
                        : _liveRecordingSampleRate;
                    UpdateLiveRecordingWaveform();
                }
            });
        };
        // Logs a failure when the device stopped with an exception, then stops an active recording
        // unless it is already being finalized, so it is not stopped twice.
        _playback.CaptureStopped += (_, stopped) => Dispatcher.UIThread.Post(async () =>
        {
            if (stopped.Exception is not null)
            {
                SupportDiagnostics.Failure(
                    "audio.capture-stopped",
                    "Audio capture device stopped unexpectedly.",
                    stopped.Exception);
            }
            if (_recordingTake is not null && !_finalizingRecording)
            {
                await StopRecordingAsync(
                    stopped.Exception is null
                        ? "Recording stopped"
                        : $"Device stopped: {stopped.Exception.Message}");
            }
        });
        _timer.Tick += (_, _) => RefreshClock();
        _timer.Start();
        // One-shot timer: each tick stops it and saves once, so restarting it delays the save.
        _trackStateSaveTimer.Tick += (_, _) =>
        {
            _trackStateSaveTimer.Stop();
            SaveSession();
        };
        // Ends the feedback cooldown and runs one sync only if a sync was requested while it
        // lasted.
        _cs18FeedbackTimer.Tick += (_, _) =>
        {
            _cs18FeedbackTimer.Stop();
            _cs18FeedbackCoolingDown = false;
            if (!_cs18FeedbackPending)
            {
                return;
            }
            _cs18FeedbackPending = false;
            SyncCs18Feedback();
        };
        Closing += OnClosing;
        // Background scans and stem jobs are cancelled before their worker is disposed, and state
        // is saved while playback still exists.
        Closed += (_, _) =>
        {
            _folderDropScan?.Cancel();
            _trackStateSaveTimer.Stop();
            _stemCreationCancellation?.Cancel();
            _stemWorker.Dispose();
            _stemCreationCancellation?.Dispose();
            SaveCurrentTrackState(true);
            SaveSession();
            _playback.Dispose();
            _updateService.Dispose();
            _updateCancellation.Cancel();
            _updateCancellation.Dispose();
            _betaUpdateDiscovery.Dispose();
            _publicProUpdateDiscovery.Dispose();
            DisconnectMidi();
        };
    }

    /// <summary>
    /// The storage-operation scope stays held across the picker and AddPaths; picked files with no
    /// local path are dropped.
    /// </summary>
    private async Task AddAudioAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add audio",
            AllowMultiple = true,
            FileTypeFilter = [AudioFiles]
        });
        AddPaths(files.Select(file => file.TryGetLocalPath()).Where(path => path is not null)!);
    }

    private async Task OpenFolderAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open audio folder",
            AllowMultiple = false
        });
        var folder = folders.FirstOrDefault()?.TryGetLocalPath();
        if (folder is null)
        {
            return;
        }

        // The user can cancel here to keep an unsaved playlist, which aborts opening the folder.
        if (!await ConfirmPlaylistSaveAsync())
        {
            return;
        }

        // Only files directly in the folder are listed, not subfolders, sorted by full path with
        // the default string comparer.
        var paths = Directory.EnumerateFiles(folder).Where(IsSupportedAudio).OrderBy(path => path).ToArray();
        if (paths.Length == 0)
        {
            ReportError("Folder contains no supported audio files.", null, "ui.warning");
            return;
        }

        ReplacePlaylist(paths, null, true);
    }

    private async Task OpenPlaylistAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        // Only the first picked file is used; cancelling the picker leaves the path null and
        // nothing happens.
        var file = (await StorageProvider.OpenFilePickerAsync(PlaylistPickerOptions("Open playlist"))).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (path is not null)
        {
            await OpenPlaylistPathAsync(path);
        }
    }

    private async Task AddPlaylistAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        var file = (await StorageProvider.OpenFilePickerAsync(PlaylistPickerOptions("Add playlist"))).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (path is not null)
        {
            // Same as opening, but with addToCurrent set so the playlist is added to the current
            // one.
            await OpenPlaylistPathAsync(path, addToCurrent: true);
        }
    }

    private void ShowPreferencesDialog()
    {
        // The dialog gets callbacks so it can save, reset, back up and restore settings and query
        // or calibrate audio devices without referencing the window.
        ParityDialogs.ShowPreferences(
            this,
            _preferences,
            SavePreferences,
            ResetSavedSettings,
            SaveSettingsForBackup,
            ReloadRestoredSettings,
            _playback.RefreshAudioDevices,
            _playback.GetAsioDriverDetails,
            _playback.ShowAsioControlPanel,
            DetectLatencyAsync,
            SavePreferencesWithStorageMoveAsync,
            RecoverDefaultStemStorageAsync);
    }

    private Task<AudioLatencyCalibrationResult> DetectLatencyAsync(
        AudioDeviceConfiguration configuration)
    {
        // Input-meter mode is captured before the transition because the suspend step switches the
        // presentation out of it.
        var restoreInputMeter = _inputMeterMode;
        return RunLatencyDetectionTransitionAsync(
            _recordingTake is not null,
            _playback.IsCapturing,
            () =>
            {
                _playback.StopStandaloneCapture();
                if (restoreInputMeter)
                {
                    ApplyVolumeModePresentation(inputMode: false);
                }
            },
            () => _playback.DetectLatencyAsync(configuration),
            async () =>
            {
                if (!restoreInputMeter)
                {
                    return;
                }
                ApplyVolumeModePresentation(inputMode: true);
                await StartInputMeterAsync();
            });
    }

    /// <summary>
    /// Recording blocks detection without calling any delegate; with no active capture, detect runs
    /// alone; otherwise capture is suspended and restoreInputMeter runs in finally even if detect
    /// throws.
    /// </summary>
    internal static async Task<AudioLatencyCalibrationResult> RunLatencyDetectionTransitionAsync(
        bool recordingActive,
        bool inputMeterActive,
        Action suspendInputMeter,
        Func<Task<AudioLatencyCalibrationResult>> detect,
        Func<Task> restoreInputMeter)
    {
        ArgumentNullException.ThrowIfNull(suspendInputMeter);
        ArgumentNullException.ThrowIfNull(detect);
        ArgumentNullException.ThrowIfNull(restoreInputMeter);
        if (recordingActive)
        {
            return AudioLatencyCalibrationResult.Failure(
                "Stop the active recording before detecting settings.");
        }
        if (!inputMeterActive)
        {
            return await detect();
        }
        suspendInputMeter();
        try
        {
            return await detect();
        }
        finally
        {
            await restoreInputMeter();
        }
    }

    private void ShowLicenseDialog()
    {
        ParityDialogs.ShowLicense(this, _licenseManagerFactory);
    }

    private async Task ShowKeyboardDialogAsync()
    {
        // The dialog edits copies shown modally, and the mappings are saved only if it reports
        // Saved.
        var dialog = new DesktopKeyboardShortcutsWindow(_keyboardOverrides, _keyboardProfiles);
        await dialog.ShowDialog(this);
        if (dialog.Saved)
        {
            SaveKeyboardMappings(dialog.Overrides, dialog.ProfileState);
        }
    }

    private void ShowExternalControlDialog()
    {
        // Only one editor exists at a time; a second request brings the open one to the front.
        if (_externalControlEditor is not null)
        {
            _externalControlEditor.Activate();
            return;
        }
        // The learn-window settings file sits in the same folder as the external-controls file.
        var learnWindowPath = Path.Combine(
            Path.GetDirectoryName(_externalControlsPath)!,
            "external-control-window.json");
        var editor = new DesktopExternalControlWindow(
            _externalControls,
            ApplyExternalControlSettings,
            learnWindowPath,
            ConnectMidi);
        _externalControlEditor = editor;
        editor.InterfaceLearnModeChanged += ExternalInterfaceLearnModeChanged;
        // On close, the learn-mode handler is detached, the reference cleared so the next request
        // opens a new editor, and learn mode reported off.
        editor.Closed += (_, _) =>
        {
            editor.InterfaceLearnModeChanged -= ExternalInterfaceLearnModeChanged;
            _externalControlEditor = null;
            ExternalInterfaceLearnModeChanged(false);
        };
        editor.Show(this);
    }

    /// <summary>
    /// Returns false after reporting an IO or permission failure, leaving the in-memory settings
    /// and MIDI connection as they were; other exceptions propagate to the caller.
    /// </summary>
    private bool ApplyExternalControlSettings(ExternalControlSettings settings)
    {
        try
        {
            DesktopExternalControlStore.Save(_externalControlsPath, settings);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            ReportError(
                $"Could not save external controls: {exception.Message}",
                exception,
                "external-control.save-failed");
            return false;
        }

        // The in-memory settings are replaced only after a successful save, and MIDI then
        // reconnects with them.
        _externalControls = settings;
        ConnectMidi();
        return true;
    }
}
