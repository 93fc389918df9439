using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelbeFen.Core;
using MelbeFen.Platform.Mac;
using MelbeFen.Pro.Features;
using NAudio.Wave;

namespace MelbeFen.Desktop
{
    public sealed partial class MainWindow : Window
    {
        bool _selectingCachedStems;
        readonly DesktopPlaybackService _playback;
        readonly InMemoryPlaylist _playlist;
        readonly DesktopSessionStore _sessionStore;
        readonly DesktopPreferencesStore _preferencesStore;
        readonly DesktopKeyboardMappingStore _keyboardMappingStore;
        readonly DesktopKeyboardProfileStore _keyboardProfileStore;
        readonly string _externalControlsPath;
        readonly List<IDisposable> _midiSubscriptions;
        readonly List<ExternalControlProcessor> _midiProcessors;
        readonly Dictionary<Cs18AiMcuPort,CoreMidiOutput> _cs18Outputs;
        readonly Dictionary<Cs18AiMcuPort,Cs18AiMcuDecoder> _cs18Decoders;
        readonly Dictionary<Cs18AiMcuPort,ExternalControlProcessor> _cs18Processors;
        int _cs18RawMessagesRemaining;
        readonly DispatcherTimer _cs18FeedbackTimer;
        bool _cs18FeedbackCoolingDown;
        bool _cs18FeedbackPending;
        bool _handlingMidiInput;
        ExternalControlSettings _externalControls;
        DesktopExternalControlWindow? _externalControlEditor;
        readonly List<Control> _externalLearnControls;
        readonly Dictionary<string,DesktopTrackState> _trackStates;
        readonly ListBox _playlistView;
        readonly TextBlock _track;
        readonly TextBlock _currentClock;
        readonly TextBlock _totalClock;
        readonly TextBlock _clock;
        readonly TextBlock _loopDisplay;
        readonly TextBlock _loopStartClock;
        readonly TextBlock _loopEndClock;
        readonly TextBlock _speedDisplay;
        readonly TextBlock _semitonesDisplay;
        readonly TextBlock _centsDisplay;
        readonly TextBlock _volumeDisplay;
        readonly Button _volumeMode;
        readonly TextBlock _status;
        readonly TextBlock _authorizationNotice;
        readonly ParitySlider _position;
        readonly ParitySlider _speed;
        readonly ParitySlider _pitch;
        readonly ParitySlider _compactPitch;
        readonly ParitySlider _cents;
        readonly ParitySlider _volume;
        readonly ParitySlider _masterPan;
        readonly TextBlock _masterPanDisplay;
        readonly Button _mute;
        readonly Button _compactVolumeButton;
        readonly ParitySlider _compactVolume;
        bool _muted;
        readonly ToggleButton _followPlayhead;
        readonly CheckBox _loopEnabled;
        readonly CheckBox _equalizerEnabled;
        readonly ComboBox _equalizerPreset;
        readonly ParitySlider[] _equalizerBands;
        readonly TextBlock[] _equalizerGainDisplays;
        readonly CheckBox _normalize;
        readonly ToggleButton _stemsEnabled;
        readonly TextBlock _stemStatus;
        readonly List<StemControls> _stemControls;
        StemControls? _recordingControls;
        int _selectedMixerLaneIndex;
        readonly Button _recordButton;
        readonly Button _transportLoopButton;
        Button? _transportPlayButton;
        Button? _compactTransportPlayButton;
        readonly TextBlock _transportStart;
        readonly TextBlock _transportEnd;
        readonly StereoLevelMeter _stereoMeter;
        float _meterLeft;
        float _meterRight;
        bool _inputMeterMode;
        bool _startingInputMeter;
        bool _switchingVolumeMode;
        bool _recordingNormalizationEnabled;
        double _recordingNormalizationGain;
        bool _mainNormalizationEnabled;
        double _mainNormalizationGain;
        bool _syncingNormalizationControl;
        string? _displayedLaneName;
        RecordingTakeService? _recordingTake;
        int _recordingTimelineAnchored;
        long _recordingFirstPacketStartTimestamp;
        bool _recordingPlaybackWasPlaying;
        long _recordingInitialSourceFrame;
        long _recordingPlaybackStartedTimestamp;
        bool _finalizingRecording;
        Task<bool>? _recordingFinalization;
        readonly Func<RecordingTakeService,Task<RecordingTakeMetadata>> _recordingFinalizer;
        bool _externalAppendTransaction;
        readonly List<float> _liveRecordingPeaks;
        long _liveRecordingStartFrame;
        long _liveRecordingCapturedFrames;
        int _liveRecordingSampleRate;
        double _liveRecordingSpeed;
        bool _spacePlayPauseDown;
        readonly List<RecordingRevision> _recordingHistory;
        int _recordingHistoryIndex;
        readonly Dictionary<string,Guid> _recordingHistoryCursors;
        long? _recordingLoopEndMilliseconds;

private string? _newSongDestination;
        readonly StemWorkerService _stemWorker;
        CancellationTokenSource? _stemCreationCancellation;
        Button? _createStemsButton, _cancelStemsButton, _openStemsFolderButton, _selectCachedStemsButton;
        string? _stemFolder;
        IReadOnlyList<string>? _stemFolderFiles;
        readonly Func<string,Task<bool>> _stemFolderOpener;
        bool _restoringRecordingRevision;
        internal Func<string,Task<string?>>? ExistingStemFolderPicker { get; set; }
        Button CreateCacheSelectionButton()
        {
            _selectCachedStemsButton=Button("Use existing stems...", async()=>await SelectCachedStemsAsync());
            _selectCachedStemsButton.Height=25;
            _selectCachedStemsButton.Padding=new(7,1);
            _selectCachedStemsButton.Margin=new(0,0,7,0);
            _selectCachedStemsButton.IsEnabled=_loadedTrackPath is not null && _stemFolder is null;
            ToolTip.SetTip(_selectCachedStemsButton,"If cached stems are missing, select their old folder. The originals are preserved.");
            return _selectCachedStemsButton;
        }
        async Task SelectCachedStemsAsync()
        {
            if(!RequireProAuthorization())return;
            using var storageOperation=App.DeferExternalFilesForStorageOperation();
            var source=_loadedTrackPath;
            if(source is null||_selectingCachedStems||_stemCreationCancellation is not null||_recordingTake is not null||_finalizingRecording)return;
            _selectingCachedStems=true;
            try
            {
                if(_selectCachedStemsButton is not null)_selectCachedStemsButton.IsEnabled=false;
                var selected=ExistingStemFolderPicker is { } picker
                    ?await picker(source)
                    :await PickFolderAsync(source);
                if(selected is null||!FileSystemPathComparer.Instance.Equals(source,_loadedTrackPath)
                    ||_stemCreationCancellation is not null||_recordingTake is not null||_finalizingRecording)return;
                await RunStorageLoadAsync(() =>
                {
                    if(!RequireProAuthorization())return Task.CompletedTask;
                    var root=_preferences.StemStoragePath;
                    var ffmpeg=_playback.FfmpegPath;
                    return Task.Run(()=>
                    {
                        var importer=new MelbeFen.Audio.SoundTouch.NormalizedAudioImporter(ffmpeg);
                        StemCacheAssociation.Import(source,root,selected,path =>
                        {
                            using var imported=importer.Import(path);
                            if(imported.Duration<=TimeSpan.Zero)
                                throw new InvalidDataException("The selected stem contains no audio.");
                        });
                    });
                });
                if(FileSystemPathComparer.Instance.Equals(source,_loadedTrackPath))
                    await LoadCachedStemsAsync(source,false);
            }
            catch(Exception cacheEx)
            {
                if(FileSystemPathComparer.Instance.Equals(source,_loadedTrackPath))
                {
                    ReportError("Could not use the selected stems. Choose a complete six-stem WAV or FLAC folder. Original files were preserved.",
                        cacheEx,"stems.cache-selection-failed");
                    await ParityDialogs.ShowNotice(this,
                        "Could not use selected stems",
                        "Could not use the selected stems. Choose a complete six-stem WAV or FLAC folder. Original files were preserved.");
                }
            }
            finally
            {
                _selectingCachedStems=false;
                if(_selectCachedStemsButton is not null)
                    _selectCachedStemsButton.IsEnabled=_loadedTrackPath is not null&&_stemFolder is null;
            }
        }
        async Task<string?> PickFolderAsync(string source)
        {
            var folder=(await StorageProvider.OpenFolderPickerAsync(new()
            {
                Title="Choose existing stems for "+source,
                AllowMultiple=false
            })).FirstOrDefault();
            return folder?.TryGetLocalPath();
        }
        readonly ComboBox _nudge;
        readonly WaveformView _waveform;
        readonly WaveformView _compactWaveform;
        readonly Avalonia.Controls.TextBlock _compactCurrentClock;
        readonly Avalonia.Controls.TextBlock _compactTotalClock;
        readonly Avalonia.Controls.TextBlock _compactTrack;
        readonly Avalonia.Controls.TextBlock _compactLoopStart;
        readonly Avalonia.Controls.TextBlock _compactLoopEnd;
        readonly Avalonia.Controls.TextBlock _compactStatus;
        readonly Avalonia.Controls.TextBlock _compactSpeedDisplay;
        readonly Avalonia.Controls.TextBlock _compactPitchDisplay;
        readonly Avalonia.Controls.TextBlock _compactVolumeDisplay;
        readonly Avalonia.Controls.CheckBox _compactLoopEnabled;
        readonly Avalonia.Threading.DispatcherTimer _timer;
        readonly Avalonia.Threading.DispatcherTimer _trackStateSaveTimer;
        long _lastLoggedUnderrunCount;
        bool _updatingPosition, _updatingLoop, _updatingPlaylistSelection, _restoringTrackState;
        bool _applyingMultitrackPreset;
        bool _switchingTracks;
        bool _applyingEqualizerPreset;
        bool _trackEndHandled, _playbackWasPlaying;
        bool _windowBoundsRestored;
        Avalonia.Point? _playlistDragOrigin;
        int _playlistDragIndex=-1;
        bool _playlistDragActive;
        Avalonia.Controls.ListBoxItem? _playlistDragItem;
        Avalonia.Controls.Menu? _mainMenu;
        Control? _mainContent,_compactContent;
        Avalonia.Controls.MenuItem? _compactApplicationMenuItem;
        ScrollViewer? _centerScroll;
        bool _compactApplication,_compactPlaylist;
        double _fullWindowWidth,_fullWindowHeight,_compactWindowHeight;
        double _compactWindowWidth;
        PixelPoint? _fullWindowPosition,_compactWindowPosition;
        string? _loadedTrackPath;
        DetailWaveformExportSource? _detailWaveformExportSource;
        long _recordingTimelineOffsetMilliseconds, _recordingSourceDurationMilliseconds;
        Avalonia.Controls.MenuItem? _fileExportLoopMenuItem, _waveformExportLoopMenuItem;
        string? _playlistPath;
        bool _playlistIsDirty,_restoreLoadedTrackAfterShow;
        DesktopPreferences _preferences;
        KeyboardMapping _keyboardMapping;
        IReadOnlyDictionary<KeyboardAction,IReadOnlyList<KeyboardGesture>>? _keyboardOverrides;
        DesktopKeyboardProfileState _keyboardProfiles;
        readonly UpdateService _updateService;
        readonly BetaUpdateDiscovery _betaUpdateDiscovery;
        readonly PublicProUpdateDiscovery _publicProUpdateDiscovery;
        readonly CancellationTokenSource _updateCancellation;
        readonly Func<int> _updateRevision;
        Avalonia.Controls.MenuItem? _checkUpdatesMenuItem;
        bool _checkingForUpdates;
        bool _automaticUpdateChecked;
        readonly Action<Uri> _openUpdateBrowser;
        readonly Func<string> _updateVersion;
        bool _updateExitSessionSaved;
        readonly Dictionary<string,DashboardCard> _dashboardCards;
        readonly Dictionary<string,DashboardCardState> _defaultDashboard;
        readonly Dictionary<string,DashboardCardState[]> _savedDashboardViews;
        Avalonia.Controls.Canvas? _dashboard;
        readonly bool _containerLayoutEnabled;
        IReadOnlyList<DashboardCardState>? _legacyDashboardCards;
        ContainerDashboard? _containerDashboard;
        readonly string _containerLayoutPath;
        readonly Func<FilePickerSaveOptions,Task<string?>>? _playlistSavePathPicker;
        FolderDropScan? _folderDropScan;
        bool _folderDropImportActive;
        int _folderDropGeneration;
        Avalonia.Controls.MenuItem? _cancelFolderImportMenuItem;
        readonly Func<DesktopLicenseManager> _licenseManagerFactory;
        Avalonia.Controls.MenuItem? _cardVisibilityMenu,_restoreViewMenu,_replaceViewMenu,_editLayoutMenu;
        ThemeModeSwitch? _themeModeSwitch;
        StackPanel? _transportControlRows;
        readonly SemaphoreSlim _storageLoadGate=new(1,1);
        readonly HashSet<Task> _storageLoads=new();
        string? _lastPlaybackError;
        bool _outputUnavailableNoticeVisible;
        string? _commercialRenewalNotice;
        const double TransportButtonWidth=38;
        const double TransportButtonHeight=30;
        Avalonia.Controls.MenuItem? _studyLayoutsMenu,_studyScaleMenu;
        ScrollViewer? _studyScroll;
        LayoutTransformControl? _studyTransform;
        Grid? _studyVolumeControls,_studyPlaylistGrid;
        StackPanel? _studyVolumeHeader;
        ComboBox? _studyPlaylistDropdown;
        TextBlock? _studyPlaylistHint;
        Button? _studyLoadTrack;
        Avalonia.Controls.MenuItem? _normalizeWaveformMenu,_removeWaveformNormalizationMenu;
        Avalonia.Controls.MenuItem? _normalizeAudioMenu,_removeAudioNormalizationMenu;
        bool _normalizationInProgress;
        readonly Avalonia.Controls.MenuItem? _recentFilesMenu,_recentPlaylistsMenu;
        static void BackupLegacySession(string directory)
        {
            var source=Path.Combine(directory,"desktop-session.json");
            var backup=source+".before-container-layout";
            if(File.Exists(source)&&!File.Exists(backup))File.Copy(source,backup);
        }

        public MainWindow():this(new MelbeFen.Platform.DesktopPlatformPaths().ApplicationDataDirectory,false,true,null,null,null,null,null,null,null,null,null,null)
        {
        }
    }
}
