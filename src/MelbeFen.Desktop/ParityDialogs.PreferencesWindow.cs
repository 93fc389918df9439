/*
 * Builds and shows the modal preferences dialog. It creates one selector per setting from the
 * initial preferences and hands them all to a PreferencesDraft. A PreferencesController reads them
 * back when saving, closing or syncing the audio section. The audio selectors are cross-wired: a
 * change of backend, source, device, channel mode or ASIO driver goes into an
 * AudioSourceSelectionState and then repopulates the dependent lists, while two local flags mute
 * these handlers during filling done in code. The dialog is shown without awaiting, so the method
 * returns while it is still open.
 */
namespace MelbeFen.Desktop;

using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Avalonia.Platform.Storage;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

internal static partial class ParityDialogs
{
    /// <summary>
    /// The optional callbacks switch features on. Without recoverDefaultStorage the Storage tab
    /// gets no recovery action, and a null settingsBackupService makes backup build its own
    /// service.
    /// </summary>
    public static void ShowPreferences(Window owner, DesktopPreferences initial, Action<DesktopPreferences> savePreferences,
        Action resetSettings, Action beforeBackup, Action afterRestore,
        Func<AudioDeviceCatalogSnapshot> refreshAudioDevices, Func<string, AsioDriverDescriptor> getAsioDriverDetails,
        Func<string, string> showAsioControlPanel,
        Func<AudioDeviceConfiguration, Task<AudioLatencyCalibrationResult>> detectLatency,
        Func<Window, DesktopPreferences, Task<bool>>? saveWithStorageMove = null,
        Func<Window, DesktopPreferences, Task<bool>>? recoverDefaultStorage = null,
        SettingsBackupService? settingsBackupService = null,
        Func<ModelCacheInventory>? measureModelCache = null,
        Func<CacheClearResult>? clearModelCache = null)
    {
        var stemPath = PreferenceTextBox(initial.StemStoragePath, 360);
        var stemFormat = CreateStemFormatSelector(initial.StemFileFormat);
        var scheme = new ComboBox { ItemsSource = new[] { "Dark", "Light" }, SelectedItem = initial.ColorScheme,
            Margin = new Thickness(0, 7, 0, 18) };
        var equalizerEnabled = new CheckBox { Content = "Enable equalizer when a track has no saved settings",
            IsChecked = initial.DefaultEqualizerEnabled, Margin = new Thickness(0, 10, 0, 8) };
        var equalizerPreset = new ComboBox { ItemsSource = new[] { "Flat", "Guitar Focus", "Vocal Reduce", "Bass Focus", "Treble Focus" },
            SelectedItem = initial.DefaultEqualizerPreset, Margin = new Thickness(0, 7, 0, 8) };
        var trackEnd = new ComboBox { ItemsSource = new[] { "Replay track from start", "Stop playback", "Play next track" },
            SelectedIndex = initial.EndBehavior switch { TrackEndBehavior.Stop => 1, TrackEndBehavior.PlayNext => 2, _ => 0 },
            Margin = new Thickness(0, 7, 0, 8) };
        // Without saved audio settings the dialog starts from a fixed route: loopback backend,
        // input source, stereo, 48000 Hz and 24-bit PCM.
        var audio = initial.AudioDevices ?? new AudioDeviceConfiguration(AudioBackendKind.WindowsLoopback, null, null,
            AudioSourceKind.Input, RecordingChannelMode.Stereo, 48000, PcmBitDepth.Int24, 100, null, 0, 0, -12d, 0, 0, 0, 0d);
        // Device lists are read once here and ordered. The same snapshot serves every selector
        // until a confirmed refresh replaces it in ConfirmAudioRefresh.
        AudioDeviceCatalogSnapshot catalog = AudioDeviceOrdering.Order(SafeRefreshAudioDevices(refreshAudioDevices));
        var isMac = OperatingSystem.IsMacOS();
        // On macOS there is a single Core Audio entry and the box is disabled. Elsewhere index 1
        // means ASIO, so a saved ASIO backend selects it and any other backend falls to index 0.
        var backend = new ComboBox { ItemsSource = isMac
                ? new[] { "Core Audio" } : new[] { "Windows audio (WASAPI)", "ASIO" },
            SelectedIndex = isMac || audio.Backend != AudioBackendKind.Asio ? 0 : 1, IsEnabled = !isMac };
        var output = new ComboBox();
        // Capturing playback output is offered only off macOS, and index 1 stands for it. That is
        // why later code tests SelectedIndex == 1 && !isMac.
        var sourceKind = new ComboBox { ItemsSource = isMac
                ? new[] { "Recording input" }
                : new[] { "Recording input (microphone, line-in, or Stereo Mix)", "Playback output (Windows loopback)" },
            SelectedIndex = !isMac && audio.SourceKind == AudioSourceKind.CapturedOutput ? 1 : 0, IsEnabled = !isMac };
        var input = new ComboBox();
        var inputChannel = new ComboBox();
        // One channel offset per input entry. AutomaticLatency reads it by the input box's index
        // and uses 0 past its end.
        var inputChannelOffsets = new int[1];
        var inputRouteStatus = new TextBlock { TextWrapping = TextWrapping.Wrap }; inputRouteStatus.Classes.Add("subtle");
        var channelMode = new ComboBox { ItemsSource = new[] { "Mono", "Stereo" }, SelectedIndex = audio.ChannelMode == RecordingChannelMode.Mono ? 0 : 1 };
        // The rate is selected by matching item text, so a saved 48000 selects "48000 Hz".
        var sampleRate = new ComboBox { ItemsSource = new[] { "44100 Hz", "48000 Hz", "96000 Hz" }, SelectedItem = $"{audio.SampleRate} Hz" };
        var bitDepth = new ComboBox { ItemsSource = new[] { "16-bit PCM", "24-bit PCM" }, SelectedIndex = audio.BitDepth == PcmBitDepth.Int16 ? 0 : 1 };
        // A stored frame count of 0 is shown as 1024 frames in the macOS buffer list.
        var bufferFrames = audio.BufferFrames == 0 ? 1024 : audio.BufferFrames;
        // macOS buffers are listed in frames and other platforms in milliseconds. Either way the
        // item is chosen by exact text, for example "256 frames" or "100 ms".
        var buffer = new ComboBox { ItemsSource = isMac
            ? new[] { "64 frames", "128 frames", "256 frames", "512 frames", "1024 frames", "2048 frames" }
            : new[] { "20 ms", "50 ms", "100 ms", "200 ms" }, SelectedItem = isMac ? $"{bufferFrames} frames" : $"{audio.BufferMilliseconds} ms" };
        var asioDriver = new ComboBox(); var asioInput = new ComboBox(); var asioOutput = new ComboBox();
        var compensation = new NumericUpDown
        {
            Minimum = -500, Maximum = 500, Increment = 1,
            Value = audio.LatencyCompensationMilliseconds
        };
        var manualCompensation = new CheckBox
        {
            Content = "Manual override",
            IsChecked = false
        };
        compensation.IsEnabled = false;
        // The draft holds every control and callback so that the controller and the local
        // functions below share one state. Fields that need controls created later are assigned
        // further down.
        var draft = new PreferencesDraft { Owner = owner, Initial = initial, SavePreferences = savePreferences, ResetSettings = resetSettings,
            BeforeBackup = beforeBackup, AfterRestore = afterRestore, RefreshAudioDevices = refreshAudioDevices, GetAsioDriverDetails = getAsioDriverDetails,
            ShowAsioControlPanel = showAsioControlPanel, DetectLatency = detectLatency, SaveWithStorageMove = saveWithStorageMove,
            RecoverDefaultStorage = recoverDefaultStorage, SettingsBackupService = settingsBackupService, StemPath = stemPath, StemFormat = stemFormat,
            Scheme = scheme, EqualizerEnabled = equalizerEnabled, EqualizerPreset = equalizerPreset, TrackEnd = trackEnd, Audio = audio,
            Catalog = catalog, IsMac = isMac, Backend = backend, Output = output, SourceKind = sourceKind, Input = input, InputChannel = inputChannel,
            InputChannelOffsets = inputChannelOffsets, InputRouteStatus = inputRouteStatus, ChannelMode = channelMode, SampleRate = sampleRate,
            BitDepth = bitDepth, Buffer = buffer, AsioDriver = asioDriver, AsioInput = asioInput, AsioOutput = asioOutput,
            Compensation = compensation, ManualCompensation = manualCompensation };
        var controller = new PreferencesController(draft);
        // Subscribed before the override box is first set, so that setting runs ManualChanged and
        // the draft refreshes its calibration status.
        manualCompensation.IsCheckedChanged += ManualChanged;
        var calibrationStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        calibrationStatus.Classes.Add("subtle");
        // A copy with ordinal keys. Detection results are added here, so the initial preferences'
        // dictionary is not touched by the dialog.
        var calibrations = new Dictionary<string, AudioLatencyCalibration>(
            initial.AudioLatencyCalibrations ?? new Dictionary<string, AudioLatencyCalibration>(), StringComparer.Ordinal);
        var monitorLevel = new NumericUpDown
        {
            Minimum = -60, Maximum = 0, Increment = 1,
            Value = (decimal)audio.MonitorLevelDecibels
        };
        var effectiveBuffer = new TextBlock { Classes = { "subtle" } };
        var sourceSelection = new AudioSourceSelectionState(audio);
        // While true, the device-list handlers return at once. It is raised whenever lists are
        // filled in code, so that filling one list does not re-enter the selection logic.
        var populatingAudioDevices = false;
        // Mutes the ASIO driver handler in the same way during backend switches and refreshes.
        var populatingAsio = false;
        draft.CalibrationStatus = calibrationStatus; draft.Calibrations = calibrations; draft.MonitorLevel = monitorLevel;
        draft.EffectiveBuffer = effectiveBuffer; draft.SourceSelection = sourceSelection;
        // Runs only once the calibration fields are on the draft, because turning the box on
        // raises ManualChanged, which reads them.
        manualCompensation.IsChecked = audio.LatencyCompensationMilliseconds != 0;
        // Switching between recording input and loopback changes which device list feeds the input
        // box. An ArgumentException from the switch is ignored, so the lists and dependent
        // controls still refresh.
        sourceKind.SelectionChanged += (_, _) =>
        {
            if (populatingAudioDevices) return;
            try { sourceSelection.SwitchSource(SelectedSourceKind(), isMac); }
            catch (ArgumentException) { }
            RefreshInputChoices();
            UpdateAudioDependentControls();
        };
        output.SelectionChanged += (_, _) =>
        {
            if (populatingAudioDevices) return;
            // System default (index 0), or no selection, gives a null output id.
            sourceSelection.SelectOutput(SelectedDeviceId(output));
            RefreshInputChoices();
        };
        input.SelectionChanged += (_, _) =>
        {
            if (populatingAudioDevices) return;
            sourceSelection.SelectInput(SelectedSourceKind(), SelectedDeviceId(input), isMac);
            RefreshInputChoices();
            UpdateAudioDependentControls();
        };
        channelMode.SelectionChanged += (_, _) =>
        {
            if (populatingAudioDevices) return;
            try { sourceSelection.SwitchChannelMode(mono: channelMode.SelectedIndex == 0, isMac); }
            catch (ArgumentException) { }
            RefreshInputChoices();
        };
        // Keeps the current input and output ids when the new driver still exposes them, matching
        // through their aliases, and otherwise takes the driver's preferred ids. Any exception is
        // swallowed, and the channel slots, lists and status refresh anyway.
        asioDriver.SelectionChanged += (_, _) => { if (populatingAsio) return;
            // The details object is disposed at the end of the try. An empty choice asks for the
            // default driver name.
            try { using var driver = getAsioDriverDetails(asioDriver.SelectedItem?.ToString() ?? "Default ASIO Driver");
                var selected = sourceSelection.Configuration with
                {
                    InputDeviceId = AudioSourceSelectionState.EndpointIdAliases(driver.InputIds).Contains(sourceSelection.Configuration.InputDeviceId, StringComparer.Ordinal)
                        ? sourceSelection.Configuration.InputDeviceId
                        : driver.PreferredInputId,
                    OutputDeviceId = AudioSourceSelectionState.EndpointIdAliases(driver.OutputIds).Contains(sourceSelection.Configuration.OutputDeviceId, StringComparer.Ordinal)
                        ? sourceSelection.Configuration.OutputDeviceId
                        : driver.PreferredOutputId
                };
                sourceSelection.Reset(selected); }
            catch (Exception) { }
            RefreshAsioDeviceSlots(); RefreshInputChoices(); UpdateAudioDependentControls(); UpdateCalibrationStatus();
        };
        // populatingAsio stays raised through repopulation and is lowered by
        // UpdateAsioSectionVisibility, so the driver handler does not fire mid-switch. For ASIO
        // the outputs are filtered to the driver's endpoints. The id actually displayed, or null
        // when the remembered output is absent, becomes the configuration's output.
        backend.SelectionChanged += (_, _) =>
        {
            if (populatingAudioDevices) return;
            populatingAsio = true;
            var desired = SelectedBackend() == AudioBackendKind.Asio ? catalog.Asio : catalog.WindowsAudio;
            Populate(output, FilteredDevices(desired.Outputs, asioDriver.SelectedItem?.ToString() ?? ""),
                sourceKind.SelectedIndex == 1 && !isMac ? AudioSourceKind.CapturedOutput : AudioSourceKind.Input,
                out var displayedOutput);
            try { sourceSelection.Reset(sourceSelection.Configuration with
                {
                    Backend = SelectedBackend(),
                    SourceKind = sourceKind.SelectedIndex == 1 && !isMac ? AudioSourceKind.CapturedOutput : AudioSourceKind.Input,
                    OutputDeviceId = displayedOutput
                }); }
            catch (ArgumentException) { }
            UpdateAsioSectionVisibility();
            UpdateEffectiveBufferText();
            RefreshInputChoices();
            UpdateCalibrationStatus();
        };
        // An initial sync, then a full route population with both flags raised so that no handler
        // reacts to the first fill.
        UpdateAudioDependentControls();
        BackendChanged();
        var colorBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        draft.ColorBoxes = colorBoxes;
        var colorPanel = BuildColorPreferences(initial, colorBoxes, owner, scheme);
        Window? window = null;
        var detectingLatency = false;
        // Needs a calibration key; a null key means the route is incomplete or invalid, and
        // detection does not start. The result is kept only if the route still matches the key
        // taken before the await, or matches the saved route, since selectors can change while
        // detection runs.
        async Task AutomaticLatency()
        {
            var calibrationKey = CalibrationKey(SelectedBackend(), sourceSelection.Configuration);
            if (calibrationKey is null)
            {
                calibrationStatus.Text = "Select a complete backend, input/output routing, and a distinct sample-rate/buffer pair.";
                UpdateCalibrationStatus();
                return;
            }
            detectingLatency = true; UpdateDetectionControls();
            ShowDetectionStatus();
            try
            {
                // An empty monitor level counts as 0 dB.
                var monitorLevelDecibels = monitorLevel.Value == null ? 0 : Convert.ToDouble(monitorLevel.Value, CultureInfo.InvariantCulture);
                // The route is passed with compensation zeroed, so the measurement runs without
                // the offset currently applied.
                var result = await detectLatency(CommittedAudioConfiguration(
                    SelectedBackend(), sourceKind.SelectedIndex == 1 && !isMac ? AudioSourceKind.CapturedOutput : AudioSourceKind.Input,
                    input.SelectedIndex < inputChannelOffsets.Length ? inputChannelOffsets[input.SelectedIndex] : 0m, monitorLevelDecibels));
                if (!result.Succeeded) { calibrationStatus.Text = result.Message; return; }
                if (!CalibrationTargetsCurrentOrOriginalRoute(calibrationKey, SelectedBackend(), sourceSelection.Configuration, initial))
                { calibrationStatus.Text = "Latency calibration ignored because the selected route changed."; return; }
                // Stored under the key taken before detection, then shown as the automatic value
                // with manual override cleared.
                calibrations[calibrationKey] = new AudioLatencyCalibration(calibrationKey, result.CompensationMilliseconds, result.Confidence, DateTimeOffset.UtcNow);
                compensation.Value = result.CompensationMilliseconds;
                manualCompensation.IsChecked = false;
                calibrationStatus.Text = result.Message;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            { calibrationStatus.Text = error.Message; }
            finally
            {
                // This finally runs on success, failure or cancellation, so the cursor and the
                // buffer box are always restored.
                HideDetectionStatus();
                detectingLatency = false; UpdateDetectionControls(); UpdateCalibrationStatus();
            }
        }
        // Added after the specific handlers above, so on each change these run after the selection
        // state has been updated.
        foreach (var selector in new[]{backend,output,sourceKind,input,inputChannel,channelMode,sampleRate,bitDepth,asioDriver,asioInput,asioOutput})
            selector.SelectionChanged += (_, _) => { UpdateAudioDependentControls(); UpdateEffectiveBufferText(); };
        // A buffer change only rewrites the effective buffer text.
        buffer.SelectionChanged += (_, _) => { if (effectiveBuffer is not null) effectiveBuffer.Text = SelectedEffectiveBufferText(); };
        // The override starts on only for a nonzero compensation with no stored calibration for
        // the current route. For example, 12 ms with a matching calibration shows as automatic,
        // and 12 ms without one shows as manual. If there is no key, ContainsKey(null) throws
        // ArgumentNullException, a subclass of ArgumentException, and the catch falls back to the
        // nonzero test alone.
        try { manualCompensation.IsChecked = audio.LatencyCompensationMilliseconds != 0
                    && !calibrations.ContainsKey(CalibrationKey(SelectedBackend(), sourceSelection.Configuration)!); }
        catch (ArgumentException) { manualCompensation.IsChecked = audio.LatencyCompensationMilliseconds != 0; }
        UpdateCalibrationStatus();
        var savingPreferences = false;
        // The General tab holds a fixed language choice plus backup, restore and reset. Backup
        // first saves the dialog's current values through ApplyPreferencesAsync.
        var languagePanel = new StackPanel { Margin = new Thickness(18), Children = {
            Label("Language"),
            new ComboBox { ItemsSource = new[] { "English (United States)" }, SelectedIndex = 0,
                IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 8) },
            Note("Only complete installed languages are shown. Additional language packs can be added without changing the Preferences layout."),
            new Separator { Margin = new Thickness(0, 18, 0, 18) },
            Label("Backup and restore settings"),
            Note("Backup includes all Preferences (including Audio), playlist/session state, per-track settings, and keyboard shortcuts. Audio files, stems, models, logs, and license authorization are excluded."),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = {
                LightButton("Back up settings...", () => _ = BackupSettings(owner, ApplyPreferencesAsync, beforeBackup, settingsBackupService)),
                LightButton("Restore settings...", () => _ = RestoreSettings(owner, () =>
                {
                    // Restore applies the dialog's current values first. The listed exception
                    // types show an Invalid settings message and return false to RestoreSettings;
                    // other types propagate.
                    beforeBackup();
                    try { window ??= new Window(); Apply(window); return true; }
                    catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
                    { _ = Confirm(owner, "Invalid settings", error.Message, "Close"); return false; }
                }, afterRestore))
            }},
            new Separator { Margin = new Thickness(0, 24, 0, 18) },
            Label("Reset MelbeFenoratory Pro"),
            Note("Clear playlists, recent files, per-track state, keyboard mappings, external-control mappings, window layout, and all Preferences. Audio files, generated stems, model cache, logs, and exported mapping files are not deleted."),
            LightButton("Reset all saved settings...", () => _ = ConfirmReset(owner, resetSettings, window))
        }};
        // One card whose child the tab buttons swap; it opens on General.
        var content = new Border { BorderThickness = new Thickness(1) };
        content.Child = languagePanel;
        content.Classes.Add("card");
        var sectionTabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // Each section is built once, so switching tabs keeps unsaved edits. Storage gets a
        // recovery action only when a recovery callback was passed.
        foreach (var (text, body) in new (string, Control)[] {
            ("General", languagePanel), ("Storage", BuildStoragePreferences(stemPath, owner,
                measureModelCache,
                clearModelCache,
                stemFormat, recoverDefaultStorage is null ? null : () => RecoverStorage(owner, recoverDefaultStorage)))
            , ("Appearance", colorPanel),
            ("Audio", BuildAudioPreferences(isMac, equalizerEnabled, equalizerPreset, trackEnd, backend, output, sourceKind, input, inputChannel, channelMode, sampleRate, bitDepth, buffer, asioDriver, asioInput, asioOutput, compensation, manualCompensation, calibrationStatus, monitorLevel, effectiveBuffer, inputRouteStatus, () => _ = ConfirmAudioRefresh(), OpenAsioControlPanel, () => _ = AutomaticLatency()))
        })
        {
            var button = LightButton(text, () => content.Child = body);
            button.Padding = new Thickness(8, 3); button.Margin = new Thickness(0); button.MinWidth = 0;
            sectionTabs.Children.Add(button);
        }
        window = new Window { Title = "MelbeFenoratory Pro Preferences" };
        window.Width = 665; window.Height = 572;
        // The controller's Closing handler runs on every close, Save and Cancel included, before
        // the compensation restore added below.
        draft.Window = window; window.Closing += controller.OnWindowClosing;
        window.MinWidth = 620; window.MinHeight = 540; window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The saved position is used only when both coordinates exist; otherwise the window
        // centres on its owner.
        if (initial.PreferencesX is { } px && initial.PreferencesY is { } py) window.Position = new PixelPoint(px, py);
        // Cancel closes with false. Save closes with true, but only after the save reports
        // success.
        var cancel = LightButton("Cancel", () => window.Close(false)); cancel.MinWidth = 90;
        // Closing during detection puts the compensation box back to its saved value.
        window.Closing += (_, _) => { if (detectingLatency) RestoreCompensation(audio.LatencyCompensationMilliseconds); };
        // Apply saves without closing and without waiting for the result.
        var apply = LightButton("Apply", () => Apply(window)); apply.MinWidth = 90;
        var save = LightButton("Save", async () => { if (await ApplyPreferencesAsync()) window.Close(true); }); save.MinWidth = 90;
        window.Content = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("Auto,*,Auto"), Children = {
            sectionTabs, At(content, 0, 1), At(new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { cancel, apply, save } }, 0, 2)
        }};
        // The returned task is not awaited, so everything from here on runs from handlers.
        window.ShowDialog(owner);

        // The dialog's state and handlers are PreferencesDraft's and PreferencesController's; these are their names here.
        void ManualChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { draft.OnManualCompensationChanged(sender, e); draft.UpdateCalibrationStatus(); }
        AudioSourceKind SelectedSourceKind() => draft.SelectedSourceKind();
        // Reads the backend from the same draft configuration that is saved, not from the box
        // index.
        AudioBackendKind SelectedBackend() => draft.CurrentPreferenceAudio().Backend;
        // The flag is lowered in finally, so an exception during population cannot leave the
        // handlers muted.
        void RefreshInputChoices()
        {
            populatingAudioDevices = true;
            try { draft.PopulatePreferenceAudioDevices(); }
            finally { populatingAudioDevices = false; }
        }
        void RefreshAsioDeviceSlots() => draft.PopulatePreferenceAsioChannels();
        // Populates routes with both flags raised, then applies the backend-specific layout after
        // lowering them.
        void BackendChanged()
        {
            populatingAudioDevices = populatingAsio = true;
            try { draft.PopulatePreferenceAudioRoutes(); }
            finally { populatingAudioDevices = populatingAsio = false; }
            draft.ApplyPreferenceBackend();
        }
        // Also ends the muting started by the backend handler, even if applying fails.
        void UpdateAsioSectionVisibility()
        {
            try { draft.ApplyPreferenceBackend(); }
            finally { populatingAsio = false; }
        }
        // Index 0 is System default and maps to null; index i maps to entry i - 1, so index 2
        // gives the second device's id. The output box, and the input box during loopback capture,
        // list output devices.
        string? SelectedDeviceId(ComboBox box)
        {
            var devices = box == output || SelectedSourceKind() == AudioSourceKind.CapturedOutput ? draft.Catalog.Outputs : draft.Catalog.Inputs;
            return box.SelectedIndex > 0 && box.SelectedIndex <= devices.Count ? devices[box.SelectedIndex - 1].Id : null;
        }
        // Devices are limited to a driver's input and output ids only for ASIO with a driver of
        // that name; otherwise the list passes through unchanged.
        IReadOnlyList<AudioDeviceDescriptor> FilteredDevices(IReadOnlyList<AudioDeviceDescriptor> devices, string asio)
        {
            var driver = draft.Catalog.AsioDrivers.FirstOrDefault(item => item.Name == asio);
            return SelectedBackend() != AudioBackendKind.Asio || driver is null ? devices
                : devices.Where(device => driver.OutputIds.Contains(device.Id) || driver.InputIds.Contains(device.Id)).ToArray();
        }
        // Replaces the items with System default plus the device names and selects the remembered
        // device. If it is absent, FindIndex gives -1, so index 0 is selected and displayed is
        // null. Selection is muted while the items change.
        void Populate(ComboBox box, IReadOnlyList<AudioDeviceDescriptor> devices, AudioSourceKind kind, out string? displayed)
        {
            var desired = box == output ? sourceSelection.PlaybackOutputId : sourceSelection.InputId(kind);
            var index = devices.ToList().FindIndex(device => device.Id == desired);
            populatingAudioDevices = true;
            try
            {
                box.ItemsSource = new[] { "System default" }.Concat(devices.Select(device => device.Name)).ToArray();
                box.SelectedIndex = index + 1;
            }
            finally { populatingAudioDevices = false; }
            displayed = index >= 0 ? devices[index].Id : null;
        }
        // The route is read from the dialog's selectors, as the draft reads it for saving.
        AudioDeviceConfiguration CommittedAudioConfiguration(AudioBackendKind _, AudioSourceKind __, decimal ___, double ____)
            => draft.CurrentPreferenceAudio() with { LatencyCompensationMilliseconds = 0 };
        // The key is the draft's fingerprint of the current route. An invalid route gives null
        // instead of throwing, which AutomaticLatency treats as incomplete.
        string? CalibrationKey(AudioBackendKind _, AudioDeviceConfiguration __)
        {
            try { return draft.AudioPreferencesFingerprint(draft.CurrentPreferenceAudio()); }
            catch (ArgumentException) { return null; }
        }
        // True when the key equals the current route's key or the key of the route saved in the
        // initial preferences, so a result for either is accepted.
        bool CalibrationTargetsCurrentOrOriginalRoute(string key, AudioBackendKind routeBackend, AudioDeviceConfiguration route, DesktopPreferences original)
            => key == CalibrationKey(routeBackend, route)
                || original.AudioDevices is { } saved && key == AudioLatencyCalibrationKey.Create(saved, null, null);
        void UpdateCalibrationStatus() => controller.SynchronizeAudioControls();
        void UpdateAudioDependentControls() => controller.SynchronizeAudioControls();
        // The buffer box is locked during detection and whenever ASIO is selected.
        void UpdateDetectionControls() => buffer.IsEnabled = !detectingLatency && SelectedBackend() != AudioBackendKind.Asio;
        void ShowDetectionStatus()
        {
            calibrationStatus.Text = "Detecting latency: a short test signal plays on the selected output.";
            if (window is not null) window.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.AppStarting);
        }
        void HideDetectionStatus() { if (window is not null) window.Cursor = Avalonia.Input.Cursor.Default; }
        // For ASIO the existing text is kept. Otherwise frames take precedence: 256 frames at
        // 48000 Hz reads 5.33 ms, and with 0 frames the millisecond value is shown. Invalid
        // settings give a prompt instead.
        string SelectedEffectiveBufferText()
        {
            try
            {
                var selected = draft.CurrentPreferenceAudio();
                return selected.Backend == AudioBackendKind.Asio ? effectiveBuffer.Text ?? ""
                    : selected.BufferFrames > 0 ? $"Effective buffer: {selected.BufferFrames} frames ({selected.BufferFrames * 1000d / selected.SampleRate:0.##} ms)"
                    : $"Effective buffer: {selected.BufferMilliseconds} ms";
            }
            catch (ArgumentException) { return "Select valid audio settings."; }
        }
        void UpdateEffectiveBufferText() => effectiveBuffer.Text = SelectedEffectiveBufferText();
        void RestoreCompensation(int milliseconds) => compensation.Value = milliseconds;
        Task<bool> ApplyPreferencesAsync() => controller.SavePreferences();
        // Points the draft at the target window before saving, and does not wait for the save.
        void Apply(Window target) { draft.Window = target; _ = controller.SavePreferences(); }
        void OpenAsioControlPanel() => controller.ShowAsioControlPanelClick();
        // Recovery moves the default folders into the applied location, so the chosen one is applied first.
        async Task RecoverStorage(Window _, Func<Window, DesktopPreferences, Task<bool>> __)
        {
            if (await controller.SavePreferences()) await controller.RecoverDefaultClick();
        }
        // Asks first. On confirmation the controller rebuilds the catalog with all handlers muted,
        // and the local catalog is pointed at the draft's new one so the backend handler uses it.
        async Task ConfirmAudioRefresh()
        {
            if (await Confirm(window ?? owner, "Refresh audio devices",
                    "Refresh the device lists? Selected devices that are no longer connected return to the system default.", "Refresh") != true)
                return;
            populatingAudioDevices = populatingAsio = true;
            try { controller.RefreshAudioDevicesClick(); catalog = draft.Catalog; }
            finally { populatingAudioDevices = populatingAsio = false; }
        }
    }

    /// <summary>
    /// Saves the dialog's values first and writes the backup only if that save succeeds. A
    /// cancelled picker, or a file with no local path, returns without saving. External-file
    /// handling stays deferred until the method ends.
    /// </summary>
    private static async Task BackupSettings(Window owner, Func<Task<bool>> applyPreferences, Action beforeBackup, SettingsBackupService? settingsBackupService)
    {
        using var deferred = App.DeferExternalFilesForStorageOperation();
        var provider = owner.StorageProvider;
        // The suggested name carries the local date in yyyyMMdd form.
        var options = new FilePickerSaveOptions
        {
            Title = "Back up MelbeFenoratory Pro settings",
            SuggestedFileName = $"MelbeFenoratory-Pro-settings-{DateTime.Now:yyyyMMdd}.melbefen-settings",
            DefaultExtension = "melbefen-settings",
            FileTypeChoices = new[] { new FilePickerFileType("MelbeFenoratory Pro settings backup") { Patterns = new[] { "*.melbefen-settings" } } }
        };
        var file = await provider.SaveFilePickerAsync(options);
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        try { if (!await applyPreferences()) return;
            (settingsBackupService ?? new SettingsBackupService(new DesktopPlatformPaths().ApplicationDataDirectory)).Backup(path, beforeBackup);
            await Confirm(owner, "Settings backup", "Settings backup completed.", "Close"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        { SupportDiagnostics.Failure("settings.backup-failed", "Could not back up settings.", error);
            await Confirm(owner, "Settings backup", $"Could not back up settings: {error.Message}", "Close"); }
    }
}
