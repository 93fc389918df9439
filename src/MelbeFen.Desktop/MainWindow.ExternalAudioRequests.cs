/*
 * Adds to the main window a handler for audio paths requested from outside it, plus a transport
 * symbol enum and a nested dashboard layout model. The handler normalizes and deduplicates the
 * paths and checks them. It then waits on the application's external-mutation gate and resolves
 * any pending recording. After a second file check it appends the tracks inside a flagged
 * transaction, rolling back if the first track fails to open. The session is saved either way.
 */
using Avalonia;
using Avalonia.Controls;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    internal enum TransportSymbolKind
    {
        Previous,
        Next,
        FastBack,
        FastForward,
        ReturnStart,
        Stop,
        Play,
        Pause,
        Record,
        Loop,
        Speed,
        Pitch,
        Volume,
        Expand,
        Settings
    }

    private async System.Threading.Tasks.Task HandleExternalAudioRequestsAsync(IEnumerable<string> requestedPaths, System.Threading.CancellationToken cancellationToken = default)
    {
        string[] paths;
        // Path.GetFullPath sits inside the try because malformed paths throw, and the catch leaves
        // the playlist unchanged.
        try { paths = requestedPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath).Distinct(FileSystemPathComparer.Instance).ToArray(); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { _status.Text = "Requested audio is unavailable; current playlist kept."; return; }
        // The request is all-or-nothing: a single unsupported or missing file rejects every path.
        if (paths.Length == 0 || paths.Any(path => !IsSupportedAudio(path) || !File.Exists(path))) { _status.Text = "Requested audio is unavailable; current playlist kept."; return; }
        // Loops because the gate wait and the stopped recording each await, so a new recording or
        // finalization could be pending on the next pass; a failed stop abandons the request.
        while (!cancellationToken.IsCancellationRequested)
        {
            if (Application.Current is App application) await application.WaitForExternalMutationAsync(this, cancellationToken);
            if (!_finalizingRecording && _recordingTake is null) break; // no reentrant playlist load happens while Save/Discard is unresolved
            if (!await StopRecordingAsync("Recording saved")) return;
        }
        if (cancellationToken.IsCancellationRequested) return;
        // Files are checked again because they may have vanished during the awaited steps.
        if (paths.Any(path => !File.Exists(path))) { _status.Text = "Requested audio is unavailable; current playlist kept."; return; }
        SaveCurrentTrackState(persist: true);
        // Playlist+transport form one fact; do not let a successful playlist write chase an unsaved,
        // still-mutable selected-track draft.
        var originalPaths = _playlist.Paths.ToArray(); var originalSelection = _playlist.SelectedIndex; var originalDirty = _playlistIsDirty; var loaded = false;
        _externalAppendTransaction = true;
        try
        {
            var tracksAdded = _playlist.Add(paths) > 0; _playlistIsDirty = originalDirty || tracksAdded;
            // Selects the first requested path even when Add found it already present; Distinct
            // keeps first occurrences, so paths[0] is the caller's first valid entry.
            _playlist.Select(_playlist.Paths.ToList().FindIndex(path => FileSystemPathComparer.Instance.Equals(path, paths[0])));
            RefreshPlaylist(); loaded = OpenSelectedTrack(false, true);
            // Rollback restores paths, selection and dirty flag, so a failed open leaves the
            // playlist as it was.
            if (!loaded) { _playlist.Replace(originalPaths); if (originalSelection >= 0) _playlist.Select(originalSelection); _playlistIsDirty = originalDirty; RefreshPlaylist(); }
        }
        finally { _externalAppendTransaction = false; }
        // Runs after a rollback too, so the restored playlist is what gets persisted.
        if (!SaveSession()) { ReportError("Current work remains in this window, but recovery could not be saved. Keep MelbeFenoratory open and check storage permissions or available space before closing.", null, "ui.warning"); return; }
        if (!loaded) return;
        RememberRecent(paths[0], false);
        _status.Text = "Added and loaded audio; playback not started";
    }
}

/// <summary>
/// Layout node that nests recursively through Children, with Cards holding plain strings.
/// </summary>
public sealed class DashboardContainer
{
    /// <summary>
    /// Defaults to a 32-hex-digit GUID without hyphens, so new containers get distinct ids unless
    /// assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Container";
    public List<string> Cards { get; set; } = new();
    public List<DashboardContainer> Children { get; set; } = new();
    public DashboardContainerKind Kind { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double Width { get; set; } = 220;
    public double? Height { get; set; }
    public double Weight { get; set; } = 1;
    public bool FillHeight { get; set; }
    public bool? FillWidth { get; set; }
    public bool HorizontalCards { get; set; }
}
