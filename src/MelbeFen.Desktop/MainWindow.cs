/*
 * Part of the main window: it declares the window's shared state flags and fields, and lets the
 * user point the loaded track at a folder of stems that already exist. SelectCachedStemsAsync gets
 * a folder, either from ExistingStemFolderPicker or the system folder picker. It then checks each
 * stem file on a background task, hands the folder to StemCacheAssociation, and reloads the cached
 * stems for the track. The track path is captured before each await and checked again afterwards,
 * so a track switch, stem creation or recording that starts in the meantime stops the flow. The
 * same file holds a one-time backup of the legacy session file and the parameterless constructor.
 */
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
        /// <summary>
        /// Re-entrancy guard for SelectCachedStemsAsync; set for the whole selection and cleared in
        /// its finally block.
        /// </summary>
        bool _selectingCachedStems;
        bool _cs18FeedbackCoolingDown;
        bool _cs18FeedbackPending;
        bool _handlingMidiInput;
        DesktopExternalControlWindow? _externalControlEditor;
        StemControls? _recordingControls;
        Button? _transportPlayButton;
        Button? _compactTransportPlayButton;
        float _meterLeft;
        float _meterRight;
        bool _inputMeterMode;
        bool _startingInputMeter;
        bool _switchingVolumeMode;
        bool _recordingNormalizationEnabled;
        bool _mainNormalizationEnabled;
        bool _syncingNormalizationControl;
        RecordingTakeService? _recordingTake;
        int _recordingTimelineAnchored;
        long _recordingFirstPacketStartTimestamp;
        bool _recordingPlaybackWasPlaying;
        long _recordingInitialSourceFrame;
        long _recordingPlaybackStartedTimestamp;
        bool _finalizingRecording;
        bool _externalAppendTransaction;
        long _liveRecordingStartFrame;
        long _liveRecordingCapturedFrames;
        bool _spacePlayPauseDown;
        long? _recordingLoopEndMilliseconds;

