/*
 * Drives the Preferences dialog and its settings maintenance actions. PreferencesController wraps
 * a PreferencesDraft and exposes the draft's controls, values and callbacks as forwarding
 * properties, so every handler shares one mutable state. Audio controls refresh the calibration
 * display only when the fingerprint of the selected route changes. The static helpers restore a
 * settings backup, reset all settings and pick the stem storage folder. Each holds
 * App.DeferExternalFilesForStorageOperation open while the file system dialogs run.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

internal static partial class ParityDialogs
{
    /// <summary>
    /// The Preferences handlers read and write the dialog's state, which <see cref="PreferencesDraft"/> holds
    /// (the same names in PascalCase); the audio-route readings are the draft's.
    /// </summary>
    private sealed partial class PreferencesController(PreferencesDraft draft)
    {
        /// <summary>
        /// Holds the fingerprint of the route whose calibration was last shown. It is null before
        /// the first sync, and also when the fingerprint could not be computed.
        /// </summary>
        private string? _shownRouteKey;

        /// <summary>
        /// Every property below reads through to the draft. The setters on initial,
        /// savingPreferences, detectingLatency and catalog write into the draft, so other code
        /// holding the same draft sees the changes.
        /// </summary>
        private Window window => draft.Window;
        private Window owner => draft.Owner;
        private DesktopPreferences initial { get => draft.Initial; set => draft.Initial = value; }
        private bool savingPreferences { get => draft.SavingPreferences; set => draft.SavingPreferences = value; }
        private bool detectingLatency { get => draft.DetectingLatency; set => draft.DetectingLatency = value; }
        private CheckBox manualCompensation => draft.ManualCompensation;
        private NumericUpDown compensation => draft.Compensation;
        private Dictionary<string, AudioLatencyCalibration> calibrations => draft.Calibrations;
        private TextBlock calibrationStatus => draft.CalibrationStatus;
        private ComboBox buffer => draft.Buffer;
        private TextBox stemPath => draft.StemPath;
        private ComboBox stemFormat => draft.StemFormat;
        private ComboBox scheme => draft.Scheme;
        private CheckBox equalizerEnabled => draft.EqualizerEnabled;
        private ComboBox equalizerPreset => draft.EqualizerPreset;
        private ComboBox trackEnd => draft.TrackEnd;
        private Dictionary<string, TextBox> colorBoxes => draft.ColorBoxes;
        private AudioDeviceCatalogSnapshot catalog { get => draft.Catalog; set => draft.Catalog = value; }
        private ComboBox asioDriver => draft.AsioDriver;
        private TextBlock effectiveBuffer => draft.EffectiveBuffer;
        private SettingsBackupService settingsBackupService => draft.SettingsBackupService;
        private Func<Window, DesktopPreferences, Task<bool>> saveWithStorageMove => draft.SaveWithStorageMove;
        private Func<Window, DesktopPreferences, Task<bool>> recoverDefaultStorage => draft.RecoverDefaultStorage;
        private Action<DesktopPreferences> savePreferences => draft.SavePreferences;
        private Action resetSettings => draft.ResetSettings;
        private Action beforeBackup => draft.BeforeBackup;
        private Action afterRestore => draft.AfterRestore;
        private Func<AudioDeviceCatalogSnapshot> refreshAudioDevices => draft.RefreshAudioDevices;
        private Func<string, string> showAsioControlPanel => draft.ShowAsioControlPanel;
        private Func<AudioDeviceConfiguration, Task<AudioLatencyCalibrationResult>> detectLatency => draft.DetectLatency;

        /// <summary>
        /// Reads the route currently chosen in the dialog's controls from the draft, not the saved
        /// preferences.
        /// </summary>
        private AudioDeviceConfiguration SelectedAudio() => draft.CurrentPreferenceAudio();

        /// <summary>
        /// The route fingerprint doubles as the key into the calibrations dictionary and as the
        /// change marker in SynchronizeAudioControls.
        /// </summary>
        private string CalibrationKey(AudioDeviceConfiguration configuration) => draft.AudioPreferencesFingerprint(configuration);

        private object AudioDiagnosticFields(AudioDeviceConfiguration configuration) => draft.AudioPreferenceDiagnosticFields(configuration);

        /// <summary>macOS capture runs in the capture helper and needs a recording device to open.</summary>
        private bool MacCaptureCanStart() => !draft.IsMac || catalog.Inputs.Count > 0;

        /// <summary>Whether starting capture asks the operating system for microphone access (macOS does).</summary>
        private bool MacCaptureAccessRequest() => draft.IsMac;

        /// <summary>
        /// First fills the route lists, then applies the backend choice, and syncs last so the
        /// check reads the selection that the first two calls left behind.
        /// </summary>
        private void PopulateAudioDevices()
        {
            draft.PopulatePreferenceAudioRoutes();
            draft.ApplyPreferenceBackend();
            SynchronizeAudioControls();
        }

        /// <summary>Shows the calibration of the selected route when the route has changed since it was last shown.</summary>
        internal void SynchronizeAudioControls()
        {
            // An ArgumentException from building the selected route is treated as having no key,
            // which forces a status refresh.
            string? key;
            try { key = CalibrationKey(SelectedAudio()); }
            catch (ArgumentException) { key = null; }
            // Skips the refresh only when a real key repeats. For example, with key "A" already
            // shown, a second call with "A" returns at once, while a change to "B" or a null key
            // updates the status.
            if (key is not null && string.Equals(key, _shownRouteKey, StringComparison.Ordinal))
                return;
            _shownRouteKey = key;
            draft.UpdateCalibrationStatus();
        }
    }

    /// <summary>
    /// Restores from the main window: the same window serves as both dialog parent and owner, there
    /// is no Preferences window to close, and the default backup service is used.
    /// </summary>
    private static Task RestoreSettings(Window owner, Func<bool> apply, Action after)
        => RestoreSettings(owner, owner, after, null, null, apply);

    /// <summary>Replaces the saved settings with a backup the operator picks, then reloads them.</summary>
    private static async Task RestoreSettings(Window window, Window owner, Action after, Action? close,
        SettingsBackupService? settingsBackupService, Func<bool>? apply = null)
    {
        // The deferral lives until the method returns, so it spans the picker, the confirmations
        // and the restore itself.
        using var deferred = App.DeferExternalFilesForStorageOperation();
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Restore MelbeFenoratory Pro settings",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("MelbeFenoratory Pro settings backup") { Patterns = new[] { "*.melbefen-settings" } } }
        });
        // The path is null when the picker is cancelled or the chosen item has no local path, and
        // nothing is changed in either case.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        if (await Confirm(window, "Restore settings",
                "Replace all Preferences, playlist/session state, per-track settings, and keyboard and external-control mappings with this backup?",
                "Restore") != true)
            return;
        // The apply callback runs before the restore and can cancel it by returning false.
        if (apply is not null && !apply()) return;
        try
        {
            (settingsBackupService ?? new SettingsBackupService(new DesktopPlatformPaths().ApplicationDataDirectory)).Restore(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SupportDiagnostics.Failure("settings.restore-failed", "Could not restore settings.", error);
            await Confirm(window, "Settings restore", $"Could not restore settings: {error.Message}", "Close");
            return;
        }
        // The Preferences window closes before the reload callback runs, so the final notice is
        // shown over owner rather than the closed window.
        close?.Invoke();
        after();
        await Confirm(owner, "Settings restore", "Settings restored.", "Close");
    }

    private static async Task ConfirmReset(Window owner, Action reset, Window? window)
    {
        // Asks over the Preferences window when one is given, otherwise over owner.
        if (await Confirm(window ?? owner, "Reset MelbeFenoratory Pro",
                "Reset all saved settings? Playlists, recent files, per-track state, keyboard and external-control mappings, window layout, and Preferences return to their defaults.",
                "Reset") != true)
            return;
        reset();
        window?.Close();
    }

    /// <summary>
    /// Lets the operator choose the stem storage folder, starting at the one in <paramref name="path"/>;
    /// when stem folders remain in the default location, offers to recover them into the chosen one.
    /// </summary>
    private static async Task PickStemFolderAsync(Window owner, TextBox path, Func<Task>? recoverDefaultStorage)
    {
        // Parents the picker on the window that contains the text box when there is one, so it
        // opens over Preferences instead of the main window.
        var dialogOwner = TopLevel.GetTopLevel(path) as Window ?? owner;
        // This scope covers only the picker, so the deferral has ended before the recovery prompt
        // appears.
        using (App.DeferExternalFilesForStorageOperation())
        {
            var provider = dialogOwner.StorageProvider;
            // The picker starts in the current folder only when that folder exists.
            var start = Directory.Exists(path.Text) ? await provider.TryGetFolderFromPathAsync(path.Text) : null;
            var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose default stem storage",
                AllowMultiple = false,
                SuggestedStartLocation = start
            });
            // A cancelled picker leaves the text box unchanged and skips recovery.
            if (folders.FirstOrDefault()?.TryGetLocalPath() is not { } selected) return;
            path.Text = selected;
        }
        // Recovery is offered only when a recovery callback exists, the chosen folder differs from
        // the default, and the default folder exists and is not empty.
        if (recoverDefaultStorage is null
            || StemStorageMigration.SameLocation(path.Text, PreferenceDefaults.StemStoragePath)
            || !Directory.Exists(PreferenceDefaults.StemStoragePath)
            || !Directory.EnumerateFileSystemEntries(PreferenceDefaults.StemStoragePath).Any())
            return;
        if (await Confirm(dialogOwner, "Recover default stem folders",
                "Stem folders remain in the default storage location. Apply the selected folder and move them into it?", "Recover") == true)
            await recoverDefaultStorage();
    }

    /// <summary>
    /// Divides by 1048576 (1024 × 1024) and keeps at most one decimal: 1572864 gives "1.5 MiB" and
    /// 1048576 gives "1 MiB". The separator follows the current culture.
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576d:0.#} MiB";
}
