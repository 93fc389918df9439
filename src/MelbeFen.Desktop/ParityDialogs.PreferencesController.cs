/*
 * Runs the preferences dialog's event handlers. These cover latency detection, which can also
 * start again after a buffer change, and building a DesktopPreferences value from the controls.
 * The class also handles saving (optionally with a storage move or a default-folder recovery),
 * backup, restore, reset, refreshing devices and closing. Two flags, detectingLatency and
 * savingPreferences, block re-entry while an await is pending. Latency results are kept in the
 * calibrations dictionary, keyed by CalibrationKey of the audio configuration. The initial
 * snapshot is replaced only after a save succeeds, so later storage-path comparisons use what was
 * last saved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

internal static partial class ParityDialogs
{
    private sealed partial class PreferencesController
    {
        internal async Task DetectLatency()
        {
            // Guards against re-entry: a second click while detection is awaiting returns at once.
            if (detectingLatency)
                return;

            detectingLatency = true;
            // Disabling the buffer picker stops BufferChanged from starting detection again
            // mid-run; the finally block turns it back on, including after early returns.
            buffer.IsEnabled = false;
            try
            {
                // Detection runs on a copy whose compensation is 0, and the calibration key comes
                // from that copy.
                AudioDeviceConfiguration selectedAudio = this.SelectedAudio() with
                {
                    LatencyCompensationMilliseconds = 0
                };
                string key = CalibrationKey(selectedAudio);
                AudioLatencyDetectionRoute route = AudioLatencyDetectionRouting.Create(
                    selectedAudio,
                    MacCaptureCanStart(),
                    MacCaptureAccessRequest());
                // The route message is shown before CanDetect is checked, so the user also sees
                // why detection is unavailable.
                calibrationStatus.Text = route.Message;
                if (!route.CanDetect)
                {
                    SupportDiagnostics.Warning(
                        "audio.latency-detection-unavailable",
                        route.Message,
                        AudioDiagnosticFields(selectedAudio));
                    return;
                }

                // The manual state and value are captured before the await so that edits made
                // during detection can be spotted afterwards.
                bool manualOverrideAtStart = manualCompensation.IsChecked == true;
                decimal? compensationAtStart = compensation.Value;
                AudioLatencyCalibrationResult result = await detectLatency(route.Configuration);
                // A manual entry made during detection wins. This applies if the override was
                // switched on mid-run or the value changed while it stayed on. The result is
                // dropped and the value is shown truncated: 12.7 shows "12 ms", and an empty box
                // shows "0 ms".
                if (manualCompensation.IsChecked == true
                    && (!manualOverrideAtStart || compensation.Value != compensationAtStart))
                {
                    calibrationStatus.Text = $"Manual override: {(int)compensation.Value.GetValueOrDefault()} ms";
                    return;
                }
                // If the device or buffer selection changed during the await, the result belongs
                // to another configuration and is dropped without touching the status text.
                if (!string.Equals(key, CalibrationKey(SelectedAudio()), StringComparison.Ordinal))
                    return;
                calibrationStatus.Text = result.Message;
                if (!result.Succeeded)
                {
                    SupportDiagnostics.Warning(
                        "audio.latency-detection-rejected",
                        result.Message,
                        AudioDiagnosticFields(selectedAudio));
                    return;
                }
                // A successful result goes both into the numeric box and into calibrations under
                // this key with a UTC timestamp, replacing any earlier entry.
                compensation.Value = result.CompensationMilliseconds;
                calibrations[key] = new AudioLatencyCalibration(
                    key,
                    result.CompensationMilliseconds,
                    result.Confidence,
                    DateTimeOffset.UtcNow);
                SupportDiagnostics.Information(
                    "audio.latency-detection-succeeded",
                    result.Message,
                    AudioDiagnosticFields(selectedAudio));
            }
            catch (Exception exception)
            {
                AudioDeviceConfiguration? selectedAudio = null;
                // SelectedAudio can throw ArgumentException here too; in that case the failure is
                // logged without audio fields rather than throwing from the catch block.
                try { selectedAudio = SelectedAudio(); } catch (ArgumentException) { }
                string diagnosticId = SupportDiagnostics.Failure(
                    "audio.latency-detection-failed",
                    "Latency detection failed unexpectedly.",
                    exception,
                    selectedAudio is null ? null : AudioDiagnosticFields(selectedAudio));
                // Only the first eight characters of the diagnostic ID are shown.
                calibrationStatus.Text =
                    $"Detection failed. Diagnostic ID: {diagnosticId[..8]}. Open Help > Create support log and retry.";
            }
            finally
            {
                detectingLatency = false;
                buffer.IsEnabled = true;
            }
        }

        /// <summary>
        /// This async void wrapper exists for event wiring; DetectLatency catches exceptions from
        /// its own body.
        /// </summary>
        internal async void DetectLatencyClick() => await DetectLatency();

        /// <summary>
        /// A device change only resynchronises the controls; unlike a buffer change, it never
        /// starts detection.
        /// </summary>
        internal void AudioDeviceChanged(object? sender, SelectionChangedEventArgs e) => SynchronizeAudioControls();

        internal async void BufferChanged(object? sender, SelectionChangedEventArgs e)
        {
            SynchronizeAudioControls();
            bool calibrated;
            // An ArgumentException from SelectedAudio ends the handler quietly without detecting.
            try { calibrated = calibrations.ContainsKey(CalibrationKey(SelectedAudio())); }
            catch (ArgumentException) { return; }
            // ShouldDetectLatencyAfterBufferChange decides, given the manual flag and whether this
            // configuration already has a stored calibration.
            if (!ShouldDetectLatencyAfterBufferChange(true, manualCompensation.IsChecked == true, calibrated))
                return;
            await DetectLatency();
        }
        internal DesktopPreferences CurrentPreferences()
        {
            // Colours start from the defaults with case-insensitive keys. Only boxes holding a
            // valid hex colour override them, so an invalid entry falls back to the default rather
            // than to the saved value.
            Dictionary<string, string> updated = PreferenceDefaults.StemColors.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            foreach ((string id, TextBox box) in colorBoxes)
            {
                if (PreferenceDefaults.IsHexColor(box.Text))
                    updated[id] = box.Text;
            }
            AudioDeviceConfiguration audio = SelectedAudio();
            if (manualCompensation.IsChecked == true)
                calibrations.Remove(CalibrationKey(audio));
            return initial with
            {
                StemStoragePath = string.IsNullOrWhiteSpace(stemPath.Text)
                    ? PreferenceDefaults.StemStoragePath
                    : stemPath.Text,
                StemFileFormat = stemFormat.SelectedIndex == 1 ? StemFileFormat.Wav : StemFileFormat.Flac,
                ColorScheme = scheme.SelectedItem as string ?? "Dark",
                StemColors = updated,
                DefaultEqualizerEnabled = equalizerEnabled.IsChecked == true,
                DefaultEqualizerPreset = equalizerPreset.SelectedItem as string ?? "Flat",
                PreferencesWidth = Math.Max(620, window?.Width ?? initial.PreferencesWidth),
                PreferencesHeight = Math.Max(540, window?.Height ?? initial.PreferencesHeight),
                PreferencesX = window?.Position.X ?? initial.PreferencesX,
                PreferencesY = window?.Position.Y ?? initial.PreferencesY,
                EndBehavior = trackEnd.SelectedIndex switch
                {
                    1 => TrackEndBehavior.Stop,
                    2 => TrackEndBehavior.PlayNext,
                    _ => TrackEndBehavior.Replay
                },
                AudioDevices = audio,
                AudioLatencyCalibrations = calibrations
            };
        }
        internal async Task<bool> SavePreferences(bool recoverDefault = false)
        {
            // A concurrent save returns false immediately. OnWindowClosing also uses this flag to
            // block closing.
            if (savingPreferences)
                return false;
            savingPreferences = true;
            if (window?.Content is Control content)
                content.IsEnabled = false;
            try
            {
                DesktopPreferences next = CurrentPreferences();
                // Recovering default folders is refused while the storage path differs from the
                // last saved one, so the new location must be applied first.
                if (recoverDefault && !StemStorageMigration.SameLocation(initial.StemStoragePath, next.StemStoragePath))
                {
                    await ShowNotice(window!, "Apply storage location first", "Apply or save the new storage location before recovering default stem folders.");
                    return false;
                }
                // The recovery or storage-move delegate is used when it is present; otherwise a
                // plain savePreferences call is made. This holds even when recovery was requested.
                // A delegate returning false leaves initial unchanged.
                if (recoverDefault ? recoverDefaultStorage is not null : saveWithStorageMove is not null)
                {
                    Func<Window, DesktopPreferences, Task<bool>> saveAction = recoverDefault
                        ? recoverDefaultStorage!
                        : saveWithStorageMove!;
                    if (!await saveAction(window!, next))
                        return false;
                }
                else
                    savePreferences(next);
                // Updating initial only after success keeps the later SameLocation comparisons
                // against the persisted path.
                initial = next;
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                await ShowNotice(window!, "Storage location", "Choose an ordinary, accessible local storage folder.");
                return false;
            }
            finally
            {
                savingPreferences = false;
                if (window?.Content is Control restoredContent)
                    restoredContent.IsEnabled = true;
            }
        }
        /// <summary>
        /// Passes a callback that saves the dialog's current values; BackupSettings decides when to
        /// call it.
        /// </summary>
        internal async void BackupClick()
            => await BackupSettings(
                window!,
                () => SavePreferences(),
                beforeBackup!,
                settingsBackupService);
        /// <summary>
        /// Restore receives a callback that closes this dialog.
        /// </summary>
        internal async void RestoreClick()
            => await RestoreSettings(window!, owner!, afterRestore!, () => window?.Close(), settingsBackupService);
        internal void ResetClick()
        {
            // Reset discards the dialog's unsaved values and closes.
            resetSettings();
            window?.Close();
        }
        internal async Task RecoverDefaultClick()
        {
            await SavePreferences(recoverDefault: true);
        }
        internal void RefreshAudioDevicesClick()
        {
            // Refreshed devices are ordered before the pickers are repopulated.
            catalog = AudioDeviceOrdering.Order(SafeRefreshAudioDevices(refreshAudioDevices));
            PopulateAudioDevices();
        }
        internal void ShowAsioControlPanelClick()
        {
            // Acts only when a driver is selected; a null reply from the panel call is replaced by
            // a generic completion message.
            if (asioDriver.SelectedItem is string driver)
                effectiveBuffer.Text = showAsioControlPanel(driver) ?? "ASIO driver settings request completed.";
        }
        internal void CloseClick() => window.Close();
        internal void OnWindowClosing(object? sender, WindowClosingEventArgs args)
        {
            // Closing is cancelled while a save is in progress, because the content is disabled
            // and the save is still pending.
            if (savingPreferences)
                args.Cancel = true;
        }
        internal async void SaveClick() => await SavePreferences();
        internal async void SaveAndCloseClick()
        {
            // The dialog closes only when the save reports success, so rejected or failed saves
            // keep it open.
            if (await SavePreferences())
                window.Close();
        }
    }
}
