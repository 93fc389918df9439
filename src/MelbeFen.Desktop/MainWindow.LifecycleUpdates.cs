/*
 * Handles the main window's lifecycle and settings actions: choosing controls in external-control
 * Learn mode, support and help actions, offering updates, saving and applying preferences,
 * resetting or reloading saved settings, confirming close, saving playlists, switching compact
 * layouts, and exporting the selected loop. Preference writes go through TrySavePreferences, which
 * both SavePreferences and OfferUpdateAsync call, and it replaces the shared _preferences field
 * only after the store write succeeds. PrepareUpdateExit sets _updateExitSessionSaved, and
 * OnClosing reads it so the session is not saved a second time. Most playlist and settings
 * operations call CancelFolderImportForPlaylistChange before doing anything else.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Platform.Mac;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// _volume and _compactVolume both map to the Volume target, so the same assignment can be
    /// learned from either the full or the compact layout. Mute is registered as a keyboard action
    /// rather than a continuous target.
    /// </summary>
    private void RegisterPrimaryExternalLearnTargets()
    {
        RegisterExternalLearnTarget(_position, new("Scrub absolute", null, ContinuousControlTarget.ScrubAbsolute));
        RegisterExternalLearnTarget(_speed, new("Speed", null, ContinuousControlTarget.Speed));
        RegisterExternalLearnTarget(_pitch, new("Pitch semitones", null, ContinuousControlTarget.PitchSemitones));
        RegisterExternalLearnTarget(_cents, new("Pitch cents", null, ContinuousControlTarget.PitchCents));
        RegisterExternalLearnTarget(_volume, new("Global volume", null, ContinuousControlTarget.Volume));
        RegisterExternalLearnTarget(_compactVolume, new("Global volume", null, ContinuousControlTarget.Volume));
        RegisterExternalLearnTarget(_masterPan, new("Global pan", null, ContinuousControlTarget.Pan));
        RegisterExternalLearnTarget(_mute, new("Global mute", KeyboardAction.Mute));
    }

    /// <summary>
    /// The handler runs in the tunnel phase with handledEventsToo set, so it sees the press before
    /// the control does, even when another handler has already handled it. Marking the event
    /// handled in Learn mode keeps the click from moving the fader or toggling the button.
    /// </summary>
    private void RegisterExternalLearnTarget(Control control, DesktopExternalLearnTarget target)
    {
        _externalLearnControls.Add(control);
        control.AddHandler(InputElement.PointerPressedEvent, (_, eventArgs) =>
        {
            // Comparing with "!= true" treats a missing editor the same as an inactive Learn mode,
            // and in both cases the press passes through unchanged.
            if (_externalControlEditor?.InterfaceLearnModeActive != true)
                return;
            eventArgs.Handled = true;
            _externalControlEditor.SelectInterfaceTarget(target);
        }, RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// Adds or removes the style class on every registered control, so the theme can highlight
    /// eligible targets only while Learn mode is on.
    /// </summary>
    private void ExternalInterfaceLearnModeChanged(bool active)
    {
        foreach (var control in _externalLearnControls)
            if (active) control.Classes.Add("externalLearnTarget");
            else control.Classes.Remove("externalLearnTarget");
        _status.Text = active ? "External-control Learn mode: click an eligible button, fader, or knob" : "Ready";
    }

    private void ShowAboutDialog()
    {
        ParityDialogs.ShowAbout(this);
    }

    private async Task CreateSupportLogAsync()
    {
        // Disposed on every exit path, including cancelled dialogs and caught exceptions.
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        try
        {
            var preview = await SupportDiagnostics.PrepareSupportBundleAsync();
            // If the user dismisses the preview, the method returns before any save picker is
            // shown.
            if (!await new SupportBundlePreviewWindow(preview).ShowDialog<bool>(this))
                return;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Create MelbeFenoratory support log",
                SuggestedFileName = $"MelbeFenoratory-Pro-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                DefaultExtension = "zip",
                FileTypeChoices = [SupportLogFiles]
            });
            // A cancelled picker, or a picked item with no local file path, ends the method
            // silently.
            if (file?.TryGetLocalPath() is not { } path)
                return;
            SupportDiagnostics.Information("support.bundle-requested", "User requested a support log bundle.");
            await preview.SaveAsync(path);
            _status.Text = $"Support log created: {Path.GetFileName(path)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or System.Security.SecurityException)
        {
            // Only the listed I/O and security exception types are reported here; any other
            // exception propagates to the caller.
            ReportError($"Could not create support log: {ex.Message}", ex, "support.bundle-failed");
        }
    }

    private void OpenDiagnosticLogFolder()
    {
        try
        {
            // A false result from Reveal is reported without a log key, while the listed
            // exceptions are reported with the support.log-folder-failed key.
            if (!new MacFileRevealService().Reveal(SupportDiagnostics.CurrentLogPath))
                ReportError("Could not reveal the diagnostic log folder.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ReportError($"Could not open diagnostic log folder: {ex.Message}", ex, "support.log-folder-failed");
        }
    }

    private void OpenHelp()
    {
        // The help page is resolved relative to the application's base directory, not the working
        // directory.
        var path = Path.Combine(AppContext.BaseDirectory, "help", "melbefen-help.html");
        if (!File.Exists(path))
        {
            ReportError("The installed help file is missing.");
            return;
        }
        new MacPlatformLauncher().OpenUri(new Uri(path));
    }

    /// <summary>
    /// The optional start delegate stands in for Process.Start. On Windows, UseShellExecute hands
    /// the URL to the default browser and the returned process is not checked. On other systems, a
    /// false result from the launcher becomes an IOException.
    /// </summary>
    internal static void OpenUpdateBrowser(Uri uri, Func<ProcessStartInfo, Process?>? start = null)
    {
        if (OperatingSystem.IsWindows())
        {
            (start ?? Process.Start)(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        else if (!new MacPlatformLauncher().OpenUri(uri))
        {
            throw new IOException("Could not open the download page.");
        }
    }

    /// <summary>
    /// The failure is always logged. A dialog appears only for a manual check while the window is
    /// visible, so background checks fail quietly apart from the log.
    /// </summary>
    private async Task ReportUpdateCheckAsync(bool manual, string message)
    {
        ReportError(message, null, "updates.check-failed");
        if (manual && IsVisible)
            await ParityDialogs.ShowNotice(this, "Check for updates", message);
    }

    /// <summary>True only for the same numbered release; a newer release is offered normally.</summary>
    internal static bool IsIgnoredUpdate(DesktopPreferences preferences, string version, int revision)
        => preferences.IgnoredUpdateVersion?.Split('+')[0] == version.Split('+')[0] && preferences.IgnoredUpdateRevision == revision;

    /// <summary>
    /// Manual checks ignore the stored ignore choice. While the window is hidden, the method only
    /// sets the status and leaves preferences unchanged.
    /// </summary>
    private async Task OfferUpdateAsync(bool manual, string version, int revision, string details, Func<Task>? updateNow)
    {
        if (!manual && IsIgnoredUpdate(_preferences, version, revision))
            return;
        if (!IsVisible)
        {
            _status.Text = "Update available";
            return;
        }
        // With no updateNow callback, the dialog is skipped and the choice counts as Later, which
        // then clears any stored ignore.
        var choice = updateNow is null ? UpdateChoice.Later : await ParityDialogs.ShowUpdateAvailable(this, version, revision, details);
        if (choice == UpdateChoice.UpdateNow)
        {
            // The method returns before saving preferences, so choosing UpdateNow leaves the
            // stored ignore choice as it was.
            await updateNow!();
            return;
        }
        // Build metadata after '+' is dropped: "2.1.0+abc" with revision 5 is stored as "2.1.0"/5.
        // Choosing Later resets the pair to null/0, so the next automatic check offers the update
        // again.
        TrySavePreferences(choice == UpdateChoice.IgnoreUpdate
            ? _preferences with { IgnoredUpdateVersion = version.Split('+')[0], IgnoredUpdateRevision = revision }
            : _preferences with { IgnoredUpdateVersion = null, IgnoredUpdateRevision = 0 });
    }

    /// <summary>
    /// Signals failure by throwing IOException rather than returning a value, so the caller must
    /// catch it and not launch the installer.
    /// </summary>
    internal void PrepareUpdateExit()
    {
        if (_recordingTake is not null || _finalizingRecording)
            throw new IOException("Stop recording before installing the update.");
        CancelFolderImportForPlaylistChange();
        SaveCurrentTrackState();
        if (!SaveSession())
            throw new IOException("Could not save the session for recovery. The update was not launched. Check available storage or permissions, then try again.");
        // OnClosing returns early when this flag is set, so the session saved here is not
        // overwritten during the update exit.
        _updateExitSessionSaved = true;
    }

    /// <summary>
    /// Copies the update-ignore and discovery fields from the current _preferences, so a
    /// preferences object prepared elsewhere cannot overwrite them with older values.
    /// </summary>
    private void SavePreferences(DesktopPreferences preferences)
    {
        TrySavePreferences(preferences with { IgnoredUpdateVersion = _preferences.IgnoredUpdateVersion, IgnoredUpdateRevision = _preferences.IgnoredUpdateRevision,
            BetaDiscoveryVersion = _preferences.BetaDiscoveryVersion, BetaDiscoveryRevision = _preferences.BetaDiscoveryRevision,
            ProDiscoveryVersion = _preferences.ProDiscoveryVersion, ProDiscoveryRevision = _preferences.ProDiscoveryRevision });
    }

    private bool TrySavePreferences(DesktopPreferences preferences)
    {
        try
        {
            // Compare semantic route values; null-vs-default is not an audible or recording change.
            var previous = (_preferences.AudioDevices ?? new AudioDeviceConfiguration()).Validate();
            // Validate runs on both sides, so a null configuration and a default one compare as
            // equal and do not trigger reconfiguration.
            var next = (preferences.AudioDevices ?? new AudioDeviceConfiguration()).Validate();
            // The meter is restarted only in input-meter mode, while capturing and not recording,
            // and only when the route has actually changed.
            var restartMeter = _inputMeterMode && _recordingTake is null && _playback.IsCapturing && next != previous;
            if (restartMeter)
                _playback.StopCapture();
            if (next != previous)
                _playback.ConfigureAudio(next);
            // _preferences is replaced only after this write succeeds; when it throws, the
            // in-memory preferences keep their previous values.
            _preferencesStore.Save(preferences);
            _preferences = preferences;
            ApplyTheme(preferences.ColorScheme);
            ApplyAppearancePreferences();
            _status.Text = "Preferences saved";
            // The restart runs after the new configuration and the stored preferences are in
            // place, and it is not awaited.
            if (restartMeter)
                _ = StartInputMeterAsync();
            return true;
        }
        catch (IOException) { ReportError("Could not save preferences."); }
        catch (UnauthorizedAccessException) { ReportError("Could not save preferences."); }
        catch (Exception ex) { ReportError($"Audio settings could not be applied: {ex.Message}", ex, "audio.settings-apply-failed"); }
        // Any caught failure lands here. Exceptions other than I/O or access errors, such as those
        // from applying the audio configuration, are reported as audio errors.
        return false;
    }

    /// <summary>
    /// Only entries that pass the hex check are applied. A stem without a valid entry keeps its
    /// current brush rather than being reset. The recording lane reads the "Recording" key.
    /// </summary>
    private void ApplyAppearancePreferences()
    {
        foreach (var stem in _stemControls)
        {
            if (_preferences.StemColors.TryGetValue(stem.Name, out var hex) && PreferenceDefaults.IsHexColor(hex))
            {
                var brush = Brush.Parse(hex);
                stem.Label.Foreground = brush;
                stem.Waveform.WaveColor = brush;
            }
        }
        if (_recordingControls is { } recording && _preferences.StemColors.TryGetValue("Recording", out var recordingHex) && PreferenceDefaults.IsHexColor(recordingHex))
        {
            recording.Label.Foreground = Brush.Parse(recordingHex);
            recording.Waveform.WaveColor = Brush.Parse(recordingHex);
        }
    }

    /// <summary>
    /// Resets the stores first and then the in-memory state. If an I/O or access error occurs
    /// partway through, the stores already reset stay reset but no in-memory state is changed.
    /// </summary>
    private void ResetSavedSettings()
    {
        CancelFolderImportForPlaylistChange();
        try
        {
            _preferencesStore.Delete();
            _keyboardMappingStore.Reset();
            _keyboardProfileStore.Reset();
            DesktopExternalControlStore.Reset(_externalControlsPath);
            // Both the configured external-control file and an "external-control.json" file in the
            // same directory are reset.
            DesktopExternalControlStore.Reset(Path.Combine(Path.GetDirectoryName(_externalControlsPath)!,
                "external-control.json"));
            _externalControls = new ExternalControlSettings(false, "", "Generic MIDI Learn");
            // Called after the external-control settings are replaced with disabled defaults.
            DisconnectMidi();
            _keyboardMapping = KeyboardMapping.Defaults;
            _keyboardOverrides = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>();
            _keyboardProfiles = new DesktopKeyboardProfileState(KeyboardMappingPresets.Names[0],
                new Dictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>>());
            _preferences = DesktopPreferences.Default;
            ApplyTheme(_preferences.ColorScheme);
            _muted = _preferences.MasterMuted;
            _volume.Value = _preferences.MasterVolume;
            // Applied after both _muted and the volume slider have taken their default values.
            ApplyVolume();
            _trackStates.Clear();
            _playlist.Clear();
            _playlistPath = null;
            _playlistIsDirty = false;
            RefreshPlaylist();
            _status.Text = "Saved settings reset";
        }
        catch (IOException) { ReportError("Could not reset saved settings."); }
        catch (UnauthorizedAccessException) { ReportError("Could not reset saved settings."); }
    }

    /// <summary>
    /// The SaveSession result is ignored here, so a failed session save does not stop the backup.
    /// </summary>
    private void SaveSettingsForBackup()
    {
        SaveCurrentTrackState();
        SaveSession();
    }

    /// <summary>
    /// Playback is stopped and the track, stem folder and playlist are cleared before the reloaded
    /// stores are read. RestoreSession runs last so it sees the restored preferences and mappings.
    /// There is no catch, so store errors propagate to the caller.
    /// </summary>
    private void ReloadRestoredSettings()
    {
        CancelFolderImportForPlaylistChange();
        _playback.Stop();
        _loadedTrackPath = null;
        SetStemFolder(null);
        _playlist.Clear();
        _trackStates.Clear();
        _preferences = _preferencesStore.Load();
        RefreshRecentMenus();
        _muted = _preferences.MasterMuted;
        _volume.Value = _preferences.MasterVolume;
        ApplyVolume();
        var state = _keyboardMappingStore.Load();
        _keyboardMapping = state.Mapping;
        _keyboardOverrides = state.Overrides;
        _keyboardProfiles = _keyboardProfileStore.Load();
        _externalControls = LoadExternalControls();
        ConnectMidi();
        ApplyTheme(_preferences.ColorScheme);
        ApplyAppearancePreferences();
        RestoreSession();
        _status.Text = "Settings restored";
    }

    /// <summary>
    /// Both stores are written before any in-memory field changes, so a failed write leaves the
    /// active shortcuts as they were.
    /// </summary>
    private void SaveKeyboardMappings(IReadOnlyDictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>> overrides, DesktopKeyboardProfileState profiles)
    {
        try
        {
            _keyboardMappingStore.Save(overrides);
            _keyboardProfileStore.Save(profiles);
            // Copies the overrides into a new dictionary, so later changes to the caller's
            // collection do not affect the active mapping.
            _keyboardOverrides = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>(overrides);
            _keyboardProfiles = profiles;
            _keyboardMapping = KeyboardMapping.WithOverrides(_keyboardOverrides);
            _status.Text = "Keyboard shortcuts saved";
        }
        catch (IOException) { ReportError("Could not save keyboard shortcuts."); }
        catch (UnauthorizedAccessException) { ReportError("Could not save keyboard shortcuts."); }
        catch (ArgumentException) { ReportError("Keyboard shortcut mapping is invalid."); }
    }

    /// <summary>
    /// As an async void handler, it must set e.Cancel before its first await, because the close
    /// proceeds once the handler returns to the caller.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        CancelFolderImportForPlaylistChange();
        if (_finalizingRecording || _recordingTake is not null)
        {
            // The close is cancelled and then posted again after the recording stops; on the
            // second pass no take is active. If stopping fails, the window stays open.
            e.Cancel = true;
            if (!await StopRecordingAsync("Recording saved before exit"))
                return;
            Dispatcher.UIThread.Post(Close);
            return;
        }
        if (_updateExitSessionSaved)
            return;
        SaveCurrentTrackState();
        // A failed session save blocks closing only when a non-empty playlist has unsaved changes;
        // in every other case the window closes anyway.
        if (!SaveSession() && _playlistIsDirty && _playlist.Paths.Count > 0)
        {
            e.Cancel = true;
            ReportError("Could not save the session for recovery. The window remains open. Check available storage or permissions, then close again.");
        }
    }

    /// <summary>
    /// Returns true when it is fine to proceed. A clean or empty playlist needs no prompt. Yes
    /// returns the Save As result, No proceeds without saving, and a null answer (cancel) returns
    /// false.
    /// </summary>
    private async Task<bool> ConfirmPlaylistSaveAsync()
    {
        CancelFolderImportForPlaylistChange();
        if (!_playlistIsDirty || _playlist.Paths.Count == 0) return true;
        var answer = await ParityDialogs.ConfirmPlaylistSave(this);
        return answer == true ? await SavePlaylistAsAsync() : answer is not null;
    }

    private void OpenSelectedTrackFolder()
    {
        var path = _playlist.SelectedPath;
        if (path is null)
            return;
        if (!new MacFileRevealService().Reveal(path))
            ReportError("Could not reveal the selected track in Finder.");
    }

    /// <summary>
    /// Walks up the visual tree from the event source to the enclosing ListBoxItem and returns -1
    /// when the source is not inside one.
    /// </summary>
    private int PlaylistIndexFromSource(object? source)
    {
        Control? control = source as Control;
        while (control is not null && control is not ListBoxItem)
            control = control.GetVisualParent() as Control;
        return control is null ? -1 : _playlistView.IndexFromContainer(control);
    }

    /// <summary>
    /// Passing save as false applies the mode without writing the session, for example while a
    /// session is being restored.
    /// </summary>
    private void ApplyCompactPlaylist(bool compact, bool save = true)
    {
        _compactPlaylist = compact;
        _playlistView.Classes.Set("compact", compact);
        _status.Text = compact ? "Compact playlist enabled" : "Compact playlist disabled";
        if (save) SaveSession();
    }

    /// <summary>
    /// Bounds are captured before the mode changes, so the size and position of the mode being left
    /// are recorded.
    /// </summary>
    private void ApplyCompactApplication(bool compact, bool save = true)
    {
        CaptureActiveWindowBounds();
        _compactApplication = compact;
        if (_mainMenu is not null) _mainMenu.IsVisible = !compact;
        if (_mainContent is not null) _mainContent.IsVisible = !compact;
        if (_compactContent is not null) _compactContent.IsVisible = compact;
        if (_compactApplicationMenuItem is not null) _compactApplicationMenuItem.IsChecked = compact;
        // Returning to the Normal state lets the width, height and position below take effect even
        // when the window was maximized.
        WindowState = WindowState.Normal;
        // Minimum sizes are 605 by 250 in compact mode and 1180 by 700 in full mode, and both drop
        // to 0 when container layout is enabled.
        MinWidth = _containerLayoutEnabled ? 0 : compact ? 605 : 1180;
        MinHeight = _containerLayoutEnabled ? 0 : compact ? 250 : 700;
        Width = compact ? _compactWindowWidth : _fullWindowWidth;
        Height = compact ? _compactWindowHeight : _fullWindowHeight;
        // The window is moved only when a position has been recorded for the target mode.
        if ((compact ? _compactWindowPosition : _fullWindowPosition) is { } placement) Position = placement;
        _status.Text = compact ? "Minimal application enabled" : "Minimal application disabled";
        if (save) SaveSession();
    }

    private async Task<bool> SavePlaylistAsAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        CancelFolderImportForPlaylistChange();
        if (_playlist.Paths.Count == 0)
        {
            ReportError("Playlist is empty.");
            return false;
        }
        var options = new FilePickerSaveOptions
        {
            Title = "Save playlist", SuggestedFileName = "MelbeFenoratory-Pro-playlist.m3u8",
            DefaultExtension = "m3u8", FileTypeChoices = PlaylistFileTypes
        };
        // When _playlistSavePathPicker is set, it replaces the platform save picker and returns
        // the path directly.
        var path = _playlistSavePathPicker is null
            ? await StorageProvider.SaveFilePickerAsync(options) is { } picked
                ? picked.TryGetLocalPath()
                : null
            : await _playlistSavePathPicker(options);
        // A null path means the user cancelled, which the caller sees as false, the same as a
        // failed save.
        if (path is null) return false;
        try
        {
            PlaylistFile.Save(path, _playlist.Paths);
            // The full path is stored, so later references do not depend on the current directory.
            _playlistPath = Path.GetFullPath(path);
            _playlistIsDirty = false;
            RememberRecent(path, true);
            SaveSession();
            _status.Text = $"Saved {Path.GetFileName(path)}";
            return true;
        }
        catch (Exception ex)
        {
            ReportError($"Could not save playlist: {ex.Message}", ex, "playlist.save-failed");
            return false;
        }
    }

    /// <summary>
    /// The Pro check runs both before and after the file picker, and any active recording is
    /// stopped before the loop is read.
    /// </summary>
    private async Task ExportLoopAsync()
    {
        if (!RequireProAuthorization())
            return;
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        if (_recordingTake is not null) await StopRecordingAsync("Recording saved");
        var source = _detailWaveformExportSource;
        // A missing source file gets its own message; any other failure, including no source, is
        // reported as an invalid loop.
        if (source is not { IsAvailable: true } || !PlaybackTimeline.IsValidLoop(_playback.LoopStartMilliseconds, _playback.LoopEndMilliseconds, _playback.LengthMilliseconds))
        {
            ReportError(source is { IsAvailable: false } ? $"Could not export {source.DisplayName}: its backing audio file is missing." : "Set a valid loop before exporting.");
            return;
        }
        // Maps the timeline loop onto positions in the source file and rejects loops that fall
        // outside the loaded waveform.
        if (!source.TryMapTimelineLoop(_playback.LoopStartMilliseconds, _playback.LoopEndMilliseconds, out var sourceStart, out var sourceEnd))
        {
            ReportError($"Selected loop must be inside the loaded {source.DisplayName} waveform.");
            return;
        }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export selected loop", SuggestedFileName = source.SuggestedFileName, DefaultExtension = "wav",
            FileTypeChoices = [
                new("WAV audio") { Patterns = ["*.wav"] },
                new("AIFF audio") { Patterns = ["*.aiff"] },
                new("Ogg Vorbis") { Patterns = ["*.ogg"] }]
        });
        var path = file?.TryGetLocalPath();
        if (path is null)
            return;
        // Re-check immediately before work may be handed to a long-running operation.
        if (!RequireProAuthorization())
            return;
        try
        {
            _status.Text = "Exporting selected loop...";
            // The displayed volume is passed as gain only when normalization is shown; otherwise
            // the gain is 1. Output normalization is always requested.
            var (normalize, volume) = DisplayedNormalization();
            await new LoopExporter().ExportAsync(source.SourcePath, path, sourceStart, sourceEnd,
                normalize ? volume : 1, normalizeOutput: true);
            _status.Text = $"Exported {Path.GetFileName(path)}";
        }
        catch (Exception ex) { ReportError($"Could not export loop: {ex.Message}", ex, "audio.loop-export-failed"); }
    }
}
