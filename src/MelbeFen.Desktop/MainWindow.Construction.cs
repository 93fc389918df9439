/*
 * Builds and starts the application's main desktop window. The field initialisers create the
 * controls, timers, stores and lookup tables before any constructor code runs. The constructor
 * then fills each injectable service from its optional parameter or a default, and loads
 * preferences, keyboard mappings, profiles and external-control settings from the application data
 * directory. Next it sizes the window, installs input, drag-drop, size and position handlers,
 * builds the layout, wires events, restores the session and connects MIDI. Work that needs a shown
 * window waits in the Opened handler: focus, window bounds, deferred track opening, the update
 * check and the CS18 retry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set once in the constructor, either to the injected service or to a new default instance.
    /// </summary>
    private readonly DesktopPlaybackService _playback;
    private readonly InMemoryPlaylist _playlist = new();
    private readonly List<IDisposable> _midiSubscriptions = new();
    private readonly List<MelbeFen.Pro.Features.ExternalControlProcessor> _midiProcessors = new();
    /// <summary>
    /// This table and the next two are keyed by the same Cs18AiMcuPort type, so one port can look
    /// up its output, decoder and processor together.
    /// </summary>
    private readonly Dictionary<MelbeFen.Pro.Features.Cs18AiMcuPort, MelbeFen.Platform.Mac.CoreMidiOutput> _cs18Outputs = new();
    private readonly Dictionary<MelbeFen.Pro.Features.Cs18AiMcuPort, MelbeFen.Pro.Features.Cs18AiMcuDecoder> _cs18Decoders = new();
    private readonly Dictionary<MelbeFen.Pro.Features.Cs18AiMcuPort, MelbeFen.Pro.Features.ExternalControlProcessor> _cs18Processors = new();
    /// <summary>
    /// Unlike most injected delegates, this one gets no default, so it stays null when the caller
    /// passes none.
    /// </summary>
    private readonly Func<string?, Task<bool>>? _stemFolderOpener;
    private readonly MelbeFen.Pro.Features.DesktopSessionStore _sessionStore;
    private readonly MelbeFen.Pro.Features.DesktopPreferencesStore _preferencesStore;
    private readonly MelbeFen.Pro.Features.DesktopKeyboardMappingStore _keyboardMappingStore;
    private readonly MelbeFen.Pro.Features.DesktopKeyboardProfileStore _keyboardProfileStore;
    /// <summary>
    /// Starts at the defaults, and the constructor then replaces it with the mapping read from
    /// _keyboardMappingStore.
    /// </summary>
    private MelbeFen.Core.KeyboardMapping _keyboardMapping = KeyboardMapping.Defaults;
    private IReadOnlyDictionary<MelbeFen.Core.KeyboardAction, IReadOnlyList<MelbeFen.Core.KeyboardGesture>> _keyboardOverrides = new Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>();
    /// <summary>
    /// A placeholder profile named "Generic MIDI Learn" with every optional setting null. The
    /// constructor replaces it with the result of LoadExternalControls.
    /// </summary>
    private MelbeFen.Pro.Features.ExternalControlSettings _externalControls = new(false, "", "Generic MIDI Learn", null, null, null, null, null, null, null, null, null, null, null);
    /// <summary>
    /// Starts on the first preset name with no saved profiles, until _keyboardProfileStore.Load()
    /// replaces it.
    /// </summary>
    private MelbeFen.Pro.Features.DesktopKeyboardProfileState _keyboardProfiles = new(KeyboardMappingPresets.Names[0], new Dictionary<string, Dictionary<KeyboardAction, IReadOnlyList<KeyboardGesture>>>());
    private string _externalControlsPath;
    private readonly List<Control> _externalLearnControls = new();
    /// <summary>
    /// Keyed by track file path and compared with FileSystemPathComparer, so two spellings of one
    /// path match whenever that comparer treats them as equal.
    /// </summary>
    private readonly Dictionary<string, MelbeFen.Pro.Features.DesktopTrackState> _trackStates = new(FileSystemPathComparer.Instance);
    private int _cs18RawMessagesRemaining = 256;
    /// <summary>
    /// A 50 ms interval gives up to 20 ticks per second.
    /// </summary>
    private readonly DispatcherTimer _cs18FeedbackTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly ListBox _playlistView = new() { MinHeight = 280 };
    private readonly TextBlock _track = new() { Text = "No track loaded", FontSize = 13, Classes = { "subtle" } };
    private readonly TextBlock _currentClock = new() { Text = "00:00.000", FontSize = 48, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("Consolas") };
    private readonly TextBlock _totalClock = new() { Text = "00:00.000", FontSize = 17, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0,4,0,0) };
    private readonly TextBlock _clock = new() { Text = "00:00.000 / 00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 17 };
    private readonly TextBlock _loopDisplay = new() { Text = "A 00:00.000   B 00:00.000" };
    private readonly TextBlock _loopStartClock = new() { Text = "00:00.000", FontSize = 23, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0,8) };
    private readonly TextBlock _loopEndClock = new() { Text = "00:00.000", FontSize = 23, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0,8) };
    private readonly TextBlock _speedDisplay = new() { Text = "100%", FontSize = 15.2, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _semitonesDisplay = new() { Text = "0", FontSize = 15.2};
    private readonly TextBlock _centsDisplay = new() { Text = "0", FontSize = 15.2 };
    private readonly TextBlock _volumeDisplay = new() { Text = "100%", FontSize = 14.4 };
    private readonly Button _volumeMode = new() { Content = "Output", Padding = new Thickness(8,3) };
    private readonly TextBlock _status = new() { Text = "Ready", Classes = { "subtle" } };
    private readonly TextBlock _authorizationNotice = new()
    {
        Name = "AuthorizationNotice",
        IsVisible = false,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(12, 6)
    };
    /// <summary>
    /// The position runs on a normalised 0 to 1 scale, not in seconds.
    /// </summary>
    private readonly ParitySlider _position = new() { Minimum = 0, Maximum = 1 };
    /// <summary>
    /// A value of 1 is normal rate. In the container layouts the constructor lowers Maximum to 1.8.
    /// </summary>
    private readonly ParitySlider _speed = new() { Minimum = PlaybackLimits.MinimumRate, Maximum = PlaybackLimits.MaximumRate, Value = 1, ResetValue = 1 };
    private readonly ParitySlider _pitch = new() { Minimum = PlaybackLimits.MinimumSemitones, Maximum = PlaybackLimits.MaximumSemitones, Value = 0 };
    /// <summary>
    /// Uses the same semitone range as _pitch.
    /// </summary>
    private readonly ParitySlider _compactPitch = new() { Minimum = PlaybackLimits.MinimumSemitones, Maximum = PlaybackLimits.MaximumSemitones, Value = 0 };
    private readonly ParitySlider _cents = new() { Minimum = PlaybackLimits.MinimumCents, Maximum = PlaybackLimits.MaximumCents, Value = 0 };
    /// <summary>
    /// Volume runs from 0 to 100 percent. The constructor overwrites Value with the saved
    /// MasterVolume before ApplyVolume runs.
    /// </summary>
    private readonly ParitySlider _volume = new() { Minimum = 0, Maximum = 100, Value = 100, ResetValue = 100 };
    /// <summary>
    /// Pan runs from -1 to 1, with 0 as centre, which matches the initial "C" display below.
    /// </summary>
    private readonly ParitySlider _masterPan = new() { Minimum = -1, Maximum = 1, Value = 0 };
    private readonly TextBlock _masterPanDisplay = new() { Text = "C", FontSize = 12, Classes = { "subtle" }, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _mute = new() { Content = "M", Width = 28, Height = 26, Margin = new Thickness(0,4,0,0), Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button _compactVolumeButton = new() { Content = new TransportSymbol(TransportSymbolKind.Volume), Width = 36, Height = 32, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ParitySlider _compactVolume = new() { Minimum = 0, Maximum = 100, Value = 100, ResetValue = 100 };
    private readonly ToggleButton _followPlayhead = new() { Content = "Follow playhead", IsChecked = true, Margin = new Thickness(0,5,0,0), Padding = new Thickness(8,3) };
    private readonly CheckBox _loopEnabled = new() { Content = "Enabled", FontSize = 16 };
    private readonly CheckBox _equalizerEnabled = new() { Content = "Enabled" };
    private readonly ComboBox _equalizerPreset = new() { ItemsSource = new[] { "Flat", "Guitar Focus", "Vocal Reduce", "Bass Focus", "Treble Focus", "Custom" }, SelectedIndex = 0 };
    /// <summary>
    /// Seven equaliser bands, each from -12 to +12. Index i here matches index i in
    /// _equalizerGainDisplays.
    /// </summary>
    private readonly ParitySlider[] _equalizerBands = Enumerable.Range(0, 7).Select(_ => new ParitySlider { Minimum = -12, Maximum = 12, Value = 0 }).ToArray();
    private readonly TextBlock[] _equalizerGainDisplays = Enumerable.Range(0, 7).Select(_ => new TextBlock { Text = "0", FontSize = 10, Foreground = Brush.Parse("#6ECF78"), HorizontalAlignment = HorizontalAlignment.Center }).ToArray();
    private readonly CheckBox _normalize = new() { Content = "Peak normalize" };
    private readonly ToggleButton _stemsEnabled = new() { Content = "Stems: Off", IsEnabled = false, IsVisible = false, Height = 25, Padding = new Thickness(7,1) };
    private readonly TextBlock _stemStatus = new() { Text = "No cached stems", Classes = { "subtle" } };
    private readonly List<StemControls> _stemControls = new();
    /// <summary>
    /// -1 means no mixer lane is selected.
    /// </summary>
    private int _selectedMixerLaneIndex = -1;
    private readonly Button _recordButton = new() { Content = new TransportSymbol(TransportSymbolKind.Record), Width = TransportButtonWidth, Height = TransportButtonHeight, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button _transportLoopButton = new() { Content = new TransportSymbol(TransportSymbolKind.Loop), Width = TransportButtonWidth, Height = TransportButtonHeight, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _transportStart = new() { Text = "A 00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 11 };
    private readonly TextBlock _transportEnd = new() { Text = "B 00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 11 };
    private readonly StereoLevelMeter _stereoMeter = new() { Width = 52, MinHeight = 60, VerticalAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// Both gains start at 1, which leaves levels unchanged until a normalisation value is set.
    /// </summary>
    private double _recordingNormalizationGain = 1, _mainNormalizationGain = 1;
    private string _displayedLaneName = "Main";
    /// <summary>
    /// Starts as an already-completed true result, so awaiting it before any recording has happened
    /// returns at once.
    /// </summary>
    private Task<bool> _recordingFinalization = Task.FromResult(true);
    private List<float> _liveRecordingPeaks = new();
    private int _liveRecordingSampleRate = 48000;
    private double _liveRecordingSpeed = 1;
    private readonly List<RecordingRevision> _recordingHistory = new();
    /// <summary>
    /// -1 means the history is empty and no revision is current.
    /// </summary>
    private int _recordingHistoryIndex = -1;
    /// <summary>
    /// Keyed by file path with the same comparer as _trackStates.
    /// </summary>
    private readonly Dictionary<string, Guid> _recordingHistoryCursors = new(FileSystemPathComparer.Instance);
    private readonly MelbeFen.Pro.Features.StemWorkerService _stemWorker = new();
    /// <summary>
    /// Declared nullable but starts as an empty array, not null.
    /// </summary>
    private IReadOnlyList<string>? _stemFolderFiles = Array.Empty<string>();
    private readonly ComboBox _nudge = new() { ItemsSource = new[] { "10 ms", "100 ms", "500 ms", "1 sec" }, SelectedIndex = 0, Width = 82 };
    private readonly WaveformView _waveform = new();
    private readonly WaveformView _compactWaveform = new();
    private readonly TextBlock _compactCurrentClock = new() { Text = "00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 24, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _compactTotalClock = new() { Text = "00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 10, Classes = { "subtle" } };
    private readonly TextBlock _compactTrack = new() { Text = "No track loaded", FontSize = 11, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _compactLoopStart = new() { Text = "00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 10 };
    private readonly TextBlock _compactLoopEnd = new() { Text = "00:00.000", FontFamily = new FontFamily("Consolas"), FontSize = 10 };
    private readonly TextBlock _compactStatus = new() { Text = "Ready", FontSize = 10 };
    private readonly TextBlock _compactSpeedDisplay = CompactValueDisplay("100%");
    private readonly TextBlock _compactPitchDisplay = CompactValueDisplay("0");
    private readonly TextBlock _compactVolumeDisplay = CompactValueDisplay("100%");
    private readonly CheckBox _compactLoopEnabled = new() { Content = "LOOP", FontSize = 9, Margin = new Thickness(0) };
    /// <summary>
    /// A 100 ms interval gives about 10 ticks per second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// A 350 ms interval gives about three ticks per second.
    /// </summary>
    private readonly DispatcherTimer _trackStateSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// -1 means no playlist drag is in progress.
    /// </summary>
    private int _playlistDragIndex = -1;
    /// <summary>
    /// These defaults match the 1280 x 819 size the constructor gives the window.
    /// </summary>
    private double _fullWindowWidth = 1280, _fullWindowHeight = 819;
    private double _compactWindowWidth = 760, _compactWindowHeight = 300;
    private bool _restoreLoadedTrackAfterShow;
    private DesktopPreferences _preferences = DesktopPreferences.Default;
    private bool _muted;
    private bool _compactApplication;
    private readonly Action<Uri> _openUpdateBrowser;
    private readonly Func<string> _updateVersion;
    private readonly Func<int> _updateRevision;
    private UpdateService _updateService;
    private readonly BetaUpdateDiscovery _betaUpdateDiscovery;
    private readonly PublicProUpdateDiscovery _publicProUpdateDiscovery;
    /// <summary>
    /// One source shared by all update work, so a single cancel reaches every request that holds
    /// its token.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellation = new();
    private readonly Func<RecordingTakeService, Task<RecordingTakeMetadata>> _recordingFinalizer;
    private readonly Func<FilePickerSaveOptions, Task<string?>>? _playlistSavePathPicker;
    private readonly bool _containerLayoutEnabled;
    private readonly string _containerLayoutPath;
    /// <summary>
    /// Card names match with ordinal, case-insensitive comparison, as do the names in the next two
    /// tables.
    /// </summary>
    private readonly Dictionary<string, DashboardCard> _dashboardCards = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MelbeFen.Pro.Features.DashboardCardState> _defaultDashboard = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MelbeFen.Pro.Features.DashboardCardState[]> _savedDashboardViews = new(StringComparer.OrdinalIgnoreCase);
    private MenuItem _recentFilesMenu = new() { Header = "Recent files" };
    private MenuItem _recentPlaylistsMenu = new() { Header = "Recent playlists" };
    private readonly Func<DesktopLicenseManager> _licenseManagerFactory;
    /// <summary>
    /// Stays false until the window bounds are restored. Until then the PositionChanged handler
    /// ignores moves.
    /// </summary>
    private bool _windowBoundsRestored;
    /// <summary>
    /// A count of 1 lets only one holder pass at a time, which serialises storage loads.
    /// </summary>
    private readonly SemaphoreSlim _storageLoadGate = new(1, 1);
    private readonly HashSet<Task> _storageLoads = new();

    /// <summary>
    /// Every optional parameter that is null gets a built-in default, except playlistSavePathPicker
    /// and stemFolderOpener. For example, with containerLayoutStudy true and directory D, the data
    /// directory becomes D/container-layout-study. containers.json and every store then live in
    /// that subfolder, and the layout flag is on.
    /// </summary>
    internal MainWindow(string applicationDataDirectory, bool containerLayoutStudy = false, bool productionLayout = false, DesktopPlaybackService? playback = null, Func<FilePickerSaveOptions, Task<string?>>? playlistSavePathPicker = null, Func<string?, Task<bool>>? stemFolderOpener = null, Func<DesktopLicenseManager>? licenseManagerFactory = null, Func<RecordingTakeService, Task<RecordingTakeMetadata>>? recordingFinalizer = null, Action<Uri>? updateBrowserOpener = null, Func<string>? updateVersion = null, BetaUpdateDiscovery? betaUpdateDiscovery = null, Func<int>? updateRevision = null, PublicProUpdateDiscovery? publicProUpdateDiscovery = null)
    {
        _playback = playback ?? new();
        _openUpdateBrowser = updateBrowserOpener ?? (uri => OpenUpdateBrowser(uri));
        _updateVersion = updateVersion ?? UpdateService.CurrentVersion;
        _updateRevision = updateRevision ?? UpdateService.CurrentReleaseRevision;
        _updateService = new UpdateService();
        _betaUpdateDiscovery = betaUpdateDiscovery ?? new();
        _publicProUpdateDiscovery = publicProUpdateDiscovery ?? new();
        // The default finalizer only calls CompleteAsync on the take.
        _recordingFinalizer = recordingFinalizer ?? (take => take.CompleteAsync());
        _playlistSavePathPicker = playlistSavePathPicker;
        _stemFolderOpener = stemFolderOpener;
        _licenseManagerFactory = licenseManagerFactory ?? (() => new DesktopLicenseManager());
        // Either flag turns on the container layout. Only the study flag redirects data into a
        // subfolder and changes the title.
        _containerLayoutEnabled = containerLayoutStudy || productionLayout;
        // This must run before the paths and stores below are built, or they would point at the
        // shared data directory.
        if (containerLayoutStudy) applicationDataDirectory = Path.Combine(applicationDataDirectory, "container-layout-study");
        _containerLayoutPath = Path.Combine(applicationDataDirectory, "containers.json");
        // The backup runs before the session store is created over the same directory.
        if (productionLayout) BackupLegacySession(applicationDataDirectory);
        _sessionStore = new(applicationDataDirectory, _containerLayoutEnabled);
        _preferencesStore = new(applicationDataDirectory);
        _keyboardMappingStore = new(applicationDataDirectory);
        _keyboardProfileStore = new(applicationDataDirectory);
        _externalControlsPath = Path.Combine(applicationDataDirectory, "external-controls.json");
        // Preferences load first because the theme, volume, mute state and audio route below all
        // read them.
        _preferences = _preferencesStore.Load();
        ApplyTheme(_preferences.ColorScheme);
        _volume.Value = _preferences.MasterVolume; _muted = _preferences.MasterMuted;
        // If applying the saved audio route throws, a warning is logged and the preferences keep
        // an empty AudioDevices value, so startup continues on fallback settings rather than
        // failing.
        try { _playback.ConfigureAudio(_preferences.AudioDevices ?? new()); }
        catch (Exception exception) { SupportDiagnostics.Warning("audio.startup-route-fallback", "Saved audio route was unavailable; application continued with fallback settings.", exception); _preferences = _preferences with { AudioDevices = new() }; }
        // One load returns both the base mapping and the per-action overrides, which are kept in
        // separate fields.
        var loadedKeyboard = _keyboardMappingStore.Load();
        _keyboardMapping = loadedKeyboard.Mapping;
        _keyboardOverrides = loadedKeyboard.Overrides;
        _keyboardProfiles = _keyboardProfileStore.Load();
        _externalControls = LoadExternalControls();
        Title = "MelbeFenoratory Pro " + Program.ApplicationVersion();
        if (containerLayoutStudy) Title += " — CONTAINER LAYOUT STUDY (unsigned experiment)";
        Width = 1280; Height = 819;
        WindowState = WindowState.Normal;
        WindowStartupLocation = WindowStartupLocation.Manual;
        if (_containerLayoutEnabled) _speed.Maximum = 1.8;
        // The container layouts drop the minimum size entirely. Otherwise the window cannot shrink
        // below 1180 x 700.
        MinWidth = _containerLayoutEnabled ? 0 : 1180; MinHeight = _containerLayoutEnabled ? 0 : 700;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
        // Tunnel routing, with handled events included, lets the window see every key press before
        // its child controls, even presses a control has already marked handled.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel, true);
        // A local captured by the Opened handler, so the focus setup runs only on the first Opened
        // event.
        bool initializeKeyboardFocus = true;
        Opened += async (_, _) =>
        {
            if (initializeKeyboardFocus)
            {
                initializeKeyboardFocus = false;
                // Posting defers focus until the dispatcher reaches this Input-priority item,
                // rather than moving focus inside the Opened callback itself.
                Dispatcher.UIThread.Post(() =>
                {
                    // The container layout always focuses the playlist canvas. Otherwise an active
                    // window focuses the compact title bar or the playlist surface, and an
                    // inactive window focuses itself.
                    if (_containerLayoutEnabled)
                    {
                        FocusPlaylistCanvas();
                    }
                    else if (IsActive)
                    {
                        if (_compactApplication) CompactTitleBar.Focus();
                        else FocusPlaylistSurface();
                    }
                    else
                    {
                        Focus();
                    }
                }, DispatcherPriority.Input);
            }
            // After a 200 ms pause, bounds restore, deferred track opening, the update check and
            // the CS18 retry run on every Opened event, not just the first.
            await Task.Delay(200);
            RestoreActiveWindowBounds();
            // The flag is cleared before the track opens, so a later Opened event does not open it
            // again.
            if (_restoreLoadedTrackAfterShow) { _restoreLoadedTrackAfterShow = false; OpenSelectedTrackIfNeeded(false); }
            // Not awaited, so the CS18 retry below starts without waiting for the update check.
            CheckForUpdatesAsync(false);
            await RetryCs18StartupConnectionAsync();
        };
        SizeChanged += (_, _) =>
        {
            // The centre area scrolls only when the client height falls below 760. For example,
            // 700 gives Auto and 800 gives Disabled. The null check covers the time before the
            // scroll viewer exists.
            if (_centerScroll != null) _centerScroll.VerticalScrollBarVisibility = ClientSize.Height < 760 ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        };
        PositionChanged += (_, e) =>
        {
            // Moves before bounds restoration, or while maximised or minimised, are ignored so
            // they do not overwrite the remembered normal-state position.
            if (!_windowBoundsRestored
                || WindowState != WindowState.Normal)
                return;
            // The compact and full modes each remember their own window position.
            if (_compactApplication) _compactWindowPosition = e.Point;
            else _fullWindowPosition = e.Point;
        };
        DragDrop.SetAllowDrop(this, true);
        // Direct and Bubble routing let the window handle drags aimed at itself as well as drags
        // that bubble up from child controls.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The layout is built first, so registering learn targets, wiring events and refreshing
        // states all work on controls already in the tree.
        Content = BuildLayout();
        RegisterPrimaryExternalLearnTargets();
        UpdateLoopExportAvailability();
        WireEvents();
        RefreshToggleButtonStates();
        // Runs after the saved volume and mute were read, so the restored level takes effect
        // before the session is restored.
        ApplyVolume();
        RestoreSession();
        // MIDI connects last, after preferences, external-control settings and the layout are all
        // in place.
        ConnectMidi();
    }
}
