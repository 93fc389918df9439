/*
 * Playlist management, session persistence and transport control for the main window, all sharing
 * `_playlist`, `_loadedTrackPath`, `_playlistIsDirty` and the `_playback` engine. Song creation
 * and editing run a modal recording dialog, store its audio settings in preferences, then add and
 * open the resulting file. Playlist changes snapshot the previous paths, selection and dirty flag
 * so they can roll back when the new selection fails to open, and most of them end with
 * `SaveSession`. Whenever `_recordingTake` is set, play/pause, stop, move and open first await
 * `StopRecordingAsync` and only then carry out their action. Speed, pitch and volume changes push
 * values to `_playback`, mirror them onto the compact controls and persist them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelbeFen.Desktop;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Linq;
using Avalonia.Platform.Storage;
using MelbeFen.Pro.Features;
using MelbeFen.Core;
using MelbeFen.Audio.SoundTouch;
using NAudio.Wave;

namespace MelbeFen.Desktop;

    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new array on each call with three file-picker types, one file pattern each:
        /// WAV, AIFF and Ogg Vorbis.
        /// </summary>
        private static FilePickerFileType[] SongExportTypes() =>
        [
            new("WAV audio") { Patterns = ["*.wav"] },
            new("AIFF audio") { Patterns = ["*.aiff"] },
            new("Ogg Vorbis") { Patterns = ["*.ogg"] }
        ];

        /// <summary>
        /// Refuses to run while a take is recording. A null dialog result means the dialog closed
        /// without a song, and nothing changes. On success the dialog's device and timing choices
        /// are stored, the Audio lane state for the result path is reset, and the file is added to
        /// the playlist and opened.
        /// </summary>
        private async Task NewSongAsync()
        {
            if (_recordingTake is not null)
            {
                ReportError("Stop the current recording before creating a new song.", eventName: "ui.warning");
                return;
            }
            // Called before the dialog is built, in the same place as in EditSongAsync.
            RestoreOutputVolumeAfterSongEditor();
            var recorder = new NewSongRecordingWindow(_playback, ResolveAutomaticLatency(), _preferences.NewSongRecordingMinutes, _preferences.NewSongStopAfterEnabled, _preferences.NewSongStopAfterSeconds);
            var result = await recorder.ShowDialog<NewSongRecordingResult?>(this);
            if (result is null)
            {
                return;
            }
            // Saves the outgoing track's state before anything is switched to the new song.
            SaveCurrentTrackState();
            // The `with` expression copies every other preference and replaces only the four
            // recording-related values.
            _preferences = _preferences with
            {
                AudioDevices = result.Audio,
                NewSongRecordingMinutes = result.RecordingMinutes,
                NewSongStopAfterEnabled = result.StopAfterEnabled,
                NewSongStopAfterSeconds = result.StopAfterSeconds
            };
            _preferencesStore.Save(_preferences);
            try
            {
                // Any earlier recording metadata and history revisions for this path are dropped,
                // because a new song can reuse a file path that has old take data. Paths are
                // matched with FileSystemPathComparer so the platform's path comparison decides
                // equality.
                RecordingStorage.PrepareForWrite(result.Path, _preferences.StemStoragePath);
                RecordingTakeService.Delete(RecordingStorage.MetadataPath(result.Path, _preferences.StemStoragePath));
                _recordingHistory.RemoveAll(revision => FileSystemPathComparer.Instance.Equals(revision.SourcePath, result.Path));
                _recordingHistoryCursors.Remove(result.Path);
                SelectRecordingHistoryCursor();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                ReportError("The new song was saved, but its Audio lane could not be reset. Existing recording files were retained.", ex, "audio.new-song-state-failed");
                return;
            }
            // Empties the Audio lane's waveform and source so nothing from the previous track
            // stays on screen.
            if (_recordingControls is { } audioControls)
            { audioControls.Waveform.Peaks = []; audioControls.SourcePath = null; }
            _recordingTimelineOffsetMilliseconds = 0;
            _recordingSourceDurationMilliseconds = 0;
            _waveform.AmplitudeGain = 1d;
            // Turns the recording mix off with a default value for its second argument. The lane
            // offset, duration and gain are reset above.
            _playback.SetRecordingMix(false, default);
            _playlist.Add([result.Path]);
            // The index is found by path comparison instead of assuming the path was appended.
            // This keeps the selection right when the playlist already held an equal path.
            _playlist.Select(_playlist.Paths.ToList().FindIndex(path => FileSystemPathComparer.Instance.Equals(path, result.Path)));
            _playlistIsDirty = true;
            RefreshPlaylist();
            OpenSelectedTrack();
            _status.Text = $"Saved and opened {Path.GetFileName(result.Path)}";
        }

        /// <summary>
        /// The two entry points differ only in their source: the currently loaded track, or the
        /// playlist selection. Either one can be null.
        /// </summary>
        private Task EditLoadedSongAsync() => EditSongAsync(_loadedTrackPath);
        private Task EditSelectedSongAsync() => EditSongAsync(_playlist.SelectedPath);

        /// <summary>
        /// The checks run in this order: a path is required, no take may be recording, then Pro
        /// authorization. Unlike NewSongAsync, this method does not save the current track state or
        /// reset recording history. The song is loaded into the dialog before it is shown.
        /// </summary>
        private async Task EditSongAsync(string? sourcePath)
        {
            if (sourcePath is null)
            {
                ReportError("Select a track before opening Song Editor.", eventName: "ui.warning");
                return;
            }
            if (_recordingTake is not null)
            {
                ReportError("Stop the current recording before editing the track.", eventName: "ui.warning");
                return;
            }
            if (!RequireProAuthorization())
                return;
            RestoreOutputVolumeAfterSongEditor();
            var recorder = new NewSongRecordingWindow(
                _playback,
                ResolveAutomaticLatency(),
                _preferences.NewSongRecordingMinutes,
                _preferences.NewSongStopAfterEnabled,
                _preferences.NewSongStopAfterSeconds);
            try
            {
                // A failed load closes the dialog window, which was never shown, and reports the
                // exception message.
                await recorder.LoadExistingSongAsync(sourcePath);
            }
            catch (Exception ex)
            {
                recorder.Close();
                ReportError($"Could not open the track in Song Editor: {ex.Message}", ex, "song-editor.open-failed");
                return;
            }
            var result = await recorder.ShowDialog<NewSongRecordingResult?>(this);
            if (result is null)
                return;
            // Stores the dialog's device and recording settings in the same way as NewSongAsync.
            _preferences = _preferences with
            {
                AudioDevices = result.Audio,
                NewSongRecordingMinutes = result.RecordingMinutes,
                NewSongStopAfterEnabled = result.StopAfterEnabled,
                NewSongStopAfterSeconds = result.StopAfterSeconds
            };
            _preferencesStore.Save(_preferences);
            // The result path is added even if it equals `sourcePath`. The path-compared index
            // lookup then selects the matching entry.
            _playlist.Add([result.Path]);
            _playlist.Select(_playlist.Paths.ToList().FindIndex(path => FileSystemPathComparer.Instance.Equals(path, result.Path)));
            _playlistIsDirty = true;
            RefreshPlaylist();
            OpenSelectedTrack();
            _status.Text = $"Saved and opened edited track {Path.GetFileName(result.Path)}";
        }

        /// <summary>
        /// Blank and whitespace-only paths are filtered out before adding. The dirty flag is set
        /// only when at least one path was added. The first track is opened only when nothing is
        /// loaded (`LengthMilliseconds &lt;= 0`). If that open fails, the playlist, selection and
        /// dirty flag are restored from the snapshots and the method returns false. Example: an
        /// empty playlist gets two files and the first cannot be opened, so the playlist is empty
        /// again and the result is false.
        /// </summary>
        private bool AddPaths(IEnumerable<string> paths)
        {
            var previous = _playlist.Paths.ToArray();
            var previousSelection = _playlist.SelectedIndex;
            var previousDirty = _playlistIsDirty;
            var added = _playlist.Add(paths.Where(path => !string.IsNullOrWhiteSpace(path)));
            RefreshPlaylist();
            if (added > 0)
                _playlistIsDirty = true;
            SaveSession();
            if (added > 0 && _playback.LengthMilliseconds <= 0 && !OpenSelectedTrack())
            {
                _playlist.Replace(previous);
                // A previous selection of -1 means nothing was selected, so no Select call is
                // made.
                if (previousSelection >= 0)
                    _playlist.Select(previousSelection);
                _playlistIsDirty = previousDirty;
                RefreshPlaylist();
                SaveSession();
                return false;
            }

            // Adding zero tracks still counts as success and returns true.
            _status.Text = added == 0 ? "No new tracks added" : $"Added {added} track(s)";
            return true;
        }

        /// <summary>
        /// Cancels any folder import first, then keeps only paths that exist as files. If none
        /// remain, it reports a warning and leaves the current playlist untouched. The selected
        /// track is opened with stopPlayback set. If that fails, the paths, selection, playlist
        /// file path and dirty flag are all restored. State saved by SaveCurrentTrackState before
        /// the replace is not undone.
        /// </summary>
        private bool ReplacePlaylist(IEnumerable<string> paths, string? playlistPath = null, bool isDirty = true)
        {
            CancelFolderImportForPlaylistChange();
            var newPaths = paths.Where(File.Exists).ToArray();
            if (newPaths.Length == 0)
            {
                ReportError("No existing audio files found.", eventName: "ui.warning");
                return false;
            }
            var previous = _playlist.Paths.ToArray();
            var previousSelection = _playlist.SelectedIndex;
            var previousPlaylistPath = _playlistPath;
            var previousDirty = _playlistIsDirty;
            SaveCurrentTrackState();
            _playlist.Replace(newPaths);
            // Stores the playlist file as a full path, so a relative argument is resolved against
            // the current directory at this moment.
            _playlistPath = playlistPath is null ? null : Path.GetFullPath(playlistPath);
            _playlistIsDirty = isDirty;
            RefreshPlaylist();
            SaveSession();
            if (OpenSelectedTrack(stopPlayback: true))
                return true;
            _playlist.Replace(previous);
            if (previousSelection >= 0) _playlist.Select(previousSelection);
            _playlistPath = previousPlaylistPath;
            _playlistIsDirty = previousDirty;
            RefreshPlaylist(); SaveSession();
            return false;
        }

        /// <summary>
        /// Uses the list view's selection. A RemoveAt result of 0 means nothing was removed, for
        /// example when the index is -1, and the method returns with no change.
        /// </summary>
        private void RemoveSelectedTrack()
        {
            var index = _playlistView.SelectedIndex;
            if (_playlist.RemoveAt(index) == 0)
                return;
            _playlistIsDirty = true;
            RefreshPlaylist();
            SaveSession();
            // If a selection remains after the removal, that track is opened. Otherwise playback
            // stops before the display is cleared, because ClearTrackDisplay does not stop it.
            if (_playlist.SelectedPath is not null)
                OpenSelectedTrack();
            else
            {
                _playback.Stop();
                ClearTrackDisplay();
            }
        }

        /// <summary>
        /// The `using` keeps external-file handling deferred until the method returns. A running
        /// take is finalized before the save prompt, and declining the prompt leaves the playlist
        /// as it is.
        /// </summary>
        private async Task ClearPlaylistAsync()
        {
            using var storageOperation = App.DeferExternalFilesForStorageOperation();
            if (_recordingTake is not null)
                await StopRecordingAsync("Recording saved");
            if (!await ConfirmPlaylistSaveAsync())
                return;
            ClearPlaylist();
        }

        /// <summary>
        /// The dirty flag is set to false because an empty playlist with no file path has nothing
        /// unsaved.
        /// </summary>
        private void ClearPlaylist()
        {
            CancelFolderImportForPlaylistChange();
            _playlist.Clear();
            _playlistPath = null;
            _playlistIsDirty = false;
            _playback.Stop();
            RefreshPlaylist();
            SaveSession();
            ClearTrackDisplay();
            _status.Text = "Playlist cleared";
        }

        /// <summary>
        /// While a take is recording, the move is handed to FinalizeThenMoveTrackAsync without
        /// awaiting, so this call returns at once and the move runs again after the recording
        /// stops. A null result from Move means no move was possible. Playback resumes on the new
        /// track only if it was playing before.
        /// </summary>
        private void MoveTrack(int offset)
        {
            if (_recordingTake is not null)
            {
                FinalizeThenMoveTrackAsync(offset);
                return;
            }
            var wasPlaying = _playback.State == AudioOutputState.Playing;
            if (_playlist.Move(offset) is null)
                return;
            RefreshPlaylist();
            SaveSession();
            OpenSelectedTrack();
            if (wasPlaying)
                _ = TryStartPlaybackAsync();
        }

        private async Task FinalizeThenMoveTrackAsync(int offset)
        {
            await StopRecordingAsync("Recording saved");
            MoveTrack(offset);
        }

        /// <summary>
        /// Loads the stored session and applies the playlist, selection, per-track states, window
        /// sizes and positions, and dashboards. It then switches back to the normal window state
        /// and applies the compact mode. The last loaded track is only selected here, and
        /// `_restoreLoadedTrackAfterShow` marks it for opening once the window is shown.
        /// </summary>
        private void RestoreSession()
        {
            var state = _sessionStore.Load();
            _playlist.Add(state.Playlist);
            if (state.SelectedIndex >= 0)
                _playlist.Select(state.SelectedIndex);
            _playlistPath = state.PlaylistPath;
            _playlistIsDirty = state.PlaylistIsDirty;
            foreach (var track in state.Tracks)
                _trackStates[track.Key] = track.Value;
            _fullWindowWidth = state.WindowWidth;
            _fullWindowHeight = state.WindowHeight;
            // A position is kept only when both coordinates were stored. For example, WindowX 100
            // with no WindowY gives null, and RestoreActiveWindowBounds then centers the window.
            _fullWindowPosition = state.WindowX is int fullX && state.WindowY is int fullY ? new PixelPoint(fullX, fullY) : null;
            _compactWindowWidth = state.CompactWindowWidth;
            _compactWindowHeight = state.CompactWindowHeight;
            _compactWindowPosition = state.CompactWindowX is int compactX && state.CompactWindowY is int compactY ? new PixelPoint(compactX, compactY) : null;
            SelectMasterTarget();
            foreach (var view in state.SavedDashboardViews ?? new Dictionary<string, DashboardCardState[]>())
                _savedDashboardViews[view.Key] = view.Value;
            _legacyDashboardCards = state.DashboardCards;
            // With a container dashboard, the legacy cards and views are imported into it.
            // Otherwise the legacy cards are applied directly, but only when there is at least one
            // card.
            if (_containerDashboard is not null)
            {
                _containerDashboard.ImportLegacy(
                    state.DashboardCards,
                    state.SavedDashboardViews,
                    _defaultDashboard.Values);
            }
            else if (state.DashboardCards is { Count: > 0 })
            {
                ApplyDashboard(state.DashboardCards, save: false);
            }
            RefreshDashboardMenus();
            ApplyCompactPlaylist(true, false);
            WindowState = WindowState.Normal;
            ApplyCompactApplication(state.CompactApplication, save: false);
            RefreshPlaylist();

            var loadedTrackPath = state.LoadedTrackPath;
            if (loadedTrackPath is not null
                && _playlist.Paths.Contains(loadedTrackPath, FileSystemPathComparer.Instance))
            {
                // Looks up the index with the same comparer used by Contains, because the stored
                // string may differ from the playlist entry where the comparer treats paths as
                // equal.
                _playlist.Select(Array.FindIndex(_playlist.Paths.ToArray(), path => FileSystemPathComparer.Instance.Equals(path, loadedTrackPath)));
                RefreshPlaylist();
                _restoreLoadedTrackAfterShow = true;
            }
        }

        /// <summary>
        /// Returns true without writing during an external append transaction. Window bounds are
        /// captured first so the sizes written are current. Both dictionaries are copied so the
        /// stored state does not share instances with the live collections. In container layout the
        /// legacy cards are written back unchanged, otherwise the current cards are snapshotted. IO
        /// and access failures return false, and any other exception propagates.
        /// </summary>
        private bool SaveSession()
        {
            if (_externalAppendTransaction)
                return true;
            try
            {
                CaptureActiveWindowBounds();
                _sessionStore.Save(new DesktopSessionState(
                    _playlist.Paths.ToArray(),
                    _playlist.SelectedIndex,
                    _loadedTrackPath,
                    _playlistPath,
                    _playlistIsDirty,
                    new Dictionary<string, DesktopTrackState>(_trackStates, FileSystemPathComparer.Instance),
                    _fullWindowWidth,
                    _fullWindowHeight,
                    _compactApplication,
                    _fullWindowPosition?.X,
                    _fullWindowPosition?.Y,
                    _compactPlaylist,
                    _compactWindowWidth,
                    _compactWindowHeight,
                    _compactWindowPosition?.X,
                    _compactWindowPosition?.Y,
                    _containerLayoutEnabled ? _legacyDashboardCards : _dashboardCards.Values.Select(card => card.Snapshot()).ToArray(),
                    new Dictionary<string, DashboardCardState[]>(_savedDashboardViews, StringComparer.OrdinalIgnoreCase),
                    ExternalControlsTargetSelectedLane: ExternalControlsTargetSelectedLane));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only records sizes after RestoreActiveWindowBounds has run and while the window is
        /// Normal, so maximized or minimized sizes and sizes from before the restore are not
        /// stored. Without container layout, minimums apply: 605x250 for compact mode and 1180x700
        /// for full mode. For example, a full window 900 wide is stored as 1180. Positions are not
        /// captured here.
        /// </summary>
        private void CaptureActiveWindowBounds()
        {
            if (!_windowBoundsRestored || WindowState != WindowState.Normal)
                return;
            if (_compactApplication)
            {
                _compactWindowWidth = Math.Max(_containerLayoutEnabled ? 1 : 605, Width);
                _compactWindowHeight = Math.Max(_containerLayoutEnabled ? 1 : 250, Height);
                return;
            }
            _fullWindowWidth = Math.Max(_containerLayoutEnabled ? 1 : 1_180, Width);
            _fullWindowHeight = Math.Max(_containerLayoutEnabled ? 1 : 700, Height);
        }

        /// <summary>
        /// Applies the stored size for the current mode. The stored position is reused only if the
        /// window rectangle at that position intersects some screen's working area. Otherwise the
        /// window is centered on the primary screen. If there is no primary screen, Position is
        /// left unchanged. Setting `_windowBoundsRestored` at the end is what allows later bound
        /// capture.
        /// </summary>
        private void RestoreActiveWindowBounds()
        {
            WindowState = WindowState.Normal;
            Width = _compactApplication ? _compactWindowWidth : _fullWindowWidth;
            Height = _compactApplication ? _compactWindowHeight : _fullWindowHeight;
            if ((_compactApplication ? _compactWindowPosition : _fullWindowPosition) is { } position
                && IsVisibleOnAnyScreen(position))
            {
                Position = position;
            }
            else if (Screens?.Primary is { } primary)
            {
                var area = primary.WorkingArea;
                // Example: a 1920x1040 working area at the origin with a 1180x700 window gives
                // position 370,170. Math.Max pins a window larger than the area to the area's
                // top-left corner.
                Position = new PixelPoint(
                    area.X + Math.Max(0, (area.Width - (int)Width) / 2),
                    area.Y + Math.Max(0, (area.Height - (int)Height) / 2));
            }
            _windowBoundsRestored = true;
        }

        private bool IsVisibleOnAnyScreen(PixelPoint position)
        {
            // Uses the Width and Height just assigned, with each side at least 1. Null Screens
            // makes the result false.
            var bounds = new PixelRect(position, new PixelSize((int)Math.Max(1, Width), (int)Math.Max(1, Height)));
            return Screens?.All.Any(screen => bounds.Intersects(screen.WorkingArea)) == true;
        }

        /// <summary>
        /// `_updatingPlaylistSelection` is set while both lists are rebuilt, so code that checks it
        /// can tell these programmatic selection changes apart from user changes. Only file names
        /// are shown, and new arrays are built on each call.
        /// </summary>
        private void RefreshPlaylist()
        {
            _updatingPlaylistSelection = true;
            _playlistView.ItemsSource = _playlist.Paths.Select(Path.GetFileName).ToArray();
            _playlistView.SelectedIndex = _playlist.SelectedIndex;
            if (_studyPlaylistDropdown is not null)
            {
                _studyPlaylistDropdown.ItemsSource = _playlist.Paths.Select(Path.GetFileName).ToArray();
                _studyPlaylistDropdown.SelectedIndex = _playlist.SelectedIndex;
            }
            _updatingPlaylistSelection = false;
        }

        /// <summary>
        /// Does nothing without a selection. It also does nothing when the selection is already the
        /// loaded track, unless playback needs an authorization reload. A running take is finalized
        /// before the open, with the task left unawaited.
        /// </summary>
        private void OpenSelectedTrackIfNeeded(bool rememberRecent = true)
        {
            var selected = _playlist.SelectedPath;
            if (selected is null
                || (FileSystemPathComparer.Instance.Equals(selected, _loadedTrackPath)
                    && !_playback.RequiresAuthorizationReload))
                return;
            if (_recordingTake is not null)
            {
                FinalizeThenOpenAsync(rememberRecent);
                return;
            }
            OpenSelectedTrack(rememberRecent);
        }

        private async Task FinalizeThenOpenAsync(bool rememberRecent)
        {
            await StopRecordingAsync("Recording saved");
            OpenSelectedTrack(rememberRecent);
        }

        /// <summary>
        /// Saves the outgoing track's state, then opens the new file and resets the position, loop,
        /// stems, lane name and waveforms to defaults. `_switchingTracks` stays set for the
        /// duration and is cleared in `finally` even on failure. Any exception is reported and
        /// returns false. Fields already changed before the failure keep their new values.
        /// </summary>
        private bool OpenSelectedTrack(bool rememberRecent = true, bool stopPlayback = false)
        {
            var selected = _playlist.SelectedPath;
            if (selected is null)
                return false;
            try
            {
                SaveCurrentTrackState();
                _switchingTracks = true;
                _playback.Open(selected, stopPlayback);
                _playback.SeekMilliseconds(0);
                _trackEndHandled = false;
                _playback.ClearLoop();
                _stemsEnabled.IsEnabled = false;
                _stemsEnabled.IsChecked = false;
                _loadedTrackPath = selected;
                SetStemFolder(null);
                _displayedLaneName = "Main";
                _detailWaveformExportSource = DetailWaveformExportSource.ForMain(selected);
                _track.Text = Path.GetFileName(selected);
                _compactTrack.Text = _track.Text;
                // `_updatingPosition` brackets the slider writes so they can be told apart from
                // user seeks. The maximum is kept at least 1 so a zero-length file still gives the
                // slider a range.
                _updatingPosition = true;
                _position.Maximum = Math.Max(1, _playback.LengthMilliseconds);
                _position.Value = 0;
                _updatingPosition = false;
                _waveform.Peaks = _playback.WaveformPeaks;
                _waveform.DurationMilliseconds = _playback.LengthMilliseconds;
                _compactWaveform.Peaks = _playback.WaveformPeaks;
                _compactWaveform.DurationMilliseconds = _playback.LengthMilliseconds;
                // Stem lanes are filled only when there are exactly seven controls. The first
                // shows the main waveform and source, and the other six are emptied.
                if (_stemControls.Count == 7)
                {
                    _stemControls[0].Waveform.Peaks = _playback.WaveformPeaks;
                    _stemControls[0].SourcePath = selected;
                    foreach (var control in _stemControls.Skip(1)) control.Waveform.Peaks = [];
                    foreach (var control in _stemControls.Skip(1)) control.SourcePath = null;
                }
                _stemStatus.Text = "Loading cached stems • original ready";
                // Zoom and view start are reset before RestoreTrackState runs, so anything it
                // restores is applied over these defaults.
                _waveform.HorizontalZoom = 1;
                _waveform.VerticalZoom = 1;
                _waveform.ViewStartMilliseconds = 0;
                RestoreTrackState(selected);
                RefreshLoop();
                RefreshClock();
                SaveSession();
                _status.Text = $"Loaded {Path.GetFileName(selected)}";
                if (rememberRecent)
                    RememberRecent(selected, false);
                // Stems and the recording take load in the background without being awaited, so
                // the method returns before they finish.
                _ = LoadCachedStemsAsync(selected, activateAfterCreation: false);
                _ = LoadRecordingTakeAsync(selected);
                UpdateLoopExportAvailability();
                return true;
            }
            catch (Exception exception)
            {
                ReportError($"Unable to open track: {exception.Message}", exception, "audio.track-open-failed");
                return false;
            }
            finally
            {
                _switchingTracks = false;
            }
        }

        /// <summary>
        /// Resets every display field tied to the loaded track, including all stem controls
        /// whatever their count, and the Audio lane. It does not stop playback; the callers in this
        /// file stop it first.
        /// </summary>
        private void ClearTrackDisplay()
        {
            _loadedTrackPath = null;
            SetStemFolder(null);
            _track.Text = "No track loaded";
            _compactTrack.Text = _track.Text;
            _position.Maximum = 1;
            _position.Value = 0;
            _waveform.Peaks = Array.Empty<float>();
            _displayedLaneName = "Main";
            _detailWaveformExportSource = null;
            _waveform.DurationMilliseconds = 0;
            _compactWaveform.Peaks = Array.Empty<float>();
            _compactWaveform.DurationMilliseconds = 0;
            foreach (var control in _stemControls) control.Waveform.Peaks = Array.Empty<float>();
            foreach (var control in _stemControls) control.SourcePath = null;
            if (_recordingControls is { } controls)
            {
                controls.Waveform.Peaks = Array.Empty<float>();
                controls.SourcePath = null;
            }
            _recordingTimelineOffsetMilliseconds = 0;
            _recordingSourceDurationMilliseconds = 0;
            _waveform.AmplitudeGain = 1d;
            SetNormalizationControl(false);
            _stemStatus.Text = "No cached stems";
            RefreshLoop();
            RefreshClock();
            UpdateLoopExportAvailability();
        }

        /// <summary>
        /// Pressing play/pause while recording ends the take and then pauses, and does not toggle.
        /// </summary>
        private void TogglePlayPause()
        {
            if (_recordingTake is not null)
            {
                FinalizeThenPauseAsync();
                return;
            }
            if (_playback.State == AudioOutputState.Playing)
            {
                _playback.Pause();
            }
            else
            {
                _ = TryStartPlaybackAsync();
            }
        }

        /// <summary>
        /// When PlayAsync returns false, the status explains an authorization restriction or a
        /// missing track. Other refusals leave the status unchanged. An unavailable output device
        /// is reported and a notice is shown without awaiting. Other exceptions fault the returned
        /// task.
        /// </summary>
        private async Task<bool> TryStartPlaybackAsync()
        {
            try
            {
                if (await _playback.PlayAsync())
                    return true;
                if (_playback.IsAuthorizationRestricted)
                {
                    _status.Text = _playback.AuthorizationMessage;
                }
                else if (_loadedTrackPath is null)
                {
                    _status.Text = "Open a track before playback";
                }
            }
            catch (AudioOutputUnavailableException exception)
            {
                ReportError(exception.Message, exception, "audio.output-unavailable");
                _ = ShowOutputUnavailableNoticeAsync(exception.Message);
            }
            return false;
        }

        private async Task FinalizeThenPauseAsync()
        {
            await StopRecordingAsync("Recording saved");
            _playback.Pause();
        }

        private void StopTransport()
        {
            if (_recordingTake is not null)
            {
                FinalizeThenStopAsync();
                return;
            }
            _playback.Stop();
        }

        private async Task FinalizeThenStopAsync()
        {
            await StopRecordingAsync("Recording saved");
            _playback.Stop();
        }

        /// <summary>
        /// The delta is in milliseconds and may be negative. For example, a position of 10000 with
        /// -5000 seeks to 5000. The clock is refreshed immediately rather than waiting for playback
        /// updates.
        /// </summary>
        private void SeekBy(long delta)
        {
            _playback.SeekMilliseconds(_playback.PositionMilliseconds + delta);
            RefreshClock();
        }

        /// <summary>
        /// Only whole values reach ApplyProcessing. A fractional value is replaced by its rounded
        /// value and this call applies nothing. AwayFromZero turns 2.5 into 3 and -2.5 into -3.
        /// </summary>
        private void ApplyPitchProcessing(ParitySlider slider)
        {
            var rounded = Math.Round(slider.Value, MidpointRounding.AwayFromZero);
            if (slider.Value != rounded)
            {
                slider.Value = rounded;
                return;
            }
            ApplyProcessing();
        }

        /// <summary>
        /// A history revision is captured before the new values are applied. Pitch and cents are
        /// cast to int, which truncates. Example displays: speed 0.85 shows as "85%", pitch 3 as
        /// "+3", -2 as "-2" and 0 as "0". The compact pitch slider is written only when it differs,
        /// and the track state save is queued.
        /// </summary>
        private void ApplyProcessing()
        {
            CaptureHistoryRevision("Speed or pitch change");
            _playback.SetProcessing(_speed.Value, (int)_pitch.Value, (int)_cents.Value);
            _speedDisplay.Text = $"{_speed.Value * 100:0}%";
            _semitonesDisplay.Text = $"{_pitch.Value:+0;-0;0}";
            _centsDisplay.Text = $"{_cents.Value:+0;-0;0}";
            _compactSpeedDisplay.Text = _speedDisplay.Text;
            _compactPitchDisplay.Text = _semitonesDisplay.Text;
            if (_compactPitch.Value != _pitch.Value) _compactPitch.Value = _pitch.Value;
            QueueCurrentTrackStateSave();
        }

        /// <summary>
        /// Pushes volume and mute to playback and mirrors them onto the compact controls and the
        /// mute button. MIDI feedback is skipped when the change came from MIDI input. Preferences
        /// are written only when the values differ.
        /// </summary>
        private void ApplyVolume()
        {
            _playback.SetVolume(_volume.Value, _muted);
            if (_compactVolume.Value != _volume.Value) _compactVolume.Value = _volume.Value;
            _volumeDisplay.Text = $"{_volume.Value:0}%";
            _compactVolumeDisplay.Text = _muted ? "MUTE" : _volumeDisplay.Text;
            SetMixerButtonState(_mute, _muted ? "mixerMuted" : "mixerNeutral");
            if (!_handlingMidiInput)
                SyncCs18Feedback();
            if (_preferences.MasterVolume == _volume.Value && _preferences.MasterMuted == _muted)
                return;
            var updated = _preferences with { MasterVolume = _volume.Value, MasterMuted = _muted };
            // `_preferences` is replaced only after the save succeeds. On failure it keeps the old
            // values, so the next call sees a difference and tries the save again.
            try
            {
                _preferencesStore.Save(updated);
                _preferences = updated;
            }
            catch (IOException)
            {
                ReportError("Could not save master volume.", eventName: "ui.warning");
            }
            catch (UnauthorizedAccessException)
            {
                ReportError("Could not save master volume.", eventName: "ui.warning");
            }
        }
    }
