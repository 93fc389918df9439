/*
 * Keeps the playback mixer in step with the Main, stem and recording lanes, runs recording takes
 * from start through finalization, and keeps an undo history of recording revisions. ApplyStemMix
 * reads every lane's controls, pushes one combined state to _playback and refreshes the button
 * styles; it runs again whenever recording starts, fails or finishes. StartRecordingAsync creates
 * a RecordingTakeService and starts capture and playback. StopRecordingAsync shares a single
 * finalization task, which merges an overdub with earlier synchronized audio and then either
 * creates a new song or reloads the take. The history is one list shared by all tracks and capped
 * at 100 entries, with a cursor id kept per track path; file snapshots sit in history subfolders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using MelbeFen.Audio.SoundTouch;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeFen.Licensing;
using MelbeFen.Core;
using MelbeFen.Pro.Features;
namespace MelbeFen.Desktop;
public sealed partial class MainWindow : Window
{
    private void ApplyStemMix()
    {
        // Runs only with exactly seven lane controls (Main at index 0 and six stems). With any
        // other count it returns before a history entry is recorded or the mixer is changed.
        if(_stemControls.Count!=7)return;
        // The history entry is taken before the new mix is applied. CaptureHistoryRevision records
        // nothing while a track state or revision is being restored or tracks are switching, so
        // those paths add no entries.
        CaptureHistoryRevision("Mixer change");
        // Main's container is always enabled. Stem sliders and buttons are enabled only when the
        // stems checkbox is both enabled and checked.
        var main=_stemControls[0];var stems=_stemControls.Skip(1).ToArray();bool enabled=_stemsEnabled.IsEnabled&&_stemsEnabled.IsChecked==true;main.Container.IsEnabled=true;
        foreach(var stem in stems){stem.Container.IsEnabled=true;stem.Volume.IsEnabled=enabled;stem.Pan.IsEnabled=enabled;stem.Mute.IsEnabled=enabled;stem.Solo.IsEnabled=enabled;}
        // When stems are off, Main passes through EffectiveMainStemMix, so only its volume and
        // normalization gain apply. A normalization gain of 1 means unity when normalization is
        // disabled.
        var mainMix=EffectiveMainStemMix(enabled,new(main.Volume.Value,main.Pan.Value,main.Muted,main.Soloed,_mainNormalizationEnabled?_mainNormalizationGain:1));
        var stemMixes=stems.Select(stem=>new StemMixSettings(stem.Volume.Value,stem.Pan.Value,stem.Muted,stem.Soloed,stem.NormalizationEnabled?stem.NormalizationGain:1)).ToArray();
        var recordingEnabled=false;var recordingMix=default(StemMixSettings);
        // The waveform amplitude uses the same normalization gain as playback, so the drawn level
        // matches what is heard.
        main.Waveform.AmplitudeGain=_mainNormalizationEnabled?_mainNormalizationGain:1;
        foreach(var stem in stems)stem.Waveform.AmplitudeGain=stem.NormalizationEnabled?stem.NormalizationGain:1;
        if(_recordingControls is{} recording)
        {
            recording.Container.IsEnabled=true;
            recording.Waveform.AmplitudeGain=_recordingNormalizationEnabled?_recordingNormalizationGain:1;
            // During a take or its finalization, the recording lane is left out of the mix. It is
            // also left out while its waveform has no peaks.
            recordingEnabled=ShouldEnableRecordingMix(_recordingTake is not null,_finalizingRecording,recording.Waveform.Peaks.Count);
            recordingMix=new(recording.Volume.Value,recording.Pan.Value,recording.Muted,recording.Soloed,_recordingNormalizationEnabled?_recordingNormalizationGain:1);
        }
        _playback.SetMixerState(_masterPan.Value,mainMix,enabled,stemMixes,recordingEnabled,recordingMix);
        // The status is rewritten only when it already begins with "Cached stems ready", so other
        // messages are left alone. Checks run in order: stems disabled, then Main solo, then Main
        // muted.
        if(_stemStatus.Text?.StartsWith("Cached stems ready",StringComparison.Ordinal)==true)_stemStatus.Text=!enabled?"Cached stems ready • original active":main.Soloed?"Cached stems ready • Main solo • original active":main.Muted?"Cached stems ready • stems active • Main muted":"Cached stems ready • stems active";
        // A Main solo always counts. Stem solos count only when stems are enabled, and a recording
        // solo counts only when its lane has peaks. Example: a soloed stem with stems disabled
        // gives false, so no lane appears muted.
        var hasSolo=main.Soloed||(enabled&&stems.Any(stem=>stem.Soloed))||(_recordingControls?.Soloed==true&&_recordingControls.Waveform.Peaks.Count>0);
        foreach(var control in _stemControls)
        {
            // The mute button shows the effective mute from Cs18AiMcu.EffectiveMute, which also
            // takes the lane's solo flag and hasSolo. The solo button reflects only its own flag.
            var effectivelyMuted=Cs18AiMcu.EffectiveMute(control.Muted,control.Soloed,hasSolo);
            SetMixerButtonState(control.Mute,effectivelyMuted?"mixerMuted":"mixerNeutral");
            SetMixerButtonState(control.Solo,control.Soloed?"mixerSoloed":"mixerNeutral");
        }
        if(_recordingControls is{} recordingControl){var recordingEffectivelyMuted=Cs18AiMcu.EffectiveMute(recordingControl.Muted,recordingControl.Soloed,hasSolo);SetMixerButtonState(recordingControl.Mute,recordingEffectivelyMuted?"mixerMuted":"mixerNeutral");SetMixerButtonState(recordingControl.Solo,recordingControl.Soloed?"mixerSoloed":"mixerNeutral");}
        // Feedback sync is skipped while MIDI input is being handled. The track-state save is
        // queued in either case.
        if(!_handlingMidiInput)SyncCs18Feedback();QueueCurrentTrackStateSave();
    }

    /// <summary>
    /// With stems enabled the saved mix is returned unchanged. Otherwise a copy is returned with
    /// centre pan, unmuted and unsoloed, keeping volume and gain. Example: (0.8, -0.5, muted, not
    /// soloed, 1.2) becomes (0.8, 0, unmuted, not soloed, 1.2).
    /// </summary>
    internal static StemMixSettings EffectiveMainStemMix(bool stemsEnabled,StemMixSettings saved)
        => stemsEnabled ? saved : saved with { Pan = 0,Muted = false,Solo = false };

    private async Task ToggleRecordingAsync()
    {
        if(_recordingTake is null)await StartRecordingAsync();
        else await StopRecordingAsync("Recording saved");
    }
    private async Task StartRecordingAsync()
    {
        // Recording needs Pro authorization and a loaded track. An overdub is always recorded
        // against the loaded track.
        if(!RequireProAuthorization())return;
        if(_loadedTrackPath is null)
        {
            ReportError("Use File > New Song to record a new Main track, or open a track to record an overdub.",null,"ui.warning");
            return;
        }
        try
        {
            // Latency and the output folder are resolved first, so a failure here changes no
            // playback or take state.
            var audio=ResolveAutomaticLatency();
            var output=RecordingStorage.PrepareForWrite(_loadedTrackPath,_preferences.StemStoragePath,true);
            // This revision lets undo return to the recording files as they were before the take.
            CaptureRecordingRevision("Before recording");
            var playbackWasPlaying=_playback.State==AudioOutputState.Playing;
            // The recording lane is removed from playback at unity gain while capturing, so the
            // previous take is not heard under the new one.
            if(_recordingControls is{} recordingControl)_playback.SetRecordingMix(false,new(recordingControl.Volume.Value,recordingControl.Pan.Value,recordingControl.Muted,recordingControl.Soloed,1));
            // On macOS, capture is started and awaited before the position is read. Other
            // platforms start capture further down, and only if it is not already running.
            if(OperatingSystem.IsMacOS())await _playback.StartCaptureReadyAsync(false,audio.MonitorLevelDecibels);
            // The start frame is the position in milliseconds × the synchronized rate ÷ 1000,
            // rounded. Example: 1500 ms at 48000 frames/s gives 72000.
            var sourceFrame=(long)Math.Round(_playback.PositionMilliseconds*RecordingTakeService.SynchronizedSampleRate/1000d);
            var take=new RecordingTakeService(new(_loadedTrackPath,output,_playback.FfmpegPath,sourceFrame,_speed.Value,(int)_pitch.Value,(int)_cents.Value,audio));
            _liveRecordingPeaks.Clear();_liveRecordingStartFrame=sourceFrame;_liveRecordingCapturedFrames=0;_liveRecordingSampleRate=audio.SampleRate;_liveRecordingSpeed=_speed.Value;
            _recordingPlaybackWasPlaying=playbackWasPlaying;_recordingInitialSourceFrame=sourceFrame;_recordingPlaybackStartedTimestamp=Stopwatch.GetTimestamp();
            // Both fields are reset with atomic exchanges so the timeline anchoring begins again
            // for this take.
            Interlocked.Exchange(ref _recordingFirstPacketStartTimestamp,0);Interlocked.Exchange(ref _recordingTimelineAnchored,0);
            // The take is published only after setup. From here on, a failure in the catch block
            // disposes it.
            _recordingTake=take;
            if(_recordingControls is{} waveformControl){waveformControl.Waveform.Peaks=Array.Empty<float>();waveformControl.Waveform.DurationMilliseconds=_playback.LengthMilliseconds;}
            // The loop end is remembered only while looping is enabled; otherwise it is null.
            _recordingLoopEndMilliseconds=_playback.LoopEnabled?_playback.LoopEndMilliseconds:null;
            if(!OperatingSystem.IsMacOS()&&!_playback.IsCapturing)_playback.StartCapture(false,audio.MonitorLevelDecibels);
            // Playback is started only if it was stopped. The earlier state is kept in
            // _recordingPlaybackWasPlaying.
            if(!playbackWasPlaying)_playback.Play();
            SetRecordingControlsLocked(true);
            _recordButton.Content=new TransportSymbol(TransportSymbolKind.Record);SetMixerButtonState(_recordButton,"mixerMuted");_status.Text=$"Recording • {audio.ChannelMode} • buffer {_playback.EffectiveBufferMilliseconds} ms";
        }
        catch(Exception exception)
        {
            // In input-meter mode capture stays running, so the meter keeps working after a failed
            // start.
            if(!_inputMeterMode)_playback.StopCapture();
            if(_recordingTake is not null)await _recordingTake.DisposeAsync();
            // ApplyStemMix restores the recording lane that was taken out of the mix above.
            _recordingTake=null;SetRecordingControlsLocked(false);ApplyStemMix();
            ReportError("Could not start recording: "+exception.Message,exception,"audio.recording-start-failed");
            if(exception is AudioOutputUnavailableException)ShowOutputUnavailableNoticeAsync(exception.Message);
        }
    }
    private Task<bool> StopRecordingAsync(string status)
    {
        // While finalizing, every caller gets the same in-flight task, so concurrent stops await
        // one finalization. With no take, the result is true at once.
        if(_finalizingRecording)return _recordingFinalization!;
        if(_recordingTake is null)return Task.FromResult(true);
        return _recordingFinalization=CompleteRecordingAsync(status);
    }
    private async Task<bool> CompleteRecordingAsync(string status)
    {
        if(_finalizingRecording)return false;
        if(_recordingTake is null)return true;
        var saved=false;
        _finalizingRecording=true;
        // The take is detached before any await. _finalizingRecording keeps the recording lane out
        // of the mix until the finally block.
        var take=_recordingTake;
        _recordingTake=null;
        _recordingLoopEndMilliseconds=null;
        try
        {
            // A new-song take stops standalone capture. An overdub stops the regular capture
            // unless input-meter mode needs it.
            if(_newSongDestination is null)
            {
                if(!_inputMeterMode)_playback.StopCapture();
            }
            else
            {
                _playback.StopStandaloneCapture();
            }
            _status.Text="Finalizing synchronized recording...";
            RecordingTakeMetadata? previousMetadata=null;string? previousSynchronizedAsset=null;
            // Overdubs only: if the existing metadata's synchronized file exists, it is copied to
            // a uniquely named hidden file before the finalizer replaces it.
            if(_newSongDestination is null&&_loadedTrackPath is not null)
            {
                var metadataPath=RecordingStorage.MetadataPath(_loadedTrackPath,_preferences.StemStoragePath);previousMetadata=RecordingTakeService.Load(metadataPath);
                if(previousMetadata is not null)
                {
                    var synchronized=Path.Combine(take.OutputDirectory,previousMetadata.SynchronizedFile);
                    if(File.Exists(synchronized))
                    {
                        previousSynchronizedAsset=Path.Combine(take.OutputDirectory,$".previous-sync-{Guid.NewGuid():N}.wav");
                        File.Copy(synchronized,previousSynchronizedAsset);
                    }
                }
            }
            var metadata=await _recordingFinalizer(take);
            // A merge happens only when both the old metadata and its backup exist. The backup is
            // deleted whether or not the merge succeeds.
            if(previousMetadata is not null&&previousSynchronizedAsset is not null)
            {
                try{metadata=await MergeRecordingSegmentsAsync(take.OutputDirectory,previousMetadata,previousSynchronizedAsset,metadata);}
                finally{TryDeleteFile(previousSynchronizedAsset);}
            }
            var newSongDestination=_newSongDestination;
            // New song: the finalized master overwrites the destination, is appended to the
            // playlist, selected and opened. The playlist is marked dirty.
            if(newSongDestination is not null)
            {
                var source=Path.Combine(take.OutputDirectory,metadata.MasterFile);
                // Throwing here sends control to the catch below, so saved stays false and the
                // error is reported.
                if(!File.Exists(source))throw new FileNotFoundException("The finalized Main recording was not found.");
                Directory.CreateDirectory(Path.GetDirectoryName(newSongDestination)!);
                File.Copy(source,newSongDestination,true);
                _playlist.Add([newSongDestination]);
                _playlist.Select(_playlist.Paths.Count-1);
                _playlistIsDirty=true;
                RefreshPlaylist();
                OpenSelectedTrack(true,false);
                _newSongDestination=null;
            }
            else
            {
                // Normalization is reset to unity before the new take's waveform and mix load.
                _recordingNormalizationEnabled=false;_recordingNormalizationGain=1;
                await LoadRecordingTakeAsync(metadata.SourcePath);
            }
            CaptureRecordingRevision($"Recording saved {DateTime.Now:g}");
            // A writer overflow still counts as saved, but the status shows a warning.
            _status.Text=take.Overflowed?"Recording saved with a writer warning":status;
            saved=true;
        }
        catch(Exception exception){ReportError("Could not finalize recording: "+exception.Message,exception,"audio.recording-finalize-failed");}
        finally
        {
            // This runs on success and on failure: it disposes the take, clears live peaks and the
            // new-song destination, and unlocks speed and pitch. _finalizingRecording is cleared
            // before ApplyStemMix so the recording lane can be mixed again.
            await take.DisposeAsync();_liveRecordingPeaks.Clear();_liveRecordingCapturedFrames=0;_newSongDestination=null;
            _recordButton.Content=new TransportSymbol(TransportSymbolKind.Record);SetMixerButtonState(_recordButton,"mixerNeutral");SetRecordingControlsLocked(false);_finalizingRecording=false;ApplyStemMix();
        }
        return saved;
    }
    /// <summary>
    /// Example: (false, false, 0) gives false; (false, false, 120) gives true; (true, false, 120)
    /// gives false.
    /// </summary>
    internal static bool ShouldEnableRecordingMix(bool recordingActive,bool finalizing,int waveformPeakCount)
        => !recordingActive && !finalizing && waveformPeakCount>0;
    private void SetRecordingControlsLocked(bool locked)
    {
        // Unlocking sets the tip to null, which clears the explanatory tooltip.
        _speed.IsEnabled=!locked;_pitch.IsEnabled=!locked;_cents.IsEnabled=!locked;
        var reason=locked?"Stop recording before changing speed or pitch.":null;
        ToolTip.SetTip(_speed,reason);ToolTip.SetTip(_pitch,reason);ToolTip.SetTip(_cents,reason);
    }

    /// <summary>
    /// Writes the merged audio and metadata to staged files, then moves them over the final names.
    /// The finally block removes staged files left by a failure; after a successful move they no
    /// longer exist.
    /// </summary>
    private static async Task<RecordingTakeMetadata> MergeRecordingSegmentsAsync(
        string directory,RecordingTakeMetadata existing,string existingSynchronizedAsset,RecordingTakeMetadata replacement)
    {
        var synchronizedPath=Path.Combine(directory,replacement.SynchronizedFile);
        var stagedSynchronized=Path.Combine(directory,$".recording-merged-{Guid.NewGuid():N}.wav");
        var stagedMetadata=Path.Combine(directory,$".recording-metadata-{Guid.NewGuid():N}.json");
        try
        {
            // Each asset is placed by its source start frame. The merged frame count is returned.
            var frames=RecordingTakeService.MergeSynchronizedAssets(
                existingSynchronizedAsset,existing.SourceStartFrame,synchronizedPath,replacement.SourceStartFrame,stagedSynchronized);
            // The merged metadata describes a stereo 32-bit file at the synchronized rate,
            // starting at frame 0, with no speed or pitch change.
            var merged=replacement with
            {
                SourceStartFrame=0,CaptureSpeed=1,CaptureSemitones=0,CaptureCents=0,
                SampleRate=RecordingTakeService.SynchronizedSampleRate,Channels=2,BitDepth=32,CapturedFrames=frames
            };
            await File.WriteAllTextAsync(stagedMetadata,System.Text.Json.JsonSerializer.Serialize(
                merged,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
            // The audio replaces the old file before the metadata does.
            File.Move(stagedSynchronized,synchronizedPath,true);
            File.Move(stagedMetadata,Path.Combine(directory,"recording.json"),true);
            return merged;
        }
        finally{TryDeleteFile(stagedSynchronized);TryDeleteFile(stagedMetadata);}
    }

    /// <summary>
    /// Only I/O and access errors are swallowed; other exceptions propagate.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try{if(File.Exists(path))File.Delete(path);}
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }

    /// <summary>
    /// Copies the three recording files into a new history folder. A missing file is simply absent
    /// from the snapshot, and a restore then deletes it.
    /// </summary>
    private void CaptureRecordingRevision(string description,DesktopTrackState? state=null)
    {
        // The cursor is selected first, so DiscardCurrentTrackRedo removes this track's entries
        // after the current revision.
        if(_loadedTrackPath is null)return;SelectRecordingHistoryCursor();
        var directory=RecordingStorage.PrepareForWrite(_loadedTrackPath,_preferences.StemStoragePath,true);
        var snapshot=Path.Combine(Path.Combine(directory,"history"),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(snapshot);
        foreach(var name in new[]{"recording-master.wav","recording-sync.wav","recording.json"})
        {
            var source=Path.Combine(directory,name);if(File.Exists(source))File.Copy(source,Path.Combine(snapshot,name),true);
        }
        DiscardCurrentTrackRedo();
        _recordingHistory.Add(new(Guid.NewGuid(),_loadedTrackPath,snapshot,description,state ?? SnapshotTrackState()));_recordingHistoryIndex=_recordingHistory.Count-1;
        _recordingHistoryCursors[_loadedTrackPath]=_recordingHistory[^1].Id;
        // Trims to 100 entries. The oldest folder is deleted only when no remaining entry shares
        // it, because mixer-only entries reuse folders. The index is decremented so it still
        // points at the same entry.
        while(_recordingHistory.Count>100)
        {
            var oldest=_recordingHistory[0];_recordingHistory.RemoveAt(0);
            if(!string.IsNullOrWhiteSpace(oldest.Directory)&&!_recordingHistory.Any(item=>FileSystemPathComparer.Instance.Equals(item.Directory,oldest.Directory))&&Directory.Exists(oldest.Directory))Directory.Delete(oldest.Directory,true);
            _recordingHistoryIndex--;
        }
    }

    /// <summary>
    /// Uses the stored cursor id. If the id is missing or no longer listed, it falls back to the
    /// track's last entry, and to -1 when the track has none.
    /// </summary>
    private void SelectRecordingHistoryCursor()
    {
        _recordingHistoryIndex=-1;if(_loadedTrackPath is null)return;
        if(_recordingHistoryCursors.TryGetValue(_loadedTrackPath,out var id))
            _recordingHistoryIndex=_recordingHistory.FindIndex(revision=>revision.Id==id);
        if(_recordingHistoryIndex<0)
            _recordingHistoryIndex=_recordingHistory.FindLastIndex(revision=>FileSystemPathComparer.Instance.Equals(revision.SourcePath,_loadedTrackPath));
    }

    /// <summary>
    /// Walks backward so RemoveAt does not shift indices still to be visited. Other tracks' entries
    /// are kept.
    /// </summary>
    private void DiscardCurrentTrackRedo()
    {
        for(var index=_recordingHistory.Count-1;index>_recordingHistoryIndex;index--)
            if(FileSystemPathComparer.Instance.Equals(_recordingHistory[index].SourcePath,_loadedTrackPath))
                _recordingHistory.RemoveAt(index);
    }

    private async Task UndoRecordingAsync()
    {
        SelectRecordingHistoryCursor();
        // Undo restores the nearest earlier entry for this track. Redo below restores the nearest
        // later one.
        for(var index=_recordingHistoryIndex-1;index>=0;index--)
            if(FileSystemPathComparer.Instance.Equals(_recordingHistory[index].SourcePath,_loadedTrackPath))
            {await RestoreRecordingRevisionAsync(index);return;}
        _status.Text="Nothing to undo";
    }
    private async Task RedoRecordingAsync()
    {
        SelectRecordingHistoryCursor();
        for(var index=_recordingHistoryIndex+1;index<_recordingHistory.Count;index++)
            if(FileSystemPathComparer.Instance.Equals(_recordingHistory[index].SourcePath,_loadedTrackPath))
            {await RestoreRecordingRevisionAsync(index);return;}
        _status.Text="Nothing to redo";
    }
    private async Task ShowRecordingHistoryAsync()
    {
        SelectRecordingHistoryCursor();
        // Each entry keeps its index in the shared list. The dialog numbers only this track's
        // entries and preselects the cursor's local position, or -1 when there is none.
        var entries=_recordingHistory.Select((item,index)=>(item,index)).Where(entry=>FileSystemPathComparer.Instance.Equals(entry.item.SourcePath,_loadedTrackPath)).ToArray();
        var selected=await ParityDialogs.SelectHistory(this,entries.Select((entry,index)=>$"{index+1}. {entry.item.Description}").ToArray(),Array.FindIndex(entries,entry=>entry.index==_recordingHistoryIndex));
        if(selected is not null)await RestoreRecordingRevisionAsync(entries[selected.Value].index);
    }
    private async Task RestoreRecordingRevisionAsync(int index)
    {
        // Ignores out-of-range indices and entries that belong to another track.
        if(_loadedTrackPath is null||index<0||index>=_recordingHistory.Count||!FileSystemPathComparer.Instance.Equals(_recordingHistory[index].SourcePath,_loadedTrackPath))return;
        // This flag stops CaptureHistoryRevision from recording the changes the restore makes.
        _restoringRecordingRevision=true;
        try
        {
            var directory=RecordingStorage.PrepareForWrite(_loadedTrackPath,_preferences.StemStoragePath,true);var snapshot=_recordingHistory[index].Directory;Directory.CreateDirectory(directory);
            foreach(var name in new[]{"recording-master.wav","recording-sync.wav","recording.json"})
            {
                var destination=Path.Combine(directory,name);var source=string.IsNullOrEmpty(snapshot)?string.Empty:Path.Combine(snapshot,name);
                // A file absent from the snapshot is deleted from the live folder, so the restore
                // reproduces its absence. With an empty snapshot path every file counts as absent.
                if(File.Exists(source))File.Copy(source,destination,true);else if(File.Exists(destination))File.Delete(destination);
            }
            // Moves the cursor, replaces the stored track state, applies it, and reloads the take
            // from the restored files.
            _recordingHistoryIndex=index;_recordingHistoryCursors[_loadedTrackPath]=_recordingHistory[index].Id;_trackStates[_loadedTrackPath]=_recordingHistory[index].State;RestoreTrackState(_loadedTrackPath);await LoadRecordingTakeAsync(_loadedTrackPath);_status.Text="Restored: "+_recordingHistory[index].Description;
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or ArgumentException)
        {ReportError("Could not restore this recording revision. Saved history was retained.",exception,"audio.recording-history-restore-failed");}
        finally{_restoringRecordingRevision=false;}
    }
    /// <summary>
    /// Records a mixer-only revision that reuses the current entry's snapshot folder instead of
    /// copying files. Its trim therefore deletes no folders.
    /// </summary>
    private void CaptureHistoryRevision(string description)
    {
        if(_restoringTrackState||_restoringRecordingRevision||_switchingTracks||_loadedTrackPath is null)return;
        var state=_trackStates.GetValueOrDefault(_loadedTrackPath)??SnapshotTrackState();SelectRecordingHistoryCursor();
        var directory=_recordingHistoryIndex>=0?_recordingHistory[_recordingHistoryIndex].Directory:string.Empty;DiscardCurrentTrackRedo();
        _recordingHistory.Add(new(Guid.NewGuid(),_loadedTrackPath,directory,description,state));
        _recordingHistoryIndex=_recordingHistory.Count-1;_recordingHistoryCursors[_loadedTrackPath]=_recordingHistory[^1].Id;if(_recordingHistory.Count>100){_recordingHistory.RemoveAt(0);_recordingHistoryIndex--;}
    }
    /// <summary>
    /// Captures loop, speed, pitch, EQ, normalization and lane mixes. The recording state is null
    /// when there is no recording lane.
    /// </summary>
    private DesktopTrackState SnapshotTrackState()=>new(
        _playback.LoopStartMilliseconds,_playback.LoopEndMilliseconds,_playback.LoopEnabled,_speed.Value,(int)_pitch.Value,(int)_cents.Value,_equalizerEnabled.IsChecked==true,
        _equalizerPreset.SelectedItem?.ToString()??"Flat",_equalizerBands.Select(band=>band.Value).ToArray(),_mainNormalizationEnabled,_mainNormalizationGain,1,0,true,_masterPan.Value,_stemsEnabled.IsChecked==true,
        _stemControls.Select(stem=>new DesktopStemState(stem.Volume.Value,stem.Pan.Value,stem.Muted,stem.Soloed,stem.NormalizationEnabled,stem.NormalizationGain)).ToArray(),
        _recordingControls is null?null:new DesktopRecordingState(_recordingControls.Volume.Value,_recordingControls.Pan.Value,_recordingControls.Muted,_recordingControls.Soloed,_recordingNormalizationEnabled,_recordingNormalizationGain));
    /// <summary>
    /// The core load runs through RunStorageLoadAsync.
    /// </summary>
    private Task LoadRecordingTakeAsync(string sourcePath)=>RunStorageLoadAsync(()=>LoadRecordingTakeCoreAsync(sourcePath));
}
