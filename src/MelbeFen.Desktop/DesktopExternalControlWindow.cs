/*
 * Hosts an Avalonia window that edits external MIDI control-surface settings as an in-memory
 * draft. Per-device dictionaries hold button, lane and continuous bindings, message
 * interpretations, modifier definitions, profiles and enable flags. RestoreDraft copies an
 * ExternalControlSettings into that draft, MarkDirty rebuilds the matrix tabs from it after each
 * edit, and BuildSettings copies it back out for the apply callback. Learning and monitoring share
 * one capture subscription: CaptureMessage moves each message to the UI thread, logs it and routes
 * it to modifier, fader/knob or button learning by whichever pending target is set. A JSON
 * signature of the draft, compared with the last applied one, drives Apply/Revert and the discard
 * prompt on close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

internal sealed class DesktopExternalControlWindow : Window
{
    /// <summary>
    /// One monitor line. Noise is computed once by IsMidiNoise when the line is added, so toggling
    /// the hide-noise box only re-filters the stored lines and never re-classifies them.
    /// </summary>
    private sealed record MonitorItem(string Time, string Raw, string Detail, bool Noise)
    {
        public override string ToString() => $"{Time}  {Raw}  {Detail}";
    }

    /// <summary>
    /// Key is the full binding key including any modifier part, while Description splits it into a
    /// control name and a modifier text for display and sorting. Every construction in this class
    /// passes true for EditableModifiers.
    /// </summary>
    private sealed record AssignedControl(string Key, ExternalBindingDescription Description, bool EditableModifiers);

    /// <summary>
    /// Snapshot of the connected MIDI inputs. It is replaced only by RefreshSurfaceList and is the
    /// sole source for "is this surface connected" checks in learning, capture and BuildSettings.
    /// </summary>
    private IReadOnlyList<MidiInputDevice> _devices;
    /// <summary>
    /// Settings passed to the constructor. BuildSettings starts from this record with a `with`
    /// expression, so fields the window does not edit keep their original values.
    /// </summary>
    private readonly ExternalControlSettings _baseSettings;
    /// <summary>
    /// Apply callback. A false result keeps the window dirty, and a null callback is treated as
    /// success by ApplyChanges.
    /// </summary>
    private readonly Func<ExternalControlSettings, bool> _applySettings;
    private readonly Action _devicesRefreshed;
    private readonly Func<IReadOnlyList<MidiInputDevice>> _getDevices;
    /// <summary>
    /// Draft button bindings: device name to (binding key to action). This and the other per-device
    /// maps are created with OrdinalIgnoreCase comparers, and RestoreDraft refills them in place so
    /// those comparers are kept.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, KeyboardAction>> _bindings;
    private readonly Dictionary<string, string> _profiles;
    private readonly Dictionary<string, bool> _enabled;
    private readonly Dictionary<string, List<ContinuousControlBinding>> _continuous;
    /// <summary>
    /// Per-device raw message strings that CaptureMessage drops before learning. The window only
    /// loads, saves and removes these lists; it never adds entries.
    /// </summary>
    private readonly Dictionary<string, List<string>> _ignored;
    /// <summary>
    /// Per-device map from raw message string to an interpretation. Learned modifier buttons are
    /// stored here as press and release entries, and MidiLearnInterpreter reads it to recognise
    /// modifier state.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, MidiMessageInterpretation>> _interpretations;
    /// <summary>
    /// Per-device version of the profile defaults already merged into the draft.
    /// StageNewProfileDefaults compares it with the profile's current version to decide whether to
    /// add missing defaults.
    /// </summary>
    private readonly Dictionary<string, int> _defaultsVersions;
    private readonly Dictionary<string, List<ExternalModifierDefinition>> _modifiers;
    private readonly Dictionary<string, List<LaneButtonControlBinding>> _laneButtons;
    private readonly Dictionary<string, List<LaneContinuousControlBinding>> _laneContinuous;
    private readonly ComboBox _device;
    private readonly CheckBox _deviceEnabled;
    private readonly ComboBox _profile;
    private readonly ContentControl _buttonMatrix;
    private readonly ContentControl _modifierMatrix;
    private readonly ContentControl _continuousMatrix;
    private readonly ContentControl _channelMatrix;
    private readonly ListBox _monitorList;
    private readonly CheckBox _hideNoise;
    private readonly Button _monitorButton;
    private readonly Button _interfaceLearnButton;
    private readonly Button _applyButton;
    private readonly Button _revertButton;
    private readonly TextBlock _dirtyWarning;
    private readonly TextBlock _status;
    /// <summary>
    /// Rolling buffer of received messages, capped at 500 entries by AddMonitorMessage.
    /// </summary>
    private readonly List<MonitorItem> _monitorMessages;
    /// <summary>
    /// Stateful decoder that turns raw messages into protocol events. It is reset whenever a
    /// capture starts or stops so partial state from one session cannot leak into the next.
    /// </summary>
    private readonly HuiDecoder _huiDecoder;
    /// <summary>
    /// Values received per continuous message key during fader/knob learning. A key needs three
    /// values before it is bound, and each key is counted separately so jitter on different
    /// controls never adds up.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _continuousCandidates;
    /// <summary>
    /// Lane indexes whose Channel expander is open. RefreshMatrix rebuilds every expander after
    /// each edit, so this set keeps them from collapsing.
    /// </summary>
    private readonly HashSet<int> _expandedChannels;
    /// <summary>
    /// Live capture subscription, or null. Its presence is what ToggleMonitor and EnsureCapture
    /// test, and it feeds both the monitor and learning.
    /// </summary>
    private IDisposable _capture;
    /// <summary>
    /// Learn state: at most one of _pendingTarget and _pendingModifierTarget is set by the begin
    /// methods. _learningModifiers accumulates modifier presses seen while a target is pending.
    /// </summary>
    private DesktopExternalLearnTarget _pendingTarget;
    private ExternalModifiers? _pendingModifierTarget;
    private ExternalModifiers _learningModifiers;
    /// <summary>
    /// Devices that received new profile defaults which have not yet been applied. SelectDevice
    /// uses it to show the staged-defaults notice, and apply and revert clear it.
    /// </summary>
    private readonly HashSet<string> _stagedDefaultDevices;
    private string _currentName;
    /// <summary>
    /// Draft signature at the last apply, revert or construction. The draft is dirty whenever
    /// StateSignature differs from this.
    /// </summary>
    private string _savedSignature;
    /// <summary>
    /// Set while the code itself changes the profile combo so ProfileChanged ignores the resulting
    /// SelectionChanged.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// _allowClose lets a discard-confirmed close pass OnClosing, _closePromptActive stops a second
    /// prompt while one is open, and _closing freezes placement capture once closing has begun.
    /// </summary>
    private bool _allowClose;
    private bool _closePromptActive;
    private bool _closing;
    private readonly DesktopWindowPlacementStore _placementStore;
    /// <summary>
    /// Last size and position seen in the Normal window state, so a close while maximized still
    /// saves the restored geometry.
    /// </summary>
    private DesktopWindowPlacement _lastNormalPlacement;

    public bool Saved { get; private set; }
    public ExternalControlSettings Settings { get; private set; }
    /// <summary>
    /// Raised with the new state whenever interface Learn mode turns on or off, including when the
    /// window closes.
    /// </summary>
    public event Action<bool> InterfaceLearnModeChanged;
    public bool InterfaceLearnModeActive { get; private set; }

    public DesktopExternalControlWindow(ExternalControlSettings settings, Func<ExternalControlSettings, bool> apply,
        string placementPath, Action devicesRefreshed)
    {
        _baseSettings = settings ?? new ExternalControlSettings();
        Settings = _baseSettings;
        _applySettings = apply;
        _devicesRefreshed = devicesRefreshed;
        // Device enumeration goes through this delegate. RefreshSurfaceList is the only caller,
        // and _devices stays empty until its first call.
        _getDevices = GetDevices;
        _devices = [];
        // Every draft map uses OrdinalIgnoreCase so device names and message keys that differ only
        // in case refer to the same entry.
        _bindings = new(StringComparer.OrdinalIgnoreCase); _profiles = new(StringComparer.OrdinalIgnoreCase);
        _enabled = new(StringComparer.OrdinalIgnoreCase); _continuous = new(StringComparer.OrdinalIgnoreCase);
        _ignored = new(StringComparer.OrdinalIgnoreCase); _interpretations = new(StringComparer.OrdinalIgnoreCase);
        _defaultsVersions = new(StringComparer.OrdinalIgnoreCase); _modifiers = new(StringComparer.OrdinalIgnoreCase);
        _laneButtons = new(StringComparer.OrdinalIgnoreCase); _laneContinuous = new(StringComparer.OrdinalIgnoreCase);
        _monitorMessages = []; _huiDecoder = new HuiDecoder(); _continuousCandidates = new(StringComparer.OrdinalIgnoreCase);
        _expandedChannels = []; _stagedDefaultDevices = new(StringComparer.OrdinalIgnoreCase);
        _placementStore = new DesktopWindowPlacementStore(placementPath);

        Title = "External control";
        Width = 980; Height = 720; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _device = new ComboBox { MinWidth = 260 };
        _deviceEnabled = new CheckBox { Content = "Enabled", Margin = new Thickness(12, 0) };
        _profile = new ComboBox { ItemsSource = ExternalControlProfiles.Names, MinWidth = 260 };
        _buttonMatrix = new ContentControl(); _modifierMatrix = new ContentControl();
        _continuousMatrix = new ContentControl(); _channelMatrix = new ContentControl();
        _monitorList = new ListBox { FontFamily = new FontFamily("monospace"), MinHeight = 220 };
        _hideNoise = new CheckBox { Content = "Hide clock and active-sensing noise", IsChecked = true };
        _monitorButton = new Button { Content = "Start monitor" };
        _interfaceLearnButton = new Button { Content = "Start interface Learn mode" };
        _applyButton = new Button { Content = "Apply", MinWidth = 90, IsEnabled = false };
        _revertButton = new Button { Content = "Revert", MinWidth = 90, IsEnabled = false };
        _dirtyWarning = new TextBlock { Text = "Unapplied changes", Foreground = Brush.Parse("#FFB74D"), IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8) };

        // Local factory for plain buttons with a click handler. Buttons whose state is changed
        // later are fields instead.
        Button ActionButton(string label, EventHandler<RoutedEventArgs> click)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 6, 6) };
            button.Click += click;
            return button;
        }
        var addModifier = ActionButton("Add modifier", OnAddModifierClick);
        var clearMonitor = ActionButton("Clear", OnClearMonitorClick);
        var close = ActionButton("Close", OnCloseClick); close.MinWidth = 90;
        _device.SelectionChanged += OnDeviceSelectionChanged;
        _deviceEnabled.IsCheckedChanged += OnDeviceEnabledChanged;
        _profile.SelectionChanged += OnProfileSelectionChanged;
        _hideNoise.IsCheckedChanged += OnHideNoiseChanged;
        _monitorButton.Click += OnMonitorClick;
        _interfaceLearnButton.Click += OnInterfaceLearnClick;
        _applyButton.Click += OnApplyClick;
        _revertButton.Click += OnRevertClick;
        // Closing may cancel the close to prompt about unapplied edits, Closed tears down capture
        // and Learn mode, and position/size changes feed CapturePlacement.
        Closing += OnClosing;
        Closed += OnWindowClosed;
        PositionChanged += OnWindowPositionChanged;
        SizeChanged += OnWindowSizeChanged;

        static ScrollViewer Scroll(Control content) => new() { Content = content, Padding = new Thickness(0, 6) };
        var surfaces = new WrapPanel { Orientation = Orientation.Horizontal, Children =
        {
            new TextBlock { Text = "Control surface", VerticalAlignment = VerticalAlignment.Center }, _device, _deviceEnabled,
            new TextBlock { Text = "Protocol", VerticalAlignment = VerticalAlignment.Center }, _profile,
            ActionButton("Detect / refresh", OnRefreshDevicesClick), ActionButton("Add custom surface...", OnAddSurfaceClick),
            ActionButton("Remove surface...", OnRemoveSurfaceClick)
        } };
        var tools = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8), Children =
        {
            _interfaceLearnButton, ActionButton("Restore MCU defaults", OnRestoreMcuDefaultsClick),
            ActionButton("Import profile...", OnImportProfileClick), ActionButton("Export profile...", OnExportProfileClick)
        } };
        var tabs = new TabControl { ItemsSource = new[]
        {
            new TabItem { Header = "Buttons", Content = Scroll(_buttonMatrix) },
            new TabItem { Header = "Modifiers", Content = Scroll(new StackPanel { Spacing = 6, Children = { _modifierMatrix, addModifier } }) },
            new TabItem { Header = "Faders and knobs", Content = Scroll(_continuousMatrix) },
            new TabItem { Header = "Channels", Content = Scroll(_channelMatrix) },
            new TabItem { Header = "Monitor", Content = new DockPanel { Children =
            {
                Docked(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6), Children = { _monitorButton, clearMonitor, _hideNoise } }, Avalonia.Controls.Dock.Top),
                _monitorList
            } } }
        } };
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 6,
            Children = { _dirtyWarning, _revertButton, _applyButton, close } };
        Content = new DockPanel { Margin = new Thickness(16), Children =
        {
            Docked(surfaces, Avalonia.Controls.Dock.Top), Docked(tools, Avalonia.Controls.Dock.Top),
            Docked(footer, Avalonia.Controls.Dock.Bottom), Docked(_status, Avalonia.Controls.Dock.Bottom), tabs
        } };

        // Order matters. The draft is loaded and the signature taken before
        // StageNewProfileDefaults runs, so any defaults it adds show as unapplied changes the user
        // must review and apply.
        RestoreDraft(_baseSettings);
        _savedSignature = StateSignature();
        StageNewProfileDefaults();
        // Selecting the saved device name, if it still exists, raises SelectionChanged and runs
        // SelectDevice. Passing false skips the devices-refreshed callback during construction.
        RefreshSurfaceList(string.IsNullOrWhiteSpace(_baseSettings.DeviceName) ? null : _baseSettings.DeviceName, false);
        UpdateDirtyState();
        // A saved size is applied at once, clamped to the minimum size. The position waits for
        // Opened because RestorePlacement needs Screens to check that the window would be visible.
        if (_placementStore.Load() is { } placement)
        {
            _lastNormalPlacement = placement;
            Width = Math.Max(MinWidth, placement.Width); Height = Math.Max(MinHeight, placement.Height);
            Opened += (_, _) => RestorePlacement(placement);
        }
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same control so it can be used inline in
    /// collection initializers.
    /// </summary>
    private static T Docked<T>(T control, Dock dock) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>
    /// Entry point for another window to choose a learn target while interface Learn mode is on; it
    /// is ignored otherwise. Activate brings this window forward so the status prompt is visible.
    /// </summary>
    public void SelectInterfaceTarget(DesktopExternalLearnTarget target)
    {
        if (!InterfaceLearnModeActive) return;

        BeginLearn(target);
        Activate();
    }

    public void StopInterfaceLearnMode() => SetInterfaceLearnMode(false);

    /// <summary>
    /// Handles a change of surface selection. The outgoing device's checkbox state is saved first
    /// and any capture is stopped, because the capture subscription is bound to one device name.
    /// </summary>
    private void SelectDevice()
    {
        CaptureCurrentEnabled();
        StopCapture();
        _currentName = _device.SelectedItem as string;

        if (_currentName is null) return;

        // The enabled checkbox change still runs OnDeviceEnabledChanged, but for the new device it
        // writes back the same stored value, or nothing when there is none. The guard only
        // suppresses ProfileChanged.
        _changingSelection = true;
        _deviceEnabled.IsChecked = _enabled.GetValueOrDefault(_currentName);
        _profile.SelectedItem = _profiles.GetValueOrDefault(_currentName, "Automatic MIDI/HUI");
        _changingSelection = false;
        RefreshMatrix();
        UpdateDirtyState();

        // Message priority: staged defaults first, then connected (with a special text for the
        // Cs18AiMcu main port), otherwise a saved but disconnected custom surface.
        _status.Text = _stagedDefaultDevices.Contains(_currentName)
            ? "New MCU modifier assignments are staged. Review the Modifiers column, then Apply to activate them. Existing assignments were preserved."
            : _devices.Any(device => device.Name.Equals(_currentName, StringComparison.OrdinalIgnoreCase))
            ? Cs18AiMcu.IsMainPort(_currentName)
                ? "Connected CS18AI Main surface detected. Physical strips 1–8, master, Pan, and transport are supported; EXT 1 is reserved for future secondary-bank support."
                : $"Connected surface detected: {_currentName}."
            : $"Saved custom surface is disconnected. Connect a MIDI input named '{_currentName}' to learn or use it.";
    }

    /// <summary>
    /// Stores the normalised profile for the current device. It gives the device default modifiers
    /// if it has none, then merges any newer profile defaults for that device only.
    /// </summary>
    private void ProfileChanged()
    {
        if (_changingSelection || _currentName is null || _profile.SelectedItem is not string profile) return;
        _profiles[_currentName] = ExternalControlProfiles.Normalize(profile);
        if (!_modifiers.TryGetValue(_currentName, out var definitions) || definitions.Count == 0)
            _modifiers[_currentName] = DefaultModifierDefinitions(_currentName, profile);
        StageNewProfileDefaults(_currentName);
        MarkDirty();
    }

    /// <summary>
    /// Starts button or fader/knob learning for a target. Learning requires a connected device
    /// because the capture subscribes by device name, and any capture failure is reported in the
    /// status line.
    /// </summary>
    private void BeginLearn(DesktopExternalLearnTarget target)
    {
        if (_currentName is null) { _status.Text = "Select a MIDI input first."; return; }
        if (!_devices.Any(item => item.Name.Equals(_currentName, StringComparison.OrdinalIgnoreCase)))
        {
            SupportDiagnostics.Warning("midi.learn-device-unavailable",
                "MIDI learn was requested for a disconnected control surface.", new { Device = _currentName });
            _status.Text = "Connect this control surface before learning controls."; return;
        }
        try
        {
            EnsureCapture();
            // Clearing the modifier target and accumulated modifiers makes a new learn start from
            // no modifiers, even if an earlier learn was interrupted.
            _pendingTarget = target; _pendingModifierTarget = null; _learningModifiers = ExternalModifiers.None;
            _continuousCandidates.Clear();
            _status.Text = target.IsContinuous
                ? $"Move the hardware fader or knob for {target.Label}. Waiting for usable changing position data."
                : $"Press the hardware button for {target.Label}.";
        }
        catch (Exception exception) { StopCapture(); SupportDiagnostics.Failure("midi.learn-capture-failed", "Could not start MIDI learn capture.", exception, new { Device = _currentName }); _status.Text = $"Could not start MIDI capture: {exception.Message}"; }
    }

    /// <summary>
    /// Capture callback. It may run on any thread, so all draft and control access is posted to the
    /// UI thread. _currentName is checked again there because the selection can change or be
    /// cleared between receipt and dispatch.
    /// </summary>
    private void CaptureMessage(object _, MidiMessage message)
    {
        if (_currentName is null) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_currentName is null) return;
            var hui = _huiDecoder.Process(message);
            AddMonitorMessage(message, hui);
            // Only non-noise messages are checked against the ignore list; noise still reaches the
            // learning branches below.
            if (!IsMidiNoise(message))
            {
                if (_ignored.GetValueOrDefault(_currentName)?.Contains(message.ToString(), StringComparer.OrdinalIgnoreCase) == true) return;
            }
            // Modifier learning takes precedence over target learning. BeginLearn and
            // BeginModifierLearn each clear the other pending target, so only one branch applies.
            if (_pendingModifierTarget is { } modifier) { CaptureModifierControl(message, hui, modifier); return; }
            if (_pendingTarget is { IsContinuous: true } continuousTarget)
            {
                var profile = _profiles.GetValueOrDefault(_currentName, "Automatic MIDI/HUI");
                // Modifier presses or releases during learning only update _learningModifiers and
                // are never bound. The result is masked to the device's defined slots; for
                // example, with only Control and Shift defined, an Option+Shift state becomes
                // Shift.
                if (MidiLearnInterpreter.TryUpdateModifiers(message, hui, _interpretations.GetValueOrDefault(_currentName), profile, Cs18AiMcu.IsMainPort(_currentName), _learningModifiers, out var updatedModifiers))
                {
                    _learningModifiers = updatedModifiers & ActiveModifierMask();
                    _status.Text = _learningModifiers == ExternalModifiers.None
                        ? $"No modifier active. Move the hardware fader or knob for {_pendingTarget.Label}."
                        : $"Captured {ExternalControlBindingKey.FormatModifiers(_learningModifiers)}. Move the hardware fader or knob for {_pendingTarget.Label}.";
                }
                else CaptureContinuous(message, hui, continuousTarget);
            }
            else if (_pendingTarget is { } buttonTarget)
            {
                var profile = _profiles.GetValueOrDefault(_currentName, "Automatic MIDI/HUI");
                if (MidiLearnInterpreter.TryUpdateModifiers(message, hui, _interpretations.GetValueOrDefault(_currentName), profile, Cs18AiMcu.IsMainPort(_currentName), _learningModifiers, out var updatedModifiers))
                {
                    _learningModifiers = updatedModifiers & ActiveModifierMask();
                    _status.Text = _learningModifiers == ExternalModifiers.None
                        ? $"No modifier active. Press the hardware button for {_pendingTarget.Label}."
                        : $"Captured {ExternalControlBindingKey.FormatModifiers(_learningModifiers)}. Press the hardware button for {_pendingTarget.Label}.";
                    return;
                }
                // ButtonKey folds the accumulated modifiers into the key, so pressing a learned
                // Shift and then a button binds the Shift variant. A null key, for example a
                // message that is not a usable button, leaves learning pending.
                var key = MidiLearnInterpreter.ButtonKey(message, hui, _interpretations.GetValueOrDefault(_currentName), profile, _learningModifiers);
                if (key is not null) CompleteButtonLearn(key, buttonTarget);
            }
        });
    }

    /// <summary>
    /// Starts learning which hardware button acts as the given modifier slot. It shares the
    /// connected-device check and capture start with BeginLearn.
    /// </summary>
    private void BeginModifierLearn(ExternalModifiers modifier)
    {
        if (_currentName is null) { _status.Text = "Select a MIDI input first."; return; }
        if (!_devices.Any(item => item.Name.Equals(_currentName, StringComparison.OrdinalIgnoreCase)))
        {
            SupportDiagnostics.Warning("midi.modifier-learn-device-unavailable",
                "MIDI modifier learn was requested for a disconnected control surface.",
                new { Device = _currentName, Modifier = modifier });
            _status.Text = "Connect this control surface before learning controls."; return;
        }
        try
        {
            EnsureCapture();
            _pendingTarget = null; _pendingModifierTarget = modifier; _learningModifiers = ExternalModifiers.None;
            _status.Text = $"Press the hardware button that will act as {ModifierName(modifier)}.";
        }
        catch (Exception exception)
        {
            StopCapture();
            SupportDiagnostics.Failure("midi.modifier-learn-capture-failed", "Could not start MIDI modifier Learn capture.", exception,
                new { Device = _currentName });
            _status.Text = $"Could not start MIDI capture: {exception.Message}";
        }
    }

    /// <summary>
    /// Records the first plain MIDI press as the modifier button. Any decoded protocol event is not
    /// recorded; one that is itself a modifier cancels learning because the protocol already
    /// supplies modifiers.
    /// </summary>
    private void CaptureModifierControl(MidiMessage message, HuiEvent? hui, ExternalModifiers modifier)
    {
        if (_currentName is null) return;
        if (hui is { } protocolEvent)
        {
            if (protocolEvent.IsModifier)
            {
                _pendingModifierTarget = null;
                _status.Text = $"{ExternalControlBindingKey.FormatModifiers(modifier)} is already supplied by the selected HUI/MCU protocol.";
            }
            return;
        }
        if (!message.IsPress) return;
        var map = _interpretations.GetValueOrDefault(_currentName) ?? new Dictionary<string, MidiMessageInterpretation>(StringComparer.OrdinalIgnoreCase);
        var (press, release) = ModifierInterpretations(modifier);
        // The press is keyed by the exact message text, and the release by the same status and
        // Data1 with zeroed data. For a Command of 0x90, a second release key is added whose
        // status combines 0x80 with the same channel, so either release form clears the modifier.
        map[message.ToString()] = press;
        map[new MidiMessage(message.Status, message.Data1, 0, 0).ToString()] = release;
        if (message.Command == 0x90)
            map[new MidiMessage((byte)(0x80 | message.Channel), message.Data1, 0, 0).ToString()] = release;
        _interpretations[_currentName] = map;
        _pendingModifierTarget = null;
        _status.Text = $"Assigned {message.Key} as {ModifierName(modifier)}. Apply to use it.";
        MarkDirty();
    }

    /// <summary>
    /// Feeds fader/knob learning. A protocol event with zone 0, port 0 and no press cancels
    /// learning only when no key has collected three values; otherwise the message continues to
    /// TryRead.
    /// </summary>
    private void CaptureContinuous(MidiMessage message, HuiEvent? hui, DesktopExternalLearnTarget target)
    {
        if (hui is { Zone: 0, Port: 0, IsPress: false })
        {
            if (_continuousCandidates.Values.All(values => values.Count < 3))
            {
                _pendingTarget = null; _continuousCandidates.Clear();
                _status.Text = "No usable position data received; nothing assigned.";
                return;
            }
        }
        if (!MidiContinuousMessage.TryRead(message, out var key, out var value)) return;
        CaptureContinuousValue(key, value, target, false);
    }

    /// <summary>
    /// Counts values per key. For example, key K receiving 10, 12 and 15 shows progress after the
    /// first two values and saves the binding on the third. Relative input skips the count and
    /// saves at once.
    /// </summary>
    private void CaptureContinuousValue(string key, int value, DesktopExternalLearnTarget target, bool relative)
    {
        if (relative) { SaveContinuousBinding(key, target, true); return; }
        if (!_continuousCandidates.TryGetValue(key, out var values)) _continuousCandidates[key] = values = [];
        values.Add(value);
        if (values.Count < 3) { _status.Text = $"Reading {_pendingTarget?.Label}: {values.Count} changing position value(s)…"; return; }
        SaveContinuousBinding(key, target, false);
    }

    /// <summary>
    /// Any binding with the same key and modifiers is removed from both continuous lists first, so
    /// one control and modifier combination drives exactly one target. _currentName is non-null
    /// here because CaptureMessage checks it before reaching this path.
    /// </summary>
    private void SaveContinuousBinding(string key, DesktopExternalLearnTarget target, bool relative)
    {
        RemoveContinuousBinding(key, _learningModifiers);
        if (target.ContinuousTarget is { } continuousTarget)
        {
            var list = _continuous.GetValueOrDefault(_currentName!) ?? [];
            list.Add(new ContinuousControlBinding(key, continuousTarget, 0, 64, 127, false, relative, _learningModifiers));
            _continuous[_currentName!] = list;
        }
        else if (target is { Lane: { } continuousLane, LaneContinuousTarget: { } laneContinuous })
        {
            var list = _laneContinuous.GetValueOrDefault(_currentName!) ?? [];
            list.Add(new LaneContinuousControlBinding(key, continuousLane, laneContinuous, 0, 64, 127, false, relative, _learningModifiers));
            _laneContinuous[_currentName!] = list;
        }
        // The pending label is read before _pendingTarget is cleared, and the target's own label
        // is used if learning was already reset.
        var label = _pendingTarget?.Label ?? target.Label;
        var modifierLabel = _learningModifiers == ExternalModifiers.None ? string.Empty : $" with {ExternalControlBindingKey.FormatModifiers(_learningModifiers)}";
        _pendingTarget = null;
        _learningModifiers = ExternalModifiers.None;
        _continuousCandidates.Clear();
        _status.Text = $"Assigned {key}{modifierLabel} to {label}. Apply to use it.";
        MarkDirty();
    }

    /// <summary>
    /// Binds a learned button key to an action or a lane button. The previous owner is looked up
    /// before the key is removed from both button stores, so the status can report a reassignment.
    /// </summary>
    private void CompleteButtonLearn(string key, DesktopExternalLearnTarget target)
    {
        if (_currentName is null) return;
        var existingOwner = BindingOwner(key);
        RemoveButtonBinding(key);
        if (target.Action is { } action)
        {
            var bindings = _bindings.GetValueOrDefault(_currentName) ?? [];
            bindings[key] = action;
            _bindings[_currentName] = bindings;
        }
        else if (target is { Lane: { } lane, LaneButtonTarget: { } laneButtonTarget })
        {
            var list = _laneButtons.GetValueOrDefault(_currentName) ?? [];
            list.Add(new LaneButtonControlBinding(key, lane, laneButtonTarget));
            _laneButtons[_currentName] = list;
        }
        else return;
        var targetLabel = _pendingTarget?.Label ?? target.Label;
        _pendingTarget = null;
        _learningModifiers = ExternalModifiers.None;
        _status.Text = existingOwner is not null && !existingOwner.Equals(targetLabel, StringComparison.OrdinalIgnoreCase)
            ? $"Reassigned {key} from {existingOwner} to {targetLabel}. Apply to use it."
            : $"Assigned {key} to {targetLabel}. Apply to use it.";
        MarkDirty();
    }

    /// <summary>
    /// Switching the mode always abandons any pending learn. An unchanged state returns early, so
    /// the event is never raised twice in a row with the same value.
    /// </summary>
    private void SetInterfaceLearnMode(bool active)
    {
        if (InterfaceLearnModeActive == active) return;
        InterfaceLearnModeActive = active;
        _pendingTarget = null;
        _pendingModifierTarget = null;
        _learningModifiers = ExternalModifiers.None;
        _continuousCandidates.Clear();
        _interfaceLearnButton.Content = active
            ? "Stop interface Learn mode"
            : "Start interface Learn mode";
        _status.Text = active
            ? "Interface Learn mode active. Click an eligible MelbeFenoratory control, then use the hardware control. Esc stops Learn mode."
            : "Interface Learn mode stopped.";
        InterfaceLearnModeChanged?.Invoke(active);
    }

    /// <summary>
    /// Starts or stops the shared capture. Stopping also ends any pending learn, because
    /// StopCapture clears all learn state.
    /// </summary>
    private void ToggleMonitor()
    {
        if (_capture is null)
        {
            try
            {
                EnsureCapture();
                _status.Text = $"Monitoring {_currentName}. Press or move controls; noise filtering changes display only.";
            }
            catch (Exception exception) { SupportDiagnostics.Failure("midi.monitor-start-failed", "Could not start MIDI monitoring.", exception, new { Device = _currentName }); _status.Text = $"Could not start MIDI monitor: {exception.Message}"; }
        }
        else
        {
            StopCapture();
            _status.Text = "MIDI monitor stopped.";
        }
    }

    /// <summary>
    /// Idempotent. It throws when no connected device is selected, and every caller catches the
    /// exception and reports it.
    /// </summary>
    private void EnsureCapture()
    {
        if (_capture is not null) return;
        if (_currentName is null || !_devices.Any(d => d.Name.Equals(_currentName, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Connect this control surface before monitoring or learning controls.");
        _huiDecoder.Reset();
        _capture = DesktopMidiCaptureBroker.Subscribe(_currentName, message => CaptureMessage(this, message));
        _monitorButton.Content = "Stop monitor";
        SupportDiagnostics.Information("midi.monitor-started", "MIDI monitoring started.", new { Device = _currentName });
    }

    /// <summary>
    /// Timestamps with local time and trims the buffer to its newest 500 entries. Only non-noise
    /// messages are sent to diagnostics, so clock-style streams do not flood the log.
    /// </summary>
    private void AddMonitorMessage(MidiMessage message, HuiEvent? hui)
    {
        var noise = IsMidiNoise(message);
        _monitorMessages.Add(new(DateTime.Now.ToString("HH:mm:ss.fff"), message.ToString(), hui?.ToString() ?? message.Kind, noise));
        while (_monitorMessages.Count > 500) _monitorMessages.RemoveAt(0);
        if (!noise) SupportDiagnostics.Information("midi.message-received", "MIDI message received while monitoring.", new { Device = _currentName, RawMessage = message.ToString(), message.Kind, Detail = hui?.ToString() ?? message.Kind });
        RefreshMonitor();
    }

    private void RefreshMonitor()
    {
        // Hide-noise filtering happens at display time and only the newest 200 shown lines are
        // listed, then the view scrolls to the last one.
        _monitorList.ItemsSource = _monitorMessages.Where(item => _hideNoise.IsChecked != true || !item.Noise).TakeLast(200).ToArray();
        if (_monitorList.ItemCount > 0) _monitorList.ScrollIntoView(_monitorList.ItemCount - 1);
    }

    /// <summary>
    /// Replaces rather than merges the current device's button bindings with the MCU transport
    /// profile defaults, and also resets its modifiers and, on the Cs18AiMcu main port, its lane
    /// bindings. Recording the defaults version stops StageNewProfileDefaults from staging them
    /// again.
    /// </summary>
    private void RestoreMcuDefaults()
    {
        if (_currentName is null) return;

        // The guard keeps ProfileChanged from running its merge on top of the replacement done
        // below.
        _changingSelection = true;
        _profile.SelectedItem = "Mackie MCU Transport (Experimental)";
        _changingSelection = false;
        _profiles[_currentName] = "Mackie MCU Transport (Experimental)";
        _bindings[_currentName] = ExternalControlProfiles.Defaults("Mackie MCU Transport (Experimental)", _currentName);
        _modifiers[_currentName] = DefaultModifierDefinitions(_currentName, "Mackie MCU Transport (Experimental)");
        if (Cs18AiMcu.IsMainPort(_currentName))
        {
            _laneButtons[_currentName] = ExternalControlProfiles.Cs18LaneButtonDefaults();
            _laneContinuous[_currentName] = ExternalControlProfiles.Cs18LaneContinuousDefaults();
        }
        _defaultsVersions[_currentName] = ExternalControlProfiles.DefaultsVersion("Mackie MCU Transport (Experimental)", _currentName);
        _stagedDefaultDevices.Remove(_currentName);
        MarkDirty();
    }

    /// <summary>
    /// Replaces the current device's profile, bindings, interpretations, modifiers and lane
    /// bindings from a JSON file. Enable flags and ignored messages are left unchanged. The
    /// deferral scope from App lasts until the method returns, across the picker and the import.
    /// </summary>
    private async Task ImportProfileAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        if (_currentName is null)
        {
            _status.Text = "Select a MIDI input first.";
            return;
        }
        var picked = await StorageProvider.OpenFilePickerAsync(new() { Title = "Import MelbeFenoratory Pro device profile", AllowMultiple = false,
            FileTypeFilter = new[] { new global::Avalonia.Platform.Storage.FilePickerFileType("MelbeFenoratory Pro device profile") { Patterns = new[] { "*.json" } } } });
        if (picked.Count != 1) return;
        try
        {
            var file = ExternalControlPersistence.ImportProfile(picked[0].Path.LocalPath);
            _profiles[_currentName] = file.Protocol;
            _bindings[_currentName] = new(file.Bindings);
            _interpretations[_currentName] = new(file.Interpretations ?? [], StringComparer.OrdinalIgnoreCase);
            // Continuous bindings with invalid protocol keys are filtered on import, the same rule
            // RestoreDraft applies to saved settings.
            _continuous[_currentName] = new(file.ContinuousBindings.Where(binding => !IsInvalidHuiContinuousKey(binding.MessageKey)));
            // A file without modifier definitions gets the defaults for its protocol, so the
            // Modifiers tab is not left empty.
            _modifiers[_currentName] = file.Modifiers is { Count: > 0 } ? new(file.Modifiers) : DefaultModifierDefinitions(_currentName, file.Protocol);
            _laneButtons[_currentName] = new(file.LaneButtonBindings ?? []);
            _laneContinuous[_currentName] = new(file.LaneContinuousBindings ?? []);
            // The defaults version is set to the current one for the imported protocol, so the
            // staging step will not add defaults over an imported profile.
            _defaultsVersions[_currentName] = ExternalControlProfiles.DefaultsVersion(file.Protocol, _currentName);
            _changingSelection = true; _profile.SelectedItem = file.Protocol; _changingSelection = false;
            _status.Text = "Profile imported. Apply to use it.";
            MarkDirty();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            SupportDiagnostics.Failure("midi.profile-import-failed", "Could not import an external-control profile.", exception);
            _status.Text = $"Could not import profile: {exception.Message}";
        }
    }

    /// <summary>
    /// Writes the current device's draft, including unapplied edits, to a JSON file. Each
    /// collection is copied into new containers before being handed to ExportProfile.
    /// </summary>
    private async Task ExportProfileAsync()
    {
        using var storageOperation = App.DeferExternalFilesForStorageOperation();

        if (_currentName is null)
        {
            _status.Text = "Select a MIDI input first.";
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new() { Title = "Export MelbeFenoratory Pro device profile", SuggestedFileName = "MelbeFenoratory-Pro-device-profile.json",
            FileTypeChoices = new[] { new global::Avalonia.Platform.Storage.FilePickerFileType("MelbeFenoratory Pro device profile") { Patterns = new[] { "*.json" } } } });
        if (file is null) return;
        try
        {
            var export = new ExternalDeviceProfileFile(2,
                _profiles.GetValueOrDefault(_currentName, "Automatic MIDI/HUI"),
                new(_bindings.GetValueOrDefault(_currentName, [])), new(_interpretations.GetValueOrDefault(_currentName, [])), new(_continuous.GetValueOrDefault(_currentName, [])),
                new(_modifiers.GetValueOrDefault(_currentName, [])), new(_laneButtons.GetValueOrDefault(_currentName, [])), new(_laneContinuous.GetValueOrDefault(_currentName, [])));
            ExternalControlPersistence.ExportProfile(file.Path.LocalPath, export);
            _status.Text = "Profile exported.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SupportDiagnostics.Failure("midi.profile-export-failed", "Could not export an external-control profile.", exception);
            _status.Text = $"Could not export profile: {exception.Message}";
        }
    }

    /// <summary>
    /// Adds a draft entry for a MIDI input name typed by the user. A name that already exists,
    /// compared without case, is simply selected.
    /// </summary>
    private async Task AddSurfaceAsync()
    {
        var input = await ParityDialogs.Prompt(this, "Add custom control surface", "Exact MIDI input name");
        if (string.IsNullOrWhiteSpace(input)) return;
        input = input.Trim();
        if (AllSurfaceNames().Contains(input, StringComparer.OrdinalIgnoreCase))
        {
            RefreshSurfaceList(input);
            _status.Text = $"'{input}' already exists. Its setup is ready to edit.";
            return;
        }
        // The surface starts disabled with empty stores and an empty modifier list. It therefore
        // has no modifier choices until some are added or a profile change fills the empty list.
        _profiles[input] = "Automatic MIDI/HUI"; _bindings[input] = []; _continuous[input] = [];
        _modifiers[input] = []; _laneButtons[input] = []; _laneContinuous[input] = [];
        _enabled[input] = false; _defaultsVersions[input] = 0;
        RefreshSurfaceList(input);
        _status.Text = $"Custom surface '{input}' added. Configure or import its profile, then Apply.";
        MarkDirty();
    }

    /// <summary>
    /// Deletes every draft entry for the current surface after confirmation. A connected input
    /// still appears in the list afterwards, because AllSurfaceNames includes _devices.
    /// </summary>
    private async Task RemoveSurfaceAsync()
    {
        if (_currentName is null) { _status.Text = "Select a control surface first."; return; }
        var name = _currentName;
        if (await ParityDialogs.Confirm(this, "Remove control surface", $"Remove the saved setup for '{name}'?", "Remove") != true) return;
        StopCapture();
        _bindings.Remove(name); _profiles.Remove(name); _enabled.Remove(name); _continuous.Remove(name);
        _ignored.Remove(name); _interpretations.Remove(name); _modifiers.Remove(name); _laneButtons.Remove(name);
        // _currentName is cleared before RefreshSurfaceList, so CaptureCurrentEnabled cannot write
        // the checkbox state back into the removed device.
        _laneContinuous.Remove(name); _defaultsVersions.Remove(name); _stagedDefaultDevices.Remove(name); _currentName = null;
        RefreshSurfaceList();
        _status.Text = _devices.Any(device => device.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ? "Saved setup removed. The connected MIDI input remains available for a new setup."
            : "Custom control surface removed.";
        MarkDirty();
    }

    /// <summary>
    /// Re-enumerates inputs and rebuilds the surface combo. The current checkbox is saved and
    /// capture stopped first, since the selection and subscription may change.
    /// </summary>
    private void RefreshSurfaceList(string selected = null, bool notifyDevicesRefreshed = true)
    {
        CaptureCurrentEnabled();
        StopCapture(); _huiDecoder.Reset();
        _devices = _getDevices();
        // Extender ports are forced disabled whenever they already have an entry;
        // VisibleSurfaceNames also hides them from the list.
        foreach (var device in _devices.Where(device => Cs18AiMcu.IsExtenderPort(device.Name)))
            if (_enabled.ContainsKey(device.Name))
                _enabled[device.Name] = false;
        if (notifyDevicesRefreshed) _devicesRefreshed?.Invoke();
        var names = VisibleSurfaceNames(AllSurfaceNames());
        _device.ItemsSource = names;
        var selectedName = selected is null
            ? null
            : names.FirstOrDefault(name => name.Equals(selected, StringComparison.OrdinalIgnoreCase));
        // Falls back to the first name when the requested one is gone. The change of selection
        // then drives SelectDevice.
        _device.SelectedItem = selectedName ?? names.FirstOrDefault();
        // With no names there is nothing to select, and SelectDevice returns early on a null name,
        // so the empty state and matrix are set here directly.
        if (names.Length == 0)
        {
            _currentName = null;
            _status.Text = "No MIDI control surfaces detected. Connect one and select Detect / refresh, or add a custom surface.";
            RefreshMatrix();
        }
    }

    /// <summary>
    /// Union of connected inputs and every name that appears in any draft map, so a disconnected
    /// surface with any saved data is still listed. Blank names are dropped and duplicates are
    /// removed without regard to case.
    /// </summary>
    private IEnumerable<string> AllSurfaceNames() => _devices.Select(device => device.Name)
        .Concat(_bindings.Keys).Concat(_profiles.Keys).Concat(_enabled.Keys)
        .Concat(_continuous.Keys).Concat(_ignored.Keys).Concat(_interpretations.Keys)
        .Concat(_defaultsVersions.Keys).Concat(_modifiers.Keys).Concat(_laneButtons.Keys)
        .Concat(_laneContinuous.Keys).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Natural ordering sorts numbered names by value, for example "Port 2" before "Port 10".
    /// </summary>
    internal static string[] VisibleSurfaceNames(IEnumerable<string> names) =>
        names.Where(name => !string.IsNullOrWhiteSpace(name) && !Cs18AiMcu.IsExtenderPort(name))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, NaturalStringComparer.Instance).ToArray();

    /// <summary>
    /// Rebuilds every matrix from the draft. MarkDirty calls it after each edit so the assignment
    /// columns always reflect the current dictionaries.
    /// </summary>
    private void RefreshMatrix()
    {
        _buttonMatrix.Content = MatrixTable(DesktopExternalControlCatalog.ButtonTargets);
        _continuousMatrix.Content = MatrixTable(DesktopExternalControlCatalog.ContinuousTargets);
        _modifierMatrix.Content = ModifierTable();
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions(string.Join(',', Enumerable.Repeat("Auto", 8))),
            RowSpacing = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        for (var lane = 0; lane < 8; lane++)
        {
            var targets = DesktopExternalControlCatalog.LaneButtonTargets
                .Concat(DesktopExternalControlCatalog.LaneContinuousTargets)
                .Where(target => target.Lane == lane)
                .OrderBy(target => target.Label, NaturalStringComparer.Instance).ToArray();
            // A for-loop variable is shared by all iterations, so each expander's handlers capture
            // a per-iteration copy; otherwise every handler would see lane 8.
            var capturedLane = lane;
            var expander = new Expander { Header = $"Channel {lane + 1}", IsExpanded = _expandedChannels.Contains(lane),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = MatrixTable(targets) };
            expander.Expanded += (_, _) => _expandedChannels.Add(capturedLane);
            expander.Collapsed += (_, _) => _expandedChannels.Remove(capturedLane);
            panel.Children.Add(Place(expander, lane));
        }
        _channelMatrix.Content = panel;
    }

    /// <summary>
    /// Columns 1 and 3 of the grid hold splitters, which is why cells use columns 0, 2, 4, 5 and 6;
    /// row 0 is the header.
    /// </summary>
    private Grid MatrixTable(IEnumerable<DesktopExternalLearnTarget> targets)
    {
        var rows = targets.ToArray();
        var grid = NewMatrixGrid(rows.Length + 1);
        AddMatrixCell(grid, Header("Action"), 0, 0);
        AddMatrixCell(grid, Header("Assigned hardware control(s)"), 0, 2);
        AddMatrixCell(grid, Header("Modifiers"), 0, 4);
        AddMatrixCell(grid, Header("Learn"), 0, 5);
        AddMatrixCell(grid, Header("Clear"), 0, 6);
        for (var row = 0; row < rows.Length; row++) AddTargetRow(grid, rows[row], row + 1);
        AddSplitters(grid, rows.Length + 1); return grid;
    }

    private void AddTargetRow(Grid grid, DesktopExternalLearnTarget target, int row)
    {
        // The Clear button is enabled only when the target has at least one assignment for the
        // current device.
        var assigned = AssignedControls(target);
        var learn = new Button { Content = "Learn", Width = 62, Padding = new(5, 2) }; learn.Click += (_, _) => BeginLearn(target);
        var clear = new Button { Content = "Clear", Width = 62, Padding = new(5, 2), IsEnabled = assigned.Length > 0 };
        clear.Click += (_, _) => ClearTarget(target);
        AddMatrixCell(grid, new TextBlock { Text = target.Label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, row, 0);
        AddMatrixCell(grid, AssignmentControls(assigned), row, 2);
        AddMatrixCell(grid, AssignmentModifiers(target, assigned), row, 4);
        AddMatrixCell(grid, learn, row, 5); AddMatrixCell(grid, clear, row, 6);
    }

    /// <summary>
    /// Collects every draft binding for a target on the current device. The switch arms are tried
    /// in order, so a target with an action is treated as a button even if other members are set.
    /// Results are sorted by control, then modifiers.
    /// </summary>
    private AssignedControl[] AssignedControls(DesktopExternalLearnTarget target)
    {
        if (_currentName is null) return [];
        IEnumerable<AssignedControl> assigned = target switch
        {
            { Action: { } action } => _bindings.GetValueOrDefault(_currentName, [])
                .Where(item => item.Value == action)
                .Select(item => new AssignedControl(item.Key, ExternalControlBindingKey.Describe(item.Key), true)),
            { ContinuousTarget: { } continuousTarget } => _continuous.GetValueOrDefault(_currentName, [])
                .Where(item => item.Target == continuousTarget)
                .Select(item => ContinuousAssignedControl(item.MessageKey, item.Modifiers)),
            { Lane: { } lane, LaneButtonTarget: { } laneButtonTarget } => _laneButtons.GetValueOrDefault(_currentName, [])
                .Where(item => item.Lane == lane && item.Target == laneButtonTarget)
                .Select(item => new AssignedControl(item.MessageKey, ExternalControlBindingKey.Describe(item.MessageKey), true)),
            { Lane: { } continuousLane, LaneContinuousTarget: { } laneContinuous } => _laneContinuous.GetValueOrDefault(_currentName, [])
                .Where(item => item.Lane == continuousLane && item.Target == laneContinuous)
                .Select(item => ContinuousAssignedControl(item.MessageKey, item.Modifiers)),
            _ => []
        };
        return assigned.OrderBy(item => item.Description.Control, NaturalStringComparer.Instance).ThenBy(item => item.Description.Modifiers, NaturalStringComparer.Instance).ToArray();
    }

    /// <summary>
    /// Continuous bindings store the bare message key and modifiers separately. Composing them
    /// gives the same key form as button bindings, which Describe and the modifier editor expect.
    /// </summary>
    private static AssignedControl ContinuousAssignedControl(string messageKey, ExternalModifiers modifiers)
    {
        var key = ExternalControlProcessor.ComposeBindingKey([messageKey], modifiers);
        return new(key, ExternalControlBindingKey.Describe(key), true);
    }

    private static Control AssignmentControls(AssignedControl[] assigned)
    {
        if (assigned.Length == 0) return new TextBlock { Text = "—", VerticalAlignment = VerticalAlignment.Center };
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        foreach (var item in assigned)
            panel.Children.Add(new TextBlock { Text = item.Description.Control,
                TextWrapping = TextWrapping.Wrap, MinHeight = 24, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// For each assigned control it shows one checkbox per modifier defined for the device, checked
    /// when the binding key contains that slot. A click routes to ChangeBindingModifier.
    /// </summary>
    private Control AssignmentModifiers(DesktopExternalLearnTarget target, AssignedControl[] assigned)
    {
        if (assigned.Length == 0) return new TextBlock { Text = "None", VerticalAlignment = VerticalAlignment.Center };
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        foreach (var item in assigned)
        {
            if (!item.EditableModifiers)
            {
                panel.Children.Add(new TextBlock { Text = "None", MinHeight = 24, VerticalAlignment = VerticalAlignment.Center });
                continue;
            }
            var current = ExternalControlBindingKey.Modifiers(item.Key);
            var choices = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 24, Spacing = 4 };
            foreach (var definition in ModifierChoices())
            {
                var choice = new CheckBox { Content = definition.Name, IsChecked = current.HasFlag(definition.Slot), VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(choice, $"Add or remove {definition.Name} for {item.Description.Control}");
                choice.Click += (_, _) => ChangeBindingModifier(target, item.Key, definition.Slot, choice.IsChecked == true);
                choices.Children.Add(choice);
            }
            panel.Children.Add(choices);
        }
        return panel;
    }

    /// <summary>
    /// Toggles one modifier on an existing binding. Its own key is excluded from the conflict
    /// lookup, so only a different binding that already uses the new key blocks the edit.
    /// </summary>
    private void ChangeBindingModifier(DesktopExternalLearnTarget target, string oldKey, ExternalModifiers modifier, bool add)
    {
        if (_currentName is null) return;
        var newKey = ExternalControlBindingKey.WithModifier(oldKey, modifier, add);
        if (newKey.Equals(oldKey, StringComparison.OrdinalIgnoreCase)) return;
        var owner = BindingOwner(newKey, oldKey);
        if (owner is not null)
        {
            SupportDiagnostics.Warning("midi.binding-modifier-conflict",
                "A modifier edit would duplicate an existing external-control assignment.",
                new { Device = _currentName, Key = oldKey, ProposedKey = newKey, ExistingOwner = owner });
            _status.Text = $"Cannot change modifiers: {newKey} is already assigned to {owner}.";
            // RefreshMatrix puts the clicked checkbox back to the stored state, because the edit
            // was refused.
            RefreshMatrix(); return;
        }
        if (target.Action is { } action)
        {
            // Re-keying a button binding is a remove and an insert, because dictionary keys cannot
            // be renamed.
            if (_bindings.GetValueOrDefault(_currentName)?.Remove(oldKey) != true) return;
            _bindings[_currentName][newKey] = action;
        }
        else if (target is { Lane: { } lane, LaneButtonTarget: { } button })
        {
            var list = _laneButtons.GetValueOrDefault(_currentName);
            var existing = list?.FirstOrDefault(item => item.MessageKey.Equals(oldKey, StringComparison.OrdinalIgnoreCase)
                && item.Lane == lane && item.Target == button);
            if (list is null || existing is null) return;
            list.Remove(existing); list.Add(existing with { MessageKey = newKey });
        }
        else if (target.ContinuousTarget is { } continuous)
        {
            var list = _continuous.GetValueOrDefault(_currentName);
            // Continuous records keep the bare control in MessageKey, so the match uses the
            // described control plus the old modifier set, and only Modifiers is replaced.
            var old = ExternalControlBindingKey.Describe(oldKey);
            var oldModifiers = ExternalControlBindingKey.Modifiers(oldKey);
            var existing = list?.FirstOrDefault(item => item.MessageKey.Equals(old.Control, StringComparison.OrdinalIgnoreCase)
                && item.Modifiers == oldModifiers && item.Target == continuous);
            if (list is null || existing is null) return;
            list.Remove(existing); list.Add(existing with { Modifiers = ExternalControlBindingKey.Modifiers(newKey) });
        }
        else if (target is { Lane: { } continuousLane, LaneContinuousTarget: { } laneContinuous })
        {
            var list = _laneContinuous.GetValueOrDefault(_currentName);
            var old = ExternalControlBindingKey.Describe(oldKey);
            var oldModifiers = ExternalControlBindingKey.Modifiers(oldKey);
            var existing = list?.FirstOrDefault(item => item.MessageKey.Equals(old.Control, StringComparison.OrdinalIgnoreCase)
                && item.Modifiers == oldModifiers && item.Lane == continuousLane && item.Target == laneContinuous);
            if (list is null || existing is null) return;
            list.Remove(existing); list.Add(existing with { Modifiers = ExternalControlBindingKey.Modifiers(newKey) });
        }
        var description = ExternalControlBindingKey.Describe(newKey);
        _status.Text = $"Changed modifiers for {description.Control}. Apply to use it.";
        MarkDirty();
    }

    /// <summary>
    /// Modifier definitions for the current device, or an empty list when none is selected or none
    /// are stored.
    /// </summary>
    private IReadOnlyList<ExternalModifierDefinition> ModifierChoices()
        => _currentName is not null && _modifiers.TryGetValue(_currentName, out var definitions) ? definitions : [];

    private Grid ModifierTable()
    {
        var choices = ModifierChoices().ToArray();
        var grid = NewMatrixGrid(choices.Length + 1);
        AddMatrixCell(grid, Header("Modifier"), 0, 0);
        AddMatrixCell(grid, Header("Assigned hardware control(s)"), 0, 2);
        AddMatrixCell(grid, Header("Management"), 0, 4);
        AddMatrixCell(grid, Header("Learn"), 0, 5);
        AddMatrixCell(grid, Header("Clear"), 0, 6);
        for (var row = 0; row < choices.Length; row++) AddModifierRow(grid, choices[row], row + 1);
        AddSplitters(grid, choices.Length + 1);
        return grid;
    }

    /// <summary>
    /// One row per modifier slot. Learn and Clear act on the hardware interpretations for the slot,
    /// and Rename/Remove edit the definition itself.
    /// </summary>
    private void AddModifierRow(Grid grid, ExternalModifierDefinition definition, int row)
    {
        var assigned = AssignedModifierControls(definition.Slot);
        var learn = new Button { Content = "Learn", Width = 62, Padding = new(5, 2) }; learn.Click += (_, _) => BeginModifierLearn(definition.Slot);
        var clear = new Button { Content = "Clear", Width = 62, Padding = new(5, 2), IsEnabled = assigned.Length > 0 };
        clear.Click += (_, _) => ClearModifier(definition.Slot);
        var rename = new Button { Content = "Rename", Padding = new(5, 2) }; rename.Click += async (_, _) => await RenameModifierAsync(definition);
        var remove = new Button { Content = "Remove", Padding = new(5, 2) }; remove.Click += (_, _) => RemoveModifier(definition);
        AddMatrixCell(grid, new TextBlock { Text = definition.Name, VerticalAlignment = VerticalAlignment.Center }, row, 0);
        AddMatrixCell(grid, new TextBlock { Text = assigned.Length == 0 ? "Protocol-defined or unassigned" : string.Join("\n", assigned),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, row, 2);
        AddMatrixCell(grid, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { rename, remove } }, row, 4);
        AddMatrixCell(grid, learn, row, 5); AddMatrixCell(grid, clear, row, 6);
    }

    /// <summary>
    /// Lists the controls mapped to the slot's press interpretation. Only the first two
    /// colon-separated parts of each key are kept, for example "A:B:C" becomes "A:B", so entries
    /// for the same control collapse into one line.
    /// </summary>
    private string[] AssignedModifierControls(ExternalModifiers modifier)
    {
        if (_currentName is null) return [];
        var (press, _) = ModifierInterpretations(modifier);
        return (_interpretations.GetValueOrDefault(_currentName) ?? [])
            .Where(item => item.Value == press).Select(item => string.Join(':', item.Key.Split(':').Take(2)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, NaturalStringComparer.Instance).ToArray();
    }

    /// <summary>
    /// Removes both the press and release interpretations for the slot, leaving its definition and
    /// any binding keys that use it unchanged.
    /// </summary>
    private void ClearModifier(ExternalModifiers modifier)
    {
        if (_currentName is null) return;
        var (press, release) = ModifierInterpretations(modifier);
        if (_interpretations.GetValueOrDefault(_currentName) is { } map)
            foreach (var key in map.Where(item => item.Value == press || item.Value == release).Select(item => item.Key).ToArray()) map.Remove(key);
        _status.Text = $"Cleared hardware assignments for {ModifierName(modifier)}. Apply to use the change.";
        MarkDirty();
    }

    /// <summary>
    /// Removes every assignment of the target on the current device. Button keys are first copied
    /// to an array because a dictionary cannot be changed while it is being enumerated.
    /// </summary>
    private void ClearTarget(DesktopExternalLearnTarget target)
    {
        if (_currentName is null) return;
        if (target.Action is { } action)
        {
            if (_bindings.GetValueOrDefault(_currentName) is { } map)
                foreach (var key in map.Where(item => item.Value == action).Select(item => item.Key).ToArray()) map.Remove(key);
        }
        else if (target.ContinuousTarget is { } continuousTarget)
            _continuous.GetValueOrDefault(_currentName)?.RemoveAll(binding => binding.Target == continuousTarget);
        else if (target is { Lane: { } lane, LaneButtonTarget: { } button })
            _laneButtons.GetValueOrDefault(_currentName)?.RemoveAll(binding => binding.Lane == lane && binding.Target == button);
        else if (target is { Lane: { } continuousLane, LaneContinuousTarget: { } continuous })
            _laneContinuous.GetValueOrDefault(_currentName)?.RemoveAll(binding => binding.Lane == continuousLane && binding.Target == continuous);
        _status.Text = $"Cleared assignments for {target.Label}. Apply to use the change.";
        MarkDirty();
    }

    /// <summary>
    /// Seven columns: action, splitter, assignments, splitter, modifiers, Learn, Clear. One Auto
    /// row is created for each table row, including the header.
    /// </summary>
    private static Grid NewMatrixGrid(int rows) => new()
    {
        ColumnDefinitions = new ColumnDefinitions("2*,5,3*,5,2*,Auto,Auto"),
        RowDefinitions = new RowDefinitions(string.Join(',', Enumerable.Repeat("Auto", rows))),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static void AddMatrixCell(Grid grid, Control child, int row, int column)
    {
        var border = new Border
        {
            BorderBrush = Brush.Parse("#526274"),
            BorderThickness = new Thickness(.5),
            Padding = new Thickness(6, 3),
            Child = child
        };

        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Places a 5-pixel splitter in columns 1 and 3, spanning all rows, so dragging resizes the
    /// columns on either side.
    /// </summary>
    private static void AddSplitters(Grid grid, int rows)
    {
        foreach (var column in new[] { 1, 3 })
        {
            var splitter = new GridSplitter
            {
                Width = 5,
                Background = Brush.Parse("#526274"),
                ResizeDirection = GridResizeDirection.Columns,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext
            };

            Grid.SetColumn(splitter, column);
            Grid.SetRowSpan(splitter, rows);
            grid.Children.Add(splitter);
        }
    }

    /// <summary>
    /// Adds a named modifier in the first free slot. It refuses when no slot is free or when the
    /// name already exists, compared without case.
    /// </summary>
    private async Task AddModifierAsync()
    {
        if (_currentName is null) { _status.Text = "Select a MIDI input first."; return; }
        var definitions = _modifiers.GetValueOrDefault(_currentName) ?? [];
        var slot = NextModifierSlot(definitions);
        if (slot == ExternalModifiers.None) { _status.Text = "This surface already uses all four available modifier slots."; return; }
        var name = await ParityDialogs.Prompt(this, "Add modifier", "Modifier name");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        if (definitions.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { _status.Text = $"Modifier '{name}' already exists."; return; }
        definitions.Add(new(slot, name)); _modifiers[_currentName] = definitions;
        _status.Text = $"Added modifier '{name}'. Use Learn to assign its hardware button, then Apply."; MarkDirty();
    }

    /// <summary>
    /// Returns the first enum value, in declared order, that is neither None nor used. When every
    /// slot is taken, FirstOrDefault yields the enum's default value, which AddModifierAsync
    /// compares with None.
    /// </summary>
    internal static ExternalModifiers NextModifierSlot(IEnumerable<ExternalModifierDefinition> definitions)
    {
        var used = definitions.Select(item => item.Slot).ToHashSet();
        return Enum.GetValues<ExternalModifiers>().FirstOrDefault(candidate => candidate != ExternalModifiers.None && !used.Contains(candidate));
    }

    /// <summary>
    /// Renames in place by slot. A duplicate check that skips the definition's own slot lets the
    /// user change only the case of its name.
    /// </summary>
    private async Task RenameModifierAsync(ExternalModifierDefinition definition)
    {
        if (_currentName is null) return;
        var name = await ParityDialogs.Prompt(this, "Rename modifier", "New modifier name");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        var definitions = _modifiers.GetValueOrDefault(_currentName) ?? [];
        if (definitions.Any(item => item.Slot != definition.Slot && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { _status.Text = $"Modifier '{name}' already exists."; return; }
        var index = definitions.FindIndex(item => item.Slot == definition.Slot);
        if (index < 0) return;
        definitions[index] = definition with { Name = name };
        _status.Text = $"Renamed modifier to '{name}'. Apply to save it.";
        MarkDirty();
    }

    /// <summary>
    /// Removal is refused while any binding still carries the slot. Otherwise the slot's hardware
    /// interpretations are removed along with its definition, so nothing keeps producing that
    /// modifier.
    /// </summary>
    private void RemoveModifier(ExternalModifierDefinition definition)
    {
        if (_currentName is null) return;
        var references = ModifierReferences(definition.Slot);
        if (references.Length > 0)
        {
            _status.Text = $"Cannot remove '{definition.Name}'. Remove it from: {string.Join(", ", references)}.";
            SupportDiagnostics.Warning("midi.modifier-remove-in-use",
                "A modifier could not be removed because saved assignment rows still reference it.",
                new { Device = _currentName, Modifier = definition.Name, References = references });
            return;
        }
        ClearModifierInterpretations(definition.Slot);
        _modifiers.GetValueOrDefault(_currentName)?.RemoveAll(item => item.Slot == definition.Slot);
        _status.Text = $"Removed modifier '{definition.Name}'. Apply to save the change.";
        MarkDirty();
    }

    /// <summary>
    /// Builds labels for all bindings on the current device whose modifiers include the slot,
    /// across all four stores, deduplicated and naturally sorted.
    /// </summary>
    private string[] ModifierReferences(ExternalModifiers modifier)
    {
        if (_currentName is null) return [];
        var refs = new List<string>();
        foreach (var (key, action) in _bindings.GetValueOrDefault(_currentName, []))
            if (ExternalControlBindingKey.Modifiers(key).HasFlag(modifier)) refs.Add(DesktopExternalControlCatalog.ButtonLabel(action));
        foreach (var item in _laneButtons.GetValueOrDefault(_currentName, []))
            if (ExternalControlBindingKey.Modifiers(item.MessageKey).HasFlag(modifier)) refs.Add($"Channel {item.Lane + 1}: {item.Target.ToString().ToLowerInvariant()}");
        foreach (var item in _continuous.GetValueOrDefault(_currentName, []))
            if (item.Modifiers.HasFlag(modifier)) refs.Add(DesktopExternalControlCatalog.ContinuousLabel(item.Target));
        foreach (var item in _laneContinuous.GetValueOrDefault(_currentName, []))
            if (item.Modifiers.HasFlag(modifier)) refs.Add($"Channel {item.Lane + 1}: {item.Target.ToString().ToLowerInvariant()}");
        return refs.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, NaturalStringComparer.Instance).ToArray();
    }

    /// <summary>
    /// Returns a display label for whatever already uses the key on the current device, or null.
    /// Button stores are matched on the full key, and continuous stores on the described control
    /// plus modifiers. A key equal to exceptKey never has an owner.
    /// </summary>
    private string BindingOwner(string key, string exceptKey = null)
    {
        if (_currentName is null || key.Equals(exceptKey, StringComparison.OrdinalIgnoreCase)) return null;
        if (_bindings.GetValueOrDefault(_currentName, []).TryGetValue(key, out var action)) return DesktopExternalControlCatalog.ButtonLabel(action);
        var laneButton = _laneButtons.GetValueOrDefault(_currentName, []).FirstOrDefault(item => item.MessageKey.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (laneButton is not null) return $"Channel {laneButton.Lane + 1}: {laneButton.Target.ToString().ToLowerInvariant()}";
        var description = ExternalControlBindingKey.Describe(key);
        var modifiers = ExternalControlBindingKey.Modifiers(key);
        var continuous = _continuous.GetValueOrDefault(_currentName, [])
            .FirstOrDefault(item => item.MessageKey.Equals(description.Control, StringComparison.OrdinalIgnoreCase) && item.Modifiers == modifiers);
        if (continuous is not null) return DesktopExternalControlCatalog.ContinuousLabel(continuous.Target);
        var laneContinuous = _laneContinuous.GetValueOrDefault(_currentName, [])
            .FirstOrDefault(item => item.MessageKey.Equals(description.Control, StringComparison.OrdinalIgnoreCase) && item.Modifiers == modifiers);
        return laneContinuous is null ? null : $"Channel {laneContinuous.Lane + 1}: {laneContinuous.Target.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// Removes the key from both button stores, so a learned key ends up with only one owner.
    /// </summary>
    private void RemoveButtonBinding(string key)
    {
        if (_currentName is null) return;
        _bindings.GetValueOrDefault(_currentName)?.Remove(key);
        _laneButtons.GetValueOrDefault(_currentName)?.RemoveAll(item => item.MessageKey.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    private void RemoveContinuousBinding(string key, ExternalModifiers modifiers)
    {
        if (_currentName is null) return;
        _continuous.GetValueOrDefault(_currentName)?.RemoveAll(item => item.MessageKey.Equals(key, StringComparison.OrdinalIgnoreCase) && item.Modifiers == modifiers);
        _laneContinuous.GetValueOrDefault(_currentName)?.RemoveAll(item => item.MessageKey.Equals(key, StringComparison.OrdinalIgnoreCase) && item.Modifiers == modifiers);
    }

    /// <summary>
    /// Bitwise OR of every slot defined for the current device; with no definitions the mask is
    /// None.
    /// </summary>
    private ExternalModifiers ActiveModifierMask() => ModifierChoices().Aggregate(ExternalModifiers.None, (mask, definition) => mask | definition.Slot);

    /// <summary>
    /// Falls back to the formatted slot name when the device has no definition for the slot.
    /// </summary>
    private string ModifierName(ExternalModifiers modifier) => ModifierChoices().FirstOrDefault(item => item.Slot == modifier)?.Name
        ?? ExternalControlBindingKey.FormatModifiers(modifier);

    private void ClearModifierInterpretations(ExternalModifiers modifier)
    {
        if (_currentName is null) return;
        var (press, release) = ModifierInterpretations(modifier);
        if (_interpretations.GetValueOrDefault(_currentName) is not { } map) return;
        foreach (var key in map.Where(item => item.Value == press || item.Value == release).Select(item => item.Key).ToArray()) map.Remove(key);
    }

    /// <summary>
    /// The current checkbox is saved first, because it is only written to _enabled on change or
    /// device switch. On callback failure the draft and signature stay as they were, so the window
    /// remains dirty.
    /// </summary>
    private bool ApplyChanges()
    {
        CaptureCurrentEnabled();
        var settings = BuildSettings();
        if (_applySettings is not null && !_applySettings(settings))
        {
            _status.Text = "Could not apply external-control changes. Saved profile was not changed.";
            return false;
        }
        // The applied settings become the new revert point and the signature baseline, and staged
        // defaults count as applied.
        Settings = settings; Saved = true; _savedSignature = StateSignature();
        _stagedDefaultDevices.Clear();
        UpdateDirtyState();
        _status.Text = "External-control changes applied. Window remains open.";
        return true;
    }

    /// <summary>
    /// Drops unapplied edits by reloading from the last applied settings. _currentName is cleared
    /// before RefreshSurfaceList so the checkbox of the discarded draft is not written into the
    /// restored flags.
    /// </summary>
    private void RevertChanges()
    {
        var selected = _currentName;
        // The baseline is taken after RestoreDraft has normalised modifiers and removed invalid
        // keys, so that normalisation alone does not make the window dirty.
        StopCapture(); RestoreDraft(Settings); _currentName = null; _stagedDefaultDevices.Clear(); _savedSignature = StateSignature();
        RefreshSurfaceList(selected);
        RefreshMatrix(); UpdateDirtyState();
        _status.Text = "Unapplied external-control edits reverted.";
    }

    /// <summary>
    /// Copies settings into the draft without sharing the settings' inner lists or dictionaries.
    /// The settings' single-device fields fill per-device gaps for DeviceName, and extender ports
    /// are forced disabled.
    /// </summary>
    private void RestoreDraft(ExternalControlSettings settings)
    {
        Replace(_bindings, CloneBindings(settings.DeviceBindings));
        Replace(_profiles, new(settings.DeviceProfiles ?? [], StringComparer.OrdinalIgnoreCase));
        Replace(_enabled, new(settings.DeviceEnabled ?? [], StringComparer.OrdinalIgnoreCase));
        Replace(_continuous, CloneContinuous(settings.DeviceContinuousBindings));
        Replace(_ignored, CloneLists(settings.DeviceIgnoredMessages));
        Replace(_interpretations, CloneInterpretations(settings.DeviceInterpretations));
        Replace(_defaultsVersions, new(settings.DeviceDefaultsVersions ?? [], StringComparer.OrdinalIgnoreCase));
        Replace(_modifiers, CloneModifiers(settings.DeviceModifiers));
        Replace(_laneButtons, CloneLaneButtons(settings.DeviceLaneButtonBindings));
        Replace(_laneContinuous, CloneLaneContinuous(settings.DeviceLaneContinuousBindings));

        if (!string.IsNullOrWhiteSpace(settings.DeviceName))
        {
            // Top-level Bindings are used only when the per-device map has no entry for that name
            // and the list is not empty.
            if (!_bindings.ContainsKey(settings.DeviceName) && settings.Bindings is { Count: > 0 })
                _bindings[settings.DeviceName] = new(settings.Bindings);
            if (!_profiles.ContainsKey(settings.DeviceName)) _profiles[settings.DeviceName] = settings.ProfileFor(settings.DeviceName);
            if (!_enabled.ContainsKey(settings.DeviceName)) _enabled[settings.DeviceName] = settings.Enabled;
        }
        foreach (var name in _enabled.Keys.Where(Cs18AiMcu.IsExtenderPort).ToArray())
            _enabled[name] = false;
        // Every listed surface ends up with a clean modifier list, and continuous bindings with
        // either invalid protocol prefix are dropped.
        EnsureModifierDefinitions();
        RemoveInvalidHuiContinuousBindings();
    }

    /// <summary>
    /// Refills the existing dictionary, keeping its comparer. The source's keys are inserted into
    /// it, and its values are reused as they are.
    /// </summary>
    private static void Replace<TKey, TValue>(Dictionary<TKey, TValue> destination, Dictionary<TKey, TValue> source)
    {
        destination.Clear();
        foreach (var item in source) destination[item.Key] = item.Value;
    }

    /// <summary>
    /// Only one device is sent as active: the first connected input, in enumeration order, whose
    /// enable flag is true. A flag set on a disconnected device is saved in DeviceEnabled but does
    /// not make it active.
    /// </summary>
    private ExternalControlSettings BuildSettings()
    {
        var enabledDevice = _devices.FirstOrDefault(device => _enabled.GetValueOrDefault(device.Name));
        return _baseSettings with
        {
            Enabled = enabledDevice is not null,
            DeviceName = enabledDevice?.Name ?? "",
            Profile = enabledDevice is null ? "Automatic MIDI/HUI" : _profiles.GetValueOrDefault(enabledDevice.Name, "Automatic MIDI/HUI"),
            Bindings = enabledDevice is null ? [] : new(_bindings.GetValueOrDefault(enabledDevice.Name, [])),
            DeviceBindings = CloneBindings(_bindings),
            DeviceProfiles = new(_profiles, StringComparer.OrdinalIgnoreCase),
            DeviceEnabled = new(_enabled, StringComparer.OrdinalIgnoreCase),
            DeviceContinuousBindings = CloneContinuous(_continuous),
            DeviceIgnoredMessages = CloneLists(_ignored),
            DeviceInterpretations = CloneInterpretations(_interpretations),
            DeviceDefaultsVersions = new(_defaultsVersions, StringComparer.OrdinalIgnoreCase),
            DeviceModifiers = CloneModifiers(_modifiers),
            DeviceLaneButtonBindings = CloneLaneButtons(_laneButtons),
            DeviceLaneContinuousBindings = CloneLaneContinuous(_laneContinuous),
        };
    }

    private void MarkDirty() { RefreshMatrix(); UpdateDirtyState(); }

    /// <summary>
    /// Compares the full serialized draft with the baseline, so an edit that is undone by hand also
    /// clears the dirty state.
    /// </summary>
    private void UpdateDirtyState()
    {
        var dirty = StateSignature() != _savedSignature;
        _dirtyWarning.IsVisible = dirty;
        _applyButton.IsEnabled = dirty;
        _revertButton.IsEnabled = dirty;
    }

    /// <summary>
    /// Writes the checkbox into _enabled for the current device. An unchecked box is not written
    /// for a device that has no entry yet, so merely viewing a device does not add an enable flag
    /// that would change the signature.
    /// </summary>
    private void CaptureCurrentEnabled()
    {
        if (_currentName is null || (!_enabled.ContainsKey(_currentName) && _deviceEnabled.IsChecked != true)) return;
        _enabled[_currentName] = _deviceEnabled.IsChecked == true;
    }

    /// <summary>
    /// Each map and list is sorted before serializing, so insertion order or list reordering after
    /// edits (remove then add) does not change the signature.
    /// </summary>
    private string StateSignature() => System.Text.Json.JsonSerializer.Serialize(new
    {
        Bindings = _bindings.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value.Key).ToArray()
        }).ToArray(),
        Profiles = _profiles.OrderBy(item => item.Key).ToArray(),
        Enabled = _enabled.OrderBy(item => item.Key).ToArray(),
        Continuous = _continuous.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value.MessageKey).ThenBy(value => value.Modifiers).ThenBy(value => value.Target).ToArray()
        }).ToArray(),
        Ignored = _ignored.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value).ToArray()
        }).ToArray(),
        Interpretations = _interpretations.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value.Key).ToArray()
        }).ToArray(),
        DefaultsVersions = _defaultsVersions.OrderBy(item => item.Key).ToArray(),
        Modifiers = _modifiers.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value.Slot).ToArray()
        }).ToArray(),
        LaneButtons = _laneButtons.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value.MessageKey).ThenBy(value => value.Lane).ThenBy(value => value.Target).ToArray()
        }).ToArray(),
        LaneContinuous = _laneContinuous.OrderBy(item => item.Key).Select(item => new
        {
            item.Key,
            Values = item.Value.OrderBy(value => value.MessageKey).ThenBy(value => value.Modifiers).ThenBy(value => value.Lane).ThenBy(value => value.Target).ToArray()
        }).ToArray()
    });

    /// <summary>
    /// For each known surface, keeps only definitions for the four recognised slots with a
    /// non-blank name, keeps the first per slot and trims its name. For example, two Control
    /// entries become the first one. Surfaces with no entry get profile defaults.
    /// </summary>
    private void EnsureModifierDefinitions()
    {
        foreach (var device in AllSurfaceNames().ToArray())
        {
            if (_modifiers.TryGetValue(device, out var definitions))
            {
                _modifiers[device] = definitions
                    .Where(item => item.Slot is ExternalModifiers.Control or ExternalModifiers.Option or ExternalModifiers.Shift or ExternalModifiers.Alt && !string.IsNullOrWhiteSpace(item.Name))
                    .GroupBy(item => item.Slot).Select(group => group.First() with { Name = group.First().Name.Trim() }).ToList();
            }
            else _modifiers[device] = DefaultModifierDefinitions(device, _profiles.GetValueOrDefault(device, "Automatic MIDI/HUI"));
        }
    }

    /// <summary>
    /// The Cs18AiMcu main port and the MCU transport profile get Control, Option and Shift; every
    /// other device also gets Alt.
    /// </summary>
    private static List<ExternalModifierDefinition> DefaultModifierDefinitions(string deviceName, string profile)
        => Cs18AiMcu.IsMainPort(deviceName) || ExternalControlProfiles.Normalize(profile) == "Mackie MCU Transport (Experimental)"
            ? [new(ExternalModifiers.Control, "Control"), new(ExternalModifiers.Option, "Option"), new(ExternalModifiers.Shift, "Shift")]
            : [new(ExternalModifiers.Control, "Control"), new(ExternalModifiers.Option, "Option"), new(ExternalModifiers.Shift, "Shift"), new(ExternalModifiers.Alt, "Alt")];

    /// <summary>
    /// Merges newer profile defaults without replacing existing assignments. For example, a stored
    /// version of 1 against a profile version of 3 passes 1 to AddMissingDefaults, stores 3 and
    /// stages the device. A profile version of 0 means there are no defaults to merge.
    /// </summary>
    private void StageNewProfileDefaults(string onlyDevice = null)
    {
        foreach (var device in onlyDevice is null ? _profiles.Keys.ToArray() : [onlyDevice])
        {
            var profile = _profiles.GetValueOrDefault(device, "Automatic MIDI/HUI");
            var version = ExternalControlProfiles.DefaultsVersion(profile, device);
            if (version == 0 || _defaultsVersions.GetValueOrDefault(device) >= version) continue;

            var bindings = _bindings.GetValueOrDefault(device) ?? new Dictionary<string, KeyboardAction>(StringComparer.OrdinalIgnoreCase);
            ExternalControlProfiles.AddMissingDefaults(profile, bindings, device,
                _defaultsVersions.GetValueOrDefault(device));
            _bindings[device] = bindings;
            if (Cs18AiMcu.IsMainPort(device))
            {
                var laneButtons = _laneButtons.GetValueOrDefault(device) ?? [];
                var laneContinuous = _laneContinuous.GetValueOrDefault(device) ?? [];
                // On the Cs18AiMcu main port, lane defaults are added only where the existing
                // button and continuous keys leave room, which those key lists are passed in for.
                ExternalControlProfiles.AddMissingCs18LaneDefaults(laneButtons, laneContinuous, bindings.Keys,
                    (_continuous.GetValueOrDefault(device) ?? []).Select(binding => binding.MessageKey));
                _laneButtons[device] = laneButtons;
                _laneContinuous[device] = laneContinuous;
            }
            _defaultsVersions[device] = version;
            _stagedDefaultDevices.Add(device);
        }
    }

    /// <summary>
    /// Maps a slot to its press and release interpretations. Any value other than the four single
    /// slots, including None, throws.
    /// </summary>
    private static (MidiMessageInterpretation Press, MidiMessageInterpretation Release) ModifierInterpretations(ExternalModifiers modifier) => modifier switch
    {
        ExternalModifiers.Control => (MidiMessageInterpretation.Ctrl, MidiMessageInterpretation.CtrlRelease),
        ExternalModifiers.Option => (MidiMessageInterpretation.Opt, MidiMessageInterpretation.OptRelease),
        ExternalModifiers.Shift => (MidiMessageInterpretation.Shift, MidiMessageInterpretation.ShiftRelease),
        ExternalModifiers.Alt => (MidiMessageInterpretation.Alt, MidiMessageInterpretation.AltRelease),
        _ => throw new ArgumentOutOfRangeException(nameof(modifier))
    };

    private void RemoveInvalidHuiContinuousBindings()
    {
        foreach (var list in _continuous.Values)
        {
            list.RemoveAll(binding => IsInvalidHuiContinuousKey(binding.MessageKey));
        }
    }

    /// <summary>
    /// Continuous message keys starting with either prefix are rejected on load and on import.
    /// </summary>
    private static bool IsInvalidHuiContinuousKey(string key)
        => key.StartsWith("B0:0F", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("B0:2F", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets the close proceed when there are no unapplied edits or discard was confirmed. Otherwise
    /// it cancels before the await, because cancelling after the handler has yielded has no effect.
    /// Confirming discard calls Close again, which re-enters here with _allowClose set.
    /// </summary>
    private async void OnClosing(object sender, WindowClosingEventArgs e)
    {
        if (_allowClose || StateSignature() == _savedSignature)
        {
            CapturePlacement();
            // Setting _closing before saving stops later size or position events during shutdown
            // from overwriting the captured normal placement.
            _closing = true;
            SavePlacement(false);
            return;
        }

        e.Cancel = true;
        // A second close request while the prompt is open stays cancelled and does not open
        // another dialog.
        if (_closePromptActive) return;

        _closePromptActive = true;
        try
        {
            if (await ParityDialogs.Confirm(this, "Unsaved external-control changes",
                    "Discard changes that have not been applied?", "Discard") != true)
            {
                return;
            }

            _allowClose = true;
            Close();
        }
        finally
        {
            _closePromptActive = false;
        }
    }

    /// <summary>
    /// Applies the saved position only when the window rectangle at the current size would overlap
    /// some screen's working area, so a placement from a disconnected display does not open
    /// off-screen.
    /// </summary>
    private void RestorePlacement(DesktopWindowPlacement placement)
    {
        if (placement?.X is not { } x || placement.Y is not { } y) return;

        var position = new Avalonia.PixelPoint(x, y);
        var bounds = new Avalonia.PixelRect(position,
            new Avalonia.PixelSize((int)Math.Max(1, Width), (int)Math.Max(1, Height)));
        if (Screens?.All.Any(screen => bounds.Intersects(screen.WorkingArea)) == true) Position = position;
    }

    /// <summary>
    /// Prefers the last Normal-state placement, so a maximized window saves its restored geometry.
    /// Only the current values are used when no normal placement was ever seen.
    /// </summary>
    private void SavePlacement(bool captureCurrent = true)
    {
        if (_placementStore is null) return;
        if (captureCurrent) CapturePlacement();
        var placement = _lastNormalPlacement ?? new DesktopWindowPlacement(Math.Max(MinWidth, Width), Math.Max(MinHeight, Height),
            Position.X, Position.Y);

        try
        {
            _placementStore.Save(placement);
        }
        catch (IOException)
        {
            // Placement persistence must never make an operator-chosen close fail.
        }
        catch (UnauthorizedAccessException)
        {
            // Placement persistence must never make an operator-chosen close fail.
        }
    }

    /// <summary>
    /// Records geometry only in the Normal state and before closing starts, clamped to the minimum
    /// size.
    /// </summary>
    private void CapturePlacement()
    {
        if (_closing || WindowState != WindowState.Normal) return;

        _lastNormalPlacement = new DesktopWindowPlacement(
            Math.Max(MinWidth, Width), Math.Max(MinHeight, Height), Position.X, Position.Y);
    }

    /// <summary>
    /// Esc ends interface Learn mode and is consumed. All other keys, and Esc when the mode is off,
    /// go to the base handling.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && InterfaceLearnModeActive)
        {
            SetInterfaceLearnMode(false);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Always clears pending learn state, even without an active capture, so callers can use it to
    /// abandon learning. The decoder is reset only when a subscription is torn down.
    /// </summary>
    private void StopCapture()
    {
        _pendingTarget = null; _pendingModifierTarget = null; _learningModifiers = ExternalModifiers.None;
        _continuousCandidates.Clear();
        if (_capture is null) return;
        _capture.Dispose(); _capture = null; _huiDecoder.Reset();
        _monitorButton.Content = "Start monitor";
    }

    private static bool IsMidiNoise(MidiMessage message) => message.Status is 0xF8 or 0xFE || message.Status == 0x90 && message.Data1 == 0 && message.Data2 == 0x7F;

    /// <summary>
    /// Enumeration failures are logged and return an empty list, so the window still opens with
    /// saved surfaces.
    /// </summary>
    private static IReadOnlyList<MidiInputDevice> GetDevices()
    {
        try { return Platform.Mac.CoreMidiInput.GetDevices(); }
        catch (Exception exception) { SupportDiagnostics.Failure("midi.device-discovery-failed", "Could not enumerate MIDI input devices.", exception); return Array.Empty<MidiInputDevice>(); }
    }

    /// <summary>
    /// One-level copies: each device gets a new inner dictionary with a case-insensitive comparer,
    /// while the entries themselves are reused. A null source gives an empty map.
    /// </summary>
    private static Dictionary<string, Dictionary<string, KeyboardAction>> CloneBindings(
        IReadOnlyDictionary<string, Dictionary<string, KeyboardAction>> source) => (source ?? new Dictionary<string, Dictionary<string, KeyboardAction>>()).ToDictionary(
        item => item.Key, item => new Dictionary<string, KeyboardAction>(item.Value, StringComparer.OrdinalIgnoreCase),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same one-level copy as CloneBindings, for lists: new lists per device whose records are the
    /// same instances.
    /// </summary>
    private static Dictionary<string, List<ContinuousControlBinding>> CloneContinuous(
        IReadOnlyDictionary<string, List<ContinuousControlBinding>> source) => (source ?? new Dictionary<string, List<ContinuousControlBinding>>()).ToDictionary(
        item => item.Key, item => new List<ContinuousControlBinding>(item.Value), StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, List<string>> CloneLists(
        IReadOnlyDictionary<string, List<string>> source) => (source ?? new Dictionary<string, List<string>>()).ToDictionary(
        item => item.Key, item => new List<string>(item.Value), StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Dictionary<string, MidiMessageInterpretation>> CloneInterpretations(
        IReadOnlyDictionary<string, Dictionary<string, MidiMessageInterpretation>> source) => (source ?? new Dictionary<string, Dictionary<string, MidiMessageInterpretation>>()).ToDictionary(
        item => item.Key, item => new Dictionary<string, MidiMessageInterpretation>(item.Value, StringComparer.OrdinalIgnoreCase),
        StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, List<ExternalModifierDefinition>> CloneModifiers(
        IReadOnlyDictionary<string, List<ExternalModifierDefinition>> source) => (source ?? new Dictionary<string, List<ExternalModifierDefinition>>()).ToDictionary(
        item => item.Key, item => new List<ExternalModifierDefinition>(item.Value), StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, List<LaneButtonControlBinding>> CloneLaneButtons(
        IReadOnlyDictionary<string, List<LaneButtonControlBinding>> source) => (source ?? new Dictionary<string, List<LaneButtonControlBinding>>()).ToDictionary(
        item => item.Key, item => new List<LaneButtonControlBinding>(item.Value), StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, List<LaneContinuousControlBinding>> CloneLaneContinuous(
        IReadOnlyDictionary<string, List<LaneContinuousControlBinding>> source) => (source ?? new Dictionary<string, List<LaneContinuousControlBinding>>()).ToDictionary(
        item => item.Key, item => new List<LaneContinuousControlBinding>(item.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sets the Grid row and returns the control for inline use, like Docked.
    /// </summary>
    private static T Place<T>(T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    private void OnDeviceSelectionChanged(object sender, SelectionChangedEventArgs e) => SelectDevice();

    /// <summary>
    /// Any checkbox change, user or programmatic, records the flag for the current device and
    /// rebuilds the matrices and dirty state.
    /// </summary>
    private void OnDeviceEnabledChanged(object sender, RoutedEventArgs e)
    {
        CaptureCurrentEnabled();
        MarkDirty();
    }

    private void OnProfileSelectionChanged(object sender, SelectionChangedEventArgs e) => ProfileChanged();

    private void OnHideNoiseChanged(object sender, RoutedEventArgs e) => RefreshMonitor();

    private void OnMonitorClick(object sender, RoutedEventArgs e) => ToggleMonitor();

    private void OnInterfaceLearnClick(object sender, RoutedEventArgs e) => SetInterfaceLearnMode(!InterfaceLearnModeActive);

    private void OnClearMonitorClick(object sender, RoutedEventArgs e)
    {
        _monitorMessages.Clear();
        RefreshMonitor();
    }

    private void OnRestoreMcuDefaultsClick(object sender, RoutedEventArgs e) => RestoreMcuDefaults();

    private async void OnImportProfileClick(object sender, RoutedEventArgs e) => await ImportProfileAsync();

    private async void OnExportProfileClick(object sender, RoutedEventArgs e) => await ExportProfileAsync();

    /// <summary>
    /// Keeps the current surface selected after the re-enumeration, if it still exists.
    /// </summary>
    private void OnRefreshDevicesClick(object sender, RoutedEventArgs e) => RefreshSurfaceList(_currentName);

    private async void OnAddSurfaceClick(object sender, RoutedEventArgs e) => await AddSurfaceAsync();

    private async void OnRemoveSurfaceClick(object sender, RoutedEventArgs e) => await RemoveSurfaceAsync();

    private async void OnAddModifierClick(object sender, RoutedEventArgs e) => await AddModifierAsync();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnApplyClick(object sender, RoutedEventArgs e) => ApplyChanges();

    private void OnRevertClick(object sender, RoutedEventArgs e) => RevertChanges();

    private void OnWindowPositionChanged(object sender, PixelPointEventArgs e) => CapturePlacement();

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => CapturePlacement();

    /// <summary>
    /// Releases the capture subscription and turns Learn mode off, so listeners of
    /// InterfaceLearnModeChanged see the mode end when the window goes away.
    /// </summary>
    private void OnWindowClosed(object sender, EventArgs e)
    {
        StopCapture();
        SetInterfaceLearnMode(false);
    }
}