private string? _newSongDestination;
        CancellationTokenSource? _stemCreationCancellation;
        Button? _createStemsButton, _cancelStemsButton, _openStemsFolderButton, _selectCachedStemsButton;
        string? _stemFolder;
        bool _restoringRecordingRevision;
        /// <summary>
        /// When set, it replaces the system folder picker: it receives the loaded track path and
        /// returns a local folder path, or null to cancel.
        /// </summary>
        internal Func<string,Task<string?>>? ExistingStemFolderPicker { get; set; }
        /// <summary>
        /// Keeps the button in a field so SelectCachedStemsAsync can disable it while running and
        /// recompute it afterwards. It is enabled only when a track is loaded and no stem folder is
        /// set yet.
        /// </summary>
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
            // The deferral lives until the method returns, because of the using declaration.
            using var storageOperation=App.DeferExternalFilesForStorageOperation();
            // Captured so later checks can detect that a different track was loaded during one of
            // the awaits.
            var source=_loadedTrackPath;
            // Does nothing while another selection, stem creation, recording take or recording
            // finalization is in progress.
            if(source is null||_selectingCachedStems||_stemCreationCancellation is not null||_recordingTake is not null||_finalizingRecording)return;
            _selectingCachedStems=true;
            try
            {
                if(_selectCachedStemsButton is not null)_selectCachedStemsButton.IsEnabled=false;
                var selected=ExistingStemFolderPicker is { } picker
                    ?await picker(source)
                    :await PickFolderAsync(source);
                // Checked again after the picker returns: a cancelled picker (null), a changed
                // track, or newly started stem creation or recording aborts without importing.
                if(selected is null||!FileSystemPathComparer.Instance.Equals(source,_loadedTrackPath)
                    ||_stemCreationCancellation is not null||_recordingTake is not null||_finalizingRecording)return;
                await RunStorageLoadAsync(() =>
                {
                    if(!RequireProAuthorization())return Task.CompletedTask;
                    // Read on the UI thread before Task.Run, so the background work uses values
                    // captured at this point.
                    var root=_preferences.StemStoragePath;
                    var ffmpeg=_playback.FfmpegPath;
                    return Task.Run(()=>
                    {
                        var importer=new MelbeFen.Audio.SoundTouch.NormalizedAudioImporter(ffmpeg);
                        // The callback decodes each candidate stem and throws InvalidDataException
                        // when its duration is zero or less. Exceptions that reach this method are
                        // handled by the catch below.
                        StemCacheAssociation.Import(source,root,selected,path =>
                        {
                            using var imported=importer.Import(path);
                            if(imported.Duration<=TimeSpan.Zero)
                                throw new InvalidDataException("The selected stem contains no audio.");
                        });
                    });
                });
                // Reloads only if the same track is still loaded. The false argument is passed
                // through to LoadCachedStemsAsync unchanged.
                if(FileSystemPathComparer.Instance.Equals(source,_loadedTrackPath))
                    await LoadCachedStemsAsync(source,false);
            }
            catch(Exception cacheEx)
            {
                // Failures for a track that is no longer loaded are swallowed. The error is logged
                // and a notice is shown only for the current track.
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
                // Runs on every exit path, including the early returns, so the guard is cleared
                // and the button state matches the current track and stem folder.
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
            // Yields null when the user cancels or the chosen folder has no local file-system
            // path.
            return folder?.TryGetLocalPath();
        }
        long _lastLoggedUnderrunCount;
        bool _updatingPosition, _updatingLoop, _updatingPlaylistSelection, _restoringTrackState;
        bool _applyingMultitrackPreset;
        bool _switchingTracks;
        bool _applyingEqualizerPreset;
        bool _trackEndHandled, _playbackWasPlaying;
        Avalonia.Point? _playlistDragOrigin;
        bool _playlistDragActive;
        Avalonia.Controls.ListBoxItem? _playlistDragItem;
        Avalonia.Controls.Menu? _mainMenu;
        Control? _mainContent,_compactContent;
        Avalonia.Controls.MenuItem? _compactApplicationMenuItem;
        ScrollViewer? _centerScroll;
        bool _compactPlaylist;
        PixelPoint? _fullWindowPosition,_compactWindowPosition;
        string? _loadedTrackPath;
        DetailWaveformExportSource? _detailWaveformExportSource;
        long _recordingTimelineOffsetMilliseconds, _recordingSourceDurationMilliseconds;
        Avalonia.Controls.MenuItem? _fileExportLoopMenuItem, _waveformExportLoopMenuItem;
        string? _playlistPath;
        bool _playlistIsDirty;
        Avalonia.Controls.MenuItem? _checkUpdatesMenuItem;
        bool _checkingForUpdates;
        bool _automaticUpdateChecked;
        bool _updateExitSessionSaved;
        Avalonia.Controls.Canvas? _dashboard;
        IReadOnlyList<DashboardCardState>? _legacyDashboardCards;
        ContainerDashboard? _containerDashboard;
        FolderDropScan? _folderDropScan;
        bool _folderDropImportActive;
        int _folderDropGeneration;
        Avalonia.Controls.MenuItem? _cancelFolderImportMenuItem;
        Avalonia.Controls.MenuItem? _cardVisibilityMenu,_restoreViewMenu,_replaceViewMenu,_editLayoutMenu;
        ThemeModeSwitch? _themeModeSwitch;
        StackPanel? _transportControlRows;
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
        /// <summary>
        /// Copies desktop-session.json to a ".before-container-layout" file only if the source
        /// exists and no backup exists yet. The first backup is therefore never overwritten by
        /// later calls.
        /// </summary>
        static void BackupLegacySession(string directory)
        {
            var source=Path.Combine(directory,"desktop-session.json");
            var backup=source+".before-container-layout";
            if(File.Exists(source)&&!File.Exists(backup))File.Copy(source,backup);
        }

        /// <summary>
        /// Uses the platform application data directory, the fixed flags false and true, and null
        /// for every remaining argument.
        /// </summary>
        public MainWindow():this(new MelbeFen.Platform.DesktopPlatformPaths().ApplicationDataDirectory,false,true,null,null,null,null,null,null,null,null,null,null)
        {
        }
    }
}
