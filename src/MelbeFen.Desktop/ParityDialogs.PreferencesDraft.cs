/*
 * Keeps the audio controls of the preferences window in step with one another and turns their
 * state into an audio device configuration. The populate methods fill the device, channel and ASIO
 * lists from the catalog snapshot, and the selection-changed handlers call them again. The
 * PopulatingAudioDevices and PopulatingAsio flags stop those handlers from writing back while
 * lists are being rebuilt. CurrentPreferenceAudio reads the controls into a validated
 * configuration, whose fingerprint UpdateCalibrationStatus uses to look up stored latency
 * compensation. In the Output and Input lists, index 0 is "System default", so catalog positions
 * are shifted by one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Core;
using MelbeFen.Licensing;
using MelbeFen.Pro.Features;
using MelbeFen.Platform;
using MelbeFen.Platform.Mac;

namespace MelbeFen.Desktop;

internal static partial class ParityDialogs
{
    private sealed partial class PreferencesDraft
    {
        public NumericUpDown Compensation = default!;
        public CheckBox ManualCompensation = default!;
        public ComboBox SourceKind = default!;
        /// <summary>
        /// EnrichSelectedAsioDriver replaces this snapshot with a new record, so it must be read
        /// from this field rather than cached elsewhere.
        /// </summary>
        public global::MelbeFen.Audio.SoundTouch.AudioDeviceCatalogSnapshot Catalog = default!;
        public AudioSourceSelectionState SourceSelection = default!;
        public ComboBox Input = default!;
        /// <summary>
        /// While true, OnPreferenceOutputChanged and OnPreferenceAudioDeviceChanged return early
        /// and OnPreferenceInputChanged skips storing the input, so index changes made in code do
        /// not overwrite SourceSelection.
        /// </summary>
        public bool PopulatingAudioDevices;
        /// <summary>
        /// While true, OnPreferenceAsioDeviceChanged returns early, so rebuilding the driver list
        /// does not trigger driver enrichment.
        /// </summary>
        public bool PopulatingAsio;
        public ComboBox Output = default!;
        public ComboBox AsioDriver = default!;
        public global::MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration Audio = default!;
        public ComboBox ChannelMode = default!;
        /// <summary>
        /// Maps each InputChannel list position to a zero-based device channel offset.
        /// PopulatePreferenceChannels rebuilds it and CurrentPreferenceAudio reads it.
        /// </summary>
        public int[] InputChannelOffsets = default!;
        public ComboBox InputChannel = default!;
        public TextBlock InputRouteStatus = default!;
        public ComboBox AsioInput = default!;
        public ComboBox AsioOutput = default!;
        public TextBlock EffectiveBuffer = default!;
        public System.Func<string, global::MelbeFen.Audio.SoundTouch.AsioDriverDescriptor?> GetAsioDriverDetails = default!;
        public bool IsMac;
        public ComboBox Backend = default!;
        public ComboBox Buffer = default!;
        public ComboBox SampleRate = default!;
        public ComboBox BitDepth = default!;
        public NumericUpDown MonitorLevel = default!;
        /// <summary>
        /// Keyed by the string that AudioPreferencesFingerprint returns for a route and format.
        /// </summary>
        public Dictionary<string, global::MelbeFen.Pro.Features.AudioLatencyCalibration> Calibrations = default!;
        public TextBlock CalibrationStatus = default!;
        public bool DetectingLatency;
        public System.Func<global::MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration, Task<global::MelbeFen.Pro.Features.AudioLatencyCalibrationResult>> DetectLatency = default!;
        public Dictionary<string, TextBox> ColorBoxes = default!;
        public DesktopPreferences Initial = default!;
        public TextBox StemPath = default!;
        public ComboBox StemFormat = default!;
        public ComboBox Scheme = default!;
        public CheckBox EqualizerEnabled = default!;
        public ComboBox EqualizerPreset = default!;
        public Window Window = default!;
        public ComboBox TrackEnd = default!;
        public bool SavingPreferences;
        public Func<Window, DesktopPreferences, Task<bool>> RecoverDefaultStorage = default!;
        public Func<Window, DesktopPreferences, Task<bool>> SaveWithStorageMove = default!;
        public Action<DesktopPreferences> SavePreferences = default!;
        public Action BeforeBackup = default!;
        public global::MelbeFen.Pro.Features.SettingsBackupService SettingsBackupService = default!;
        public Window Owner = default!;
        public Action AfterRestore = default!;
        public Action ResetSettings = default!;
        public Func<global::MelbeFen.Audio.SoundTouch.AudioDeviceCatalogSnapshot> RefreshAudioDevices = default!;
        public Func<string, string> ShowAsioControlPanel = default!;
        public Border Content = default!;
        public EventHandler<SelectionChangedEventArgs> PreferencesAudioRouteChanged = default!;
        public Func<Task<bool>> EnsureAnalysisModel = default!;
        public Action AfterGenerateStems = default!;
        public Func<Task> ShowStemSeparation = default!;
        public Action ReportSaved = default!;
        public Action AfterSave = default!;

        /// <summary>
        /// A null IsChecked counts as unchecked, so the value can be edited only while manual
        /// override is ticked.
        /// </summary>
        internal void OnManualCompensationChanged(object? sender, RoutedEventArgs e) => Compensation.IsEnabled = ManualCompensation.IsChecked == true;
        /// <summary>
        /// Index 1 selects loopback capture of an output. Any other index, including -1 when
        /// nothing is selected, means capture from an input device.
        /// </summary>
        internal global::MelbeFen.Audio.SoundTouch.AudioSourceKind SelectedSourceKind() => SourceKind.SelectedIndex == 1 ? global::MelbeFen.Audio.SoundTouch.AudioSourceKind.CaptureOutputLoopback : global::MelbeFen.Audio.SoundTouch.AudioSourceKind.CaptureInput;
        internal void PopulatePreferenceAudioDevices()
        {
            // In loopback mode the list offers output devices, because capture then comes from a
            // playback endpoint.
            var devices = SourceKind.SelectedIndex == 1 ? Catalog.Outputs : Catalog.Inputs;
            var desired = SourceSelection.InputId(SelectedSourceKind());
            Input.ItemsSource = new[] { "System default" }.Concat(devices.Select(device => device.Name)).ToArray();
            // FindIndex returns -1 when the stored id is missing, and adding 1 selects "System
            // default". A match at catalog position 2 selects list index 3.
            Input.SelectedIndex = Math.Max(0, Array.FindIndex(devices.ToArray(), device => device.Id == desired) + 1);
            // The channel list depends on the device just selected, so it is rebuilt afterwards.
            PopulatePreferenceChannels();
        }
        internal void PopulatePreferenceAudioRoutes()
        {
            // Both flags are set, so handlers fired by the ItemsSource and SelectedIndex
            // assignments below do nothing. The finally block clears them even if population
            // throws.
            PopulatingAudioDevices = true; PopulatingAsio = true; try
            {
                Output.ItemsSource = new[] { "System default" }.Concat(Catalog.Outputs.Select(device => device.Name)).ToArray();
                Output.SelectedIndex = Math.Max(0, Array.FindIndex(Catalog.Outputs.ToArray(), device => device.Id == SourceSelection.PlaybackOutputId) + 1);
                PopulatePreferenceAudioDevices();
                AsioDriver.ItemsSource = Catalog.AsioDrivers.Select(driver => driver.Name).ToArray();
                // Keeps the stored driver name if it is still detected. Otherwise it selects the
                // first driver, or null when there is none.
                AsioDriver.SelectedItem = Catalog.AsioDrivers.Any(driver => driver.Name == Audio.AsioDriverName) ? Audio.AsioDriverName : Catalog.AsioDrivers.FirstOrDefault()?.Name;
                PopulatePreferenceAsioChannels();
            }
            finally { PopulatingAudioDevices = false; PopulatingAsio = false; }
        }
        internal void PopulatePreferenceChannels()
        {
            var devices = SourceKind.SelectedIndex == 1 ? Catalog.Outputs : Catalog.Inputs;
            // System default and stale indices assume 2 channels. Math.Max still gives one entry
            // to a device that reports 0 channels.
            var channels = Input.SelectedIndex > 0 && Input.SelectedIndex <= devices.Count ? Math.Max(1, devices[Input.SelectedIndex - 1].Channels) : 2;
            var selected = Input.SelectedIndex > 0 && Input.SelectedIndex <= devices.Count ? devices[Input.SelectedIndex - 1] : null;
            var isStereo = ChannelMode.SelectedIndex == 1;
            // Stereo mode offers (channels+1)/2 pairs at even offsets. For example, 5 channels
            // give offsets 0, 2 and 4, and the last pair is labelled "Stereo 5/5" because Math.Min
            // caps it. Mono mode lists every channel.
            InputChannelOffsets = isStereo ? Enumerable.Range(0, Math.Max(1, (channels + 1) / 2)).Select(index => index * 2).ToArray() : Enumerable.Range(0, channels).ToArray();
            // A particular multichannel recording endpoint is recognised by name. For it, offsets
            // 8 and 9 are labelled as the main-mix loopback.
            var isFlowRecording = selected?.Name.Contains("FLOW 8", StringComparison.OrdinalIgnoreCase) == true &&
                selected.Name.Contains("Recording", StringComparison.OrdinalIgnoreCase);
            InputChannel.ItemsSource = isStereo ? InputChannelOffsets.Select(offset => isFlowRecording && offset == 8 ? "Main L/R (loopback mix)" : $"Stereo {offset + 1}/{Math.Min(channels, offset + 2)}").ToArray() : InputChannelOffsets.Select(offset => isFlowRecording ? offset switch { 8 => "Main L (loopback mix)", 9 => "Main R (loopback mix)", _ => $"Input {offset + 1}" } : $"Channel {offset + 1}").ToArray();
            // Restores the saved offset. If the current mode does not offer it, for example odd
            // offset 3 in stereo, the first entry is selected.
            var index = Array.IndexOf(InputChannelOffsets, Audio.WindowsInputChannel);
            InputChannel.SelectedIndex = index >= 0 ? index : 0;
            var sourceKind = SelectedSourceKind();
            var fireStudio = Catalog.AsioDrivers.FirstOrDefault(driver => driver.Name.Contains("FireStudio", StringComparison.OrdinalIgnoreCase));
            // The first matching case wins: no device, loopback capture, the recognised recording
            // endpoint, specific named endpoints with at most 2 channels, and then a generic
            // channel count.
            InputRouteStatus.Text = selected is null ? "System-default input channel count may change with the selected OS device." :
                sourceKind == global::MelbeFen.Audio.SoundTouch.AudioSourceKind.CaptureOutputLoopback ? $"Capturing playback from {selected.Name} through Windows output loopback. This is not a Stereo Mix recording endpoint." :
                isFlowRecording ? "FLOW 8 Recording channels 1–8 are physical inputs; 9/10 are Main L/R. Select the connected physical input. Main L/R intentionally records MelbeFenoratory playback." :
                selected.Name.Contains("FireStudio", StringComparison.OrdinalIgnoreCase) && selected.Channels <= 2 ? $"Windows shared audio exposes {selected.Channels} FireStudio channels for this endpoint. " + (fireStudio is null ? "Use ASIO to access all FireStudio driver channels; WDM mappings cannot exceed the channel format Windows reports." : $"ASIO exposes {fireStudio.InputChannels.Count} inputs and {fireStudio.OutputChannels.Count} outputs. WDM mappings cannot exceed the channel format Windows reports.") :
                selected.Name.Contains("FLOW 8", StringComparison.OrdinalIgnoreCase) && selected.Channels <= 2 ? "FLOW 8 exposes only its 2-channel Streaming mix. Select FLOW 8 (Recording) instead; Streaming returns the Main mix and records playback." :
                $"{selected.Name} exposes {selected.Channels} recording channel{(selected.Channels == 1 ? string.Empty : "s")}. Choose the connected microphone/line channel; avoid Main L/R or loopback channels unless intentional.";
        }
        internal void PopulatePreferenceAsioChannels()
        {
            // Drivers are matched by exact case-sensitive name here, whereas
            // EnrichSelectedAsioDriver compares names ignoring case.
            var selected = Catalog.AsioDrivers.FirstOrDefault(item => item.Name == AsioDriver.SelectedItem?.ToString());
            AsioInput.ItemsSource = selected?.InputChannels ?? Array.Empty<string>();
            AsioOutput.ItemsSource = selected?.OutputChannels ?? Array.Empty<string>();
            // Clamps the saved channel into the driver's list; a saved input 7 on a driver with 4
            // inputs selects 3. -1 clears the selection when no driver is selected.
            AsioInput.SelectedIndex = selected is null ? -1 : Math.Clamp(Audio.AsioInputChannel, 0, Math.Max(0, selected.InputChannels.Count - 1));
            AsioOutput.SelectedIndex = selected is null ? -1 : Math.Clamp(Audio.AsioOutputChannel, 0, Math.Max(0, selected.OutputChannels.Count - 1));
            // Milliseconds are frames × 1000 / sample rate, so 256 frames at 48000 Hz shows 5.33
            // ms. A non-positive frame count means the driver did not report a size.
            EffectiveBuffer.Text = selected is null ? (Catalog.AsioDrivers.Count == 0 ? "No ASIO drivers were detected." : "Select an ASIO interface.") : selected.AvailabilityError is not null ? $"ASIO unavailable: {selected.AvailabilityError}" : selected.BufferFrames <= 0 ? "Buffer: controlled by the ASIO driver" : $"Current ASIO buffer: {selected.BufferFrames} frames ({selected.BufferFrames * 1000d / Audio.SampleRate:0.##} ms)";
        }
        internal void EnrichSelectedAsioDriver()
        {
            var name = AsioDriver.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return;
            var detailed = GetAsioDriverDetails(name);
            // Without details the catalog stays as it is and the list keeps its basic entry.
            if (detailed is null) return;
            // Swaps only the matching driver into a new snapshot, so
            // PopulatePreferenceAsioChannels then sees its channel names and buffer size.
            Catalog = Catalog with { AsioDrivers = Catalog.AsioDrivers.Select(driver => string.Equals(driver.Name, name, StringComparison.OrdinalIgnoreCase) ? detailed : driver).ToArray() };
        }
        internal void OnPreferenceAudioDeviceChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (PopulatingAudioDevices) return;
            // The flag is set during its own rebuild, so the Input selection changes it causes are
            // not stored in SourceSelection.
            PopulatingAudioDevices = true; try { PopulatePreferenceAudioDevices(); } finally { PopulatingAudioDevices = false; }
        }
        internal void OnPreferenceOutputChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (PopulatingAudioDevices) return;
            // "System default" or an out-of-range index stores null.
            SourceSelection.SelectPlaybackOutput(Output.SelectedIndex > 0 && Output.SelectedIndex <= Catalog.Outputs.Count ? Catalog.Outputs[Output.SelectedIndex - 1].Id : null);
        }
        internal void OnPreferenceInputChanged(object? sender, SelectionChangedEventArgs e)
        {
            // During population only the channel list is refreshed. Otherwise the input id is
            // stored against the current source kind.
            if (!PopulatingAudioDevices)
            {
                var devices = SourceKind.SelectedIndex == 1 ? Catalog.Outputs : Catalog.Inputs;
                // Index 0 or a stale index stores null, just as in OnPreferenceOutputChanged.
                SourceSelection.SelectInput(SelectedSourceKind(), Input.SelectedIndex > 0 && Input.SelectedIndex <= devices.Count ? devices[Input.SelectedIndex - 1].Id : null);
            }
            PopulatePreferenceChannels();
        }
        internal void OnPreferenceChannelModeChanged(object? sender, SelectionChangedEventArgs e) => PopulatePreferenceChannels();
        internal void OnPreferenceAsioDeviceChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (PopulatingAsio) return;
            EnrichSelectedAsioDriver();
            PopulatePreferenceAsioChannels();
        }
        internal void ApplyPreferenceBackend()
        {
            // ASIO is possible only off Mac with backend index 1. On Mac the backend choice is
            // ignored.
            var asio = !IsMac && Backend.SelectedIndex == 1;
            Output.IsEnabled = !asio;
            SourceKind.IsEnabled = !IsMac && !asio;
            Input.IsEnabled = !asio;
            InputChannel.IsEnabled = !asio;
            // Channel mode applies to every backend.
            ChannelMode.IsEnabled = true;
            Buffer.IsEnabled = !asio;
            AsioDriver.IsEnabled = asio; AsioInput.IsEnabled = asio; AsioOutput.IsEnabled = asio;
            EffectiveBuffer.Text = IsMac ? "Core Audio uses the selected playback and recording devices." : asio ? (Catalog.AsioDrivers.Count == 0 ? "No ASIO drivers were detected." : "ASIO uses the selected driver input and output channels.") : "Windows audio uses the selected playback and recording devices.";
            // Entering ASIO mode loads the selected driver's details and refreshes its channel
            // lists, overwriting the EffectiveBuffer text set above.
            if (asio) { EnrichSelectedAsioDriver(); PopulatePreferenceAsioChannels(); }
        }
        internal void OnPreferenceBackendChanged(object? sender, SelectionChangedEventArgs e) => ApplyPreferenceBackend();
        internal global::MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration CurrentPreferenceAudio()
        {
            var devices = SourceKind.SelectedIndex == 1 ? Catalog.Outputs : Catalog.Inputs;
            var asio = !IsMac && Backend.SelectedIndex == 1;
            var backend = IsMac
                ? global::MelbeFen.Audio.SoundTouch.AudioBackendKind.CoreAudio
                : asio ? global::MelbeFen.Audio.SoundTouch.AudioBackendKind.Asio : global::MelbeFen.Audio.SoundTouch.AudioBackendKind.Windows;
            // In ASIO mode, device ids are null because routing goes through the driver and its
            // channel indices.
            var output = !asio && Output.SelectedIndex > 0 && Output.SelectedIndex <= Catalog.Outputs.Count ? Catalog.Outputs[Output.SelectedIndex - 1].Id : null;
            var input = !asio && Input.SelectedIndex > 0 && Input.SelectedIndex <= devices.Count ? devices[Input.SelectedIndex - 1].Id : null;
            // Loopback capture is chosen only outside ASIO.
            var source = !asio && SourceKind.SelectedIndex == 1
                ? global::MelbeFen.Audio.SoundTouch.AudioSourceKind.CaptureOutputLoopback
                : global::MelbeFen.Audio.SoundTouch.AudioSourceKind.CaptureInput;
            var channel = ChannelMode.SelectedIndex == 0 ? global::MelbeFen.Audio.SoundTouch.RecordingChannelMode.Mono : global::MelbeFen.Audio.SoundTouch.RecordingChannelMode.Stereo;
            // Index 1, and any unexpected index, gives 48000 Hz.
            var sampleRate = SampleRate.SelectedIndex switch { 0 => 44100, 2 => 96000, _ => 48000 };
            var depth = BitDepth.SelectedIndex == 0 ? global::MelbeFen.Audio.SoundTouch.PcmBitDepth.Int16 : global::MelbeFen.Audio.SoundTouch.PcmBitDepth.Int24;
            // Mac uses a fixed 20 ms. On Windows, index 2 or any unexpected index gives 100 ms.
            var milliseconds = IsMac ? 20 : Buffer.SelectedIndex switch { 0 => 20, 1 => 50, 3 => 200, _ => 100 };
            var asioDriver = asio ? AsioDriver.SelectedItem?.ToString() : null;
            // Math.Max turns -1 (no selection) into channel 0.
            var asioInput = asio ? Math.Max(0, AsioInput.SelectedIndex) : 0;
            var asioOutput = asio ? Math.Max(0, AsioOutput.SelectedIndex) : 0;
            // An empty spinner gives -12 dB monitor level and 0 ms compensation. The int cast
            // truncates fractional milliseconds.
            var level = (double)(MonitorLevel.Value ?? -12m);
            var compensation = (int)(Compensation.Value ?? 0);
            // Converts the list position to a device offset. In stereo mode position 1 gives
            // offset 2.
            var inputChannel = InputChannel.SelectedIndex >= 0 && InputChannel.SelectedIndex < InputChannelOffsets.Length ? InputChannelOffsets[InputChannel.SelectedIndex] : 0;
            // On Mac the Buffer index selects frames, and index 4 or any unexpected index gives
            // 1024. Elsewhere the value is 0.
            var macSharedModeBufferFrames = IsMac ? Buffer.SelectedIndex switch { 0 => 64, 1 => 128, 2 => 256, 3 => 512, 5 => 2048, _ => 1024 } : 0;
            // Input trim has no control here, so the stored value is carried over unchanged.
            return new global::MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration(backend, output, input, source, channel, sampleRate, depth, milliseconds, asioDriver, asioInput, asioOutput, level, compensation, inputChannel, macSharedModeBufferFrames, Audio.InputTrimDecibels).Validate();
        }
        /// <summary>
        /// Unlike CurrentPreferenceAudio, "System default" resolves to the first catalog output, or
        /// null when the catalog is empty.
        /// </summary>
        internal global::MelbeFen.Audio.SoundTouch.AudioDeviceDescriptor? SelectedPlaybackDevice() => Output.SelectedIndex <= 0 || Output.SelectedIndex > Catalog.Outputs.Count ? Catalog.Outputs.FirstOrDefault() : Catalog.Outputs[Output.SelectedIndex - 1];
        internal global::MelbeFen.Audio.SoundTouch.AudioDeviceDescriptor? SelectedRecordingDevice()
        {
            var devices = SourceKind.SelectedIndex == 1 ? Catalog.Outputs : Catalog.Inputs;
            // For recording, "System default" resolves to the first device of the list that the
            // source kind selects.
            return Input.SelectedIndex <= 0 || Input.SelectedIndex > devices.Count ? devices.FirstOrDefault() : devices[Input.SelectedIndex - 1];
        }
        /// <summary>
        /// Device names fall back to the text "System default" only when the relevant catalog list
        /// is empty.
        /// </summary>
        internal object AudioPreferenceDiagnosticFields(global::MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration configuration) => new { configuration.Backend, configuration.SourceKind, PlaybackDevice = SelectedPlaybackDevice()?.Name ?? "System default", RecordingDevice = SelectedRecordingDevice()?.Name ?? "System default", InputChannel = InputChannel.SelectedItem?.ToString(), configuration.AsioDriverName, AsioInput = AsioInput.SelectedItem?.ToString(), AsioOutput = AsioOutput.SelectedItem?.ToString(), configuration.SampleRate, configuration.BitDepth, configuration.ChannelMode, configuration.BufferMilliseconds, configuration.BufferFrames };
        /// <summary>
        /// When the configuration has no device id, the key uses the first catalog device's id. A
        /// calibration stored for "System default" is therefore tied to whichever device is listed
        /// first.
        /// </summary>
        internal string AudioPreferencesFingerprint(global::MelbeFen.Audio.SoundTouch.AudioDeviceConfiguration selectedAudio) => MelbeFen.Pro.Features.AudioLatencyCalibrationKey.Create(selectedAudio, selectedAudio.OutputDeviceId ?? SelectedPlaybackDevice()?.Id, selectedAudio.InputDeviceId ?? SelectedRecordingDevice()?.Id);
        internal void UpdateCalibrationStatus()
        {
            try
            {
                // Building the configuration or its key may raise ArgumentException, which the
                // catch below handles.
                var key = AudioPreferencesFingerprint(CurrentPreferenceAudio());
                if (Calibrations.TryGetValue(key, out var calibration))
                {
                    // A stored calibration wins over manual mode: it unticks the override and
                    // loads the measured value.
                    ManualCompensation.IsChecked = false; Compensation.Value = calibration.CompensationMilliseconds;
                    CalibrationStatus.Text = $"Automatic: {calibration.CompensationMilliseconds} ms (confidence {calibration.Confidence:0.00})";
                }
                else if (ManualCompensation.IsChecked == true) CalibrationStatus.Text = $"Manual override: {(int)(Compensation.Value ?? 0)} ms";
                else { Compensation.Value = 0; CalibrationStatus.Text = "Not detected for this route and format. Run Detect settings before recording or select Manual override."; }
            }
            catch (ArgumentException ex)
            {
                // Invalid settings are logged and shown in the status line rather than thrown out
                // of the selection handler.
                SupportDiagnostics.Warning("audio.calibration-settings-invalid", "Latency calibration settings are invalid.", ex);
                CalibrationStatus.Text = "Select valid audio settings.";
            }
        }
    }
}
