/*
 * Holds part of the main window's behaviour: focus fallbacks for the playlist, opening a playlist
 * file, dispatching incoming MIDI messages and checking for updates. Opening a playlist reads the
 * tracks first, then either appends them or stops any recording, offers to save the current
 * playlist and replaces it. The cancellation token is checked after each await. MIDI messages go
 * first to a CS18AI decoder for the device's port, otherwise to the device's binding processor,
 * whose action names are mapped onto the names DispatchExternalAction handles. The update check
 * guards itself with flags so only one runs at a time and the automatic one happens once.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using MelbeFen.Core;
using MelbeFen.Platform;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    private bool _stemStorageMigrationPending;

    /// <summary>
    /// Falls back to the window itself when no compact content exists.
    /// </summary>
    private Control CompactTitleBar => _compactContent ?? this;

    /// <summary>
    /// Tries the visible study playlist dropdown first, then the playlist view, then the container
    /// dashboard, stopping at the first control that accepts focus.
    /// </summary>
    private void FocusPlaylistCanvas()
    {
        if (_studyPlaylistDropdown is { IsVisible: true } dropdown && dropdown.Focus()) return;
        if (!_playlistView.Focus()) _containerDashboard?.Focus();
    }

    private void FocusPlaylistSurface()
    {
        // If the playlist view refuses focus, the window itself takes it.
        if (!_playlistView.Focus()) Focus();
    }

    private async Task OpenPlaylistPathOperationAsync(string path, bool addToCurrent, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> tracks;
        try
        {
            path = Path.GetFullPath(path);
            // Reading happens before any state changes, so a file that fails to parse leaves the
            // current playlist untouched.
            tracks = ReadPlaylistTracks(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or ArgumentException or NotSupportedException or System.Xml.XmlException)
        {
            ReportError($"Could not open playlist: {exception.Message}", exception, "playlist.open-failed");
            return;
        }
        if (cancellationToken.IsCancellationRequested) return;
        if (addToCurrent)
        {
            // Appending records the file as recent only when AddPaths reports success.
            if (AddPaths(tracks)) RememberRecent(path, true);
            return;
        }
        // An active take is stopped and saved first; if that does not succeed the open is
        // abandoned.
        if (_recordingTake is not null && !await StopRecordingAsync("Recording saved")) return;
        // The token is checked again on both sides of the save prompt because the prompt can wait
        // on the user for any length of time.
        if (cancellationToken.IsCancellationRequested || !await ConfirmPlaylistSaveAsync() || cancellationToken.IsCancellationRequested) return;
        if (!ReplacePlaylist(tracks, path, false)) return;
        RememberRecent(path, true);
        // Replacing the playlist does not start playback, and the status line says so.
        _status.Text = $"Opened playlist {Path.GetFileName(path)}; playback not started";
    }

    /// <summary>Routes one message of an enabled MIDI device: the CS18AI surface first, then the device's bindings.</summary>
    private void ProcessMidi(string device, ExternalControlProcessor processor, MidiMessage message)
    {
        if (IsMidiNoise(message)) return;
        var port = Cs18AiMcu.PortFor(device);
        // Raw CS18AI traffic is logged only while the remaining counter is above zero, which
        // bounds how many messages reach diagnostics.
        if (port != Cs18AiMcuPort.None && _cs18RawMessagesRemaining > 0)
        {
            _cs18RawMessagesRemaining--;
            SupportDiagnostics.Information("midi.cs18-raw-message", "CS18AI MIDI message received.",
                new { device, message.Status, message.Data1, message.Data2 });
        }
        // Marks the whole dispatch as MIDI-driven; finally clears the flag even when dispatch
        // throws.
        _handlingMidiInput = true;
        try
        {
            // A message the decoder accepts is consumed even when it yields no control kind, so
            // the device bindings never see it.
            if (port != Cs18AiMcuPort.None && _cs18Decoders.TryGetValue(port, out var decoder) && decoder.TryProcess(message, out var control))
            {
                if (control.Kind != Cs18AiControlKind.None)
                    ApplyCs18Control(control);
                return;
            }
            // Only the first present of lane control, continuous target and action is applied, in
            // that order.
            var result = processor.Process(message);
            if (result.LaneControl is { } lane)
            {
                ApplyLaneControl(lane, result.Value, result.IsRelative);
            }
            else if (result.ContinuousTarget is { } target)
            {
                // The target passes through RouteContinuousTarget with the selected-lane setting
                // before its value is applied, either as a relative step or as an absolute value.
                var routed = RouteContinuousTarget(target, ExternalControlsTargetSelectedLane);
                if (result.IsRelative) ApplyRelativeContinuousControl(routed, result.Value);
                else ApplyContinuousControl(routed, result.Value);
            }
            else if (result.Action is { } action)
            {
                var routed = RouteExternalAction(action, ExternalControlsTargetSelectedLane);
                // Actions missing from ExternalActionNames pass through unchanged, since the
                // lookup's default is the action itself; Stop, for example, becomes StopTransport.
                DispatchExternalAction(ExternalActionNames.GetValueOrDefault(routed, routed));
            }
        }
        catch (Exception exception)
        {
            // Failures are reported here instead of propagating to the caller.
            ReportError($"External control failed: {exception.Message}", exception, "midi.dispatch-failed");
        }
        finally
        {
            _handlingMidiInput = false;
            // Feedback is resynced after every message that got past the noise filter, whether or
            // not it changed anything.
            SyncCs18Feedback();
        }
    }

    // The learn targets, device profiles and keyboard names call some actions differently from DispatchExternalAction,
    // which handles each action under one name; this table joins the other names to the handled one.
    private static readonly Dictionary<KeyboardAction, KeyboardAction> ExternalActionNames = new()
    {
        [KeyboardAction.SeekBackward] = KeyboardAction.SeekBackLarge,
        [KeyboardAction.PreviousLoop] = KeyboardAction.SeekBackLarge,
        [KeyboardAction.NextLoop] = KeyboardAction.SeekForwardLarge,
        [KeyboardAction.RewindOneBar] = KeyboardAction.SeekBackLarge,
        [KeyboardAction.RewindOneBeat] = KeyboardAction.SeekBackSmall,
        [KeyboardAction.FastForward] = KeyboardAction.SeekForwardLarge,
        [KeyboardAction.CallLoopScene] = KeyboardAction.PlayFromLoopStart,
        [KeyboardAction.LoopStart] = KeyboardAction.PlayFromLoopStart,
        [KeyboardAction.PanicStop] = KeyboardAction.StopTransport,
        [KeyboardAction.Stop] = KeyboardAction.StopTransport,
        [KeyboardAction.StopToTop] = KeyboardAction.StopTransport,
        [KeyboardAction.Record] = KeyboardAction.ToggleRecording,
        [KeyboardAction.Mute] = KeyboardAction.ToggleGlobalMute,
        [KeyboardAction.GlobalMute] = KeyboardAction.ToggleGlobalMute,
        [KeyboardAction.GlobalSolo] = KeyboardAction.ToggleGlobalSolo,
        [KeyboardAction.LaneMute] = KeyboardAction.ToggleSelectedLaneMute,
        [KeyboardAction.TrackMute] = KeyboardAction.ToggleSelectedLaneMute,
        [KeyboardAction.LaneSolo] = KeyboardAction.ToggleSelectedLaneSolo,
        [KeyboardAction.TrackSolo] = KeyboardAction.ToggleSelectedLaneSolo,
        [KeyboardAction.TrackSelectPrevious] = KeyboardAction.PreviousMixerLane,
        [KeyboardAction.TrackSelectNext] = KeyboardAction.NextMixerLane,
        [KeyboardAction.ToggleGlobalAndSelectedTrack] = KeyboardAction.ToggleSelectedMixerTarget,
        [KeyboardAction.Add] = KeyboardAction.AddAudio,
        [KeyboardAction.Open] = KeyboardAction.OpenPlaylist,
        [KeyboardAction.Save] = KeyboardAction.AddPlaylist,
        [KeyboardAction.Previous] = KeyboardAction.PreviousTrack,
        [KeyboardAction.Next] = KeyboardAction.NextTrack,
        [KeyboardAction.Nudge] = KeyboardAction.ChangeNudge,
        [KeyboardAction.Start] = KeyboardAction.RewindToStart,
        [KeyboardAction.SeekBeginning] = KeyboardAction.RewindToStart,
        [KeyboardAction.JumpBack] = KeyboardAction.SeekBackLarge,
        [KeyboardAction.JumpForward] = KeyboardAction.SeekForwardLarge,
        [KeyboardAction.Frame18Back] = KeyboardAction.SeekBackSmall,
        [KeyboardAction.Frame18Forward] = KeyboardAction.SeekForwardSmall,
        [KeyboardAction.Up13] = KeyboardAction.IncreasePitch,
        [KeyboardAction.Down13] = KeyboardAction.DecreasePitch,
        [KeyboardAction.CentsUp] = KeyboardAction.IncreaseCents,
        [KeyboardAction.CentsDown] = KeyboardAction.DecreaseCents,
        [KeyboardAction.SpeedUp] = KeyboardAction.IncreaseSpeed,
        [KeyboardAction.SpeedDown] = KeyboardAction.DecreaseSpeed,
        [KeyboardAction.SpeedCoarseUp] = KeyboardAction.IncreaseSpeedFast,
        [KeyboardAction.SpeedCoarseDown] = KeyboardAction.DecreaseSpeedFast,
        [KeyboardAction.ResetDsp] = KeyboardAction.ResetPitch,
        [KeyboardAction.LoopToggle] = KeyboardAction.ToggleLoop
    };

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // A manual check is refused only while another runs. An automatic one also stops after the
        // first attempt of either kind, since both set _automaticUpdateChecked.
        if (_checkingForUpdates || (!manual && _automaticUpdateChecked)) return;
        _checkingForUpdates = true;
        _automaticUpdateChecked = true;
        // The disabled menu entry keeps a second check from being started until finally re-enables
        // it.
        if (_checkUpdatesMenuItem is not null) _checkUpdatesMenuItem.IsEnabled = false;
        try
        {
            var version = _updateVersion();
            var revision = _updateRevision();
            var rid = RuntimeInformation.RuntimeIdentifier;
            // The prerelease handler can take over the check entirely, in which case discovery is
            // skipped.
            if (PrereleaseUpdateCheck.TryHandle(version, rid, manual, _openUpdateBrowser)) return;
            var result = await _publicProUpdateDiscovery.CheckAsync(version, revision, rid,
                _preferences.ProDiscoveryVersion, _preferences.ProDiscoveryRevision, _updateCancellation.Token);
            // A cancelled update token drops the result silently.
            if (_updateCancellation.IsCancellationRequested) return;
            if (result.Release is not { } release)
            {
                // Manual checks always get a message, either the error or an up-to-date note;
                // automatic checks only log errors.
                if (manual)
                    await ReportUpdateCheckAsync(true, result.Error ?? $"MelbeFenoratory Pro {version} is up to date.");
                else if (result.Error is { } error)
                    SupportDiagnostics.Warning("updates.check-failed", error);
                return;
            }
            // The asset size is shown in units of 1024 × 1024 bytes with one decimal: 12,582,912
            // bytes gives 12.0 MB.
            var details = $"Released {release.ReleasedUtc:yyyy-MM-dd}."
                + (release.Asset is { } asset ? $"\nDownload: {asset.Size / (1024d * 1024d):0.0} MB, SHA-256 {asset.Sha256}." : "")
                + "\nThe download page opens in your browser.";
            await OfferUpdateAsync(manual, release.Version, release.ReleaseRevision, details, OpenUpdateDownloadAsync);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or HttpRequestException
            or OperationCanceledException or UriFormatException)
        {
            // Errors after cancellation are not shown, including the OperationCanceledException
            // that cancellation produces.
            if (!_updateCancellation.IsCancellationRequested)
                await ReportUpdateCheckAsync(manual, "Could not check for updates: " + exception.Message);
        }
        finally
        {
            _checkingForUpdates = false;
            if (_checkUpdatesMenuItem is not null) _checkUpdatesMenuItem.IsEnabled = true;
        }
    }
}
