/*
 * Drives the study view's presentation, scaling and menus, the normalization menu states, the
 * recent-history menus and the stem-storage move for the main window. Layout flags from the
 * container dashboard's document reorient the transport, volume and playlist controls. After that,
 * the layout and scale menus are rebuilt and the scale is recomputed from the scroll viewport.
 * Recent file and playlist paths live in the preferences record, which is swapped only after a
 * successful save, and every save rebuilds both history menus. A storage move first takes the
 * storage-load gate and waits for pending loads, then commits only after the new preferences are
 * written.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelbeFen.Core;
using MelbeFen.Audio.SoundTouch;
using MelbeFen.Pro.Features;
using MelbeFen.Platform;
using NAudio.Wave;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The click handler awaits the action, so a menu item can start a dialog or file operation
    /// that finishes after the click event returns.
    /// </summary>
    private static MenuItem MenuItem(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await action();
        return item;
    }
    /// <summary>
    /// Sets the Grid attached properties and returns the same control so it can be placed inline
    /// inside an initializer; by default it lands in cell (0,0).
    /// </summary>
    private static T At<T>(T control, int column = 0, int row = 0) where T : Control
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        return control;
    }

    internal static bool IsSupportedAudio(string path) => OpenWithRequest.IsAudioPath(path);
    /// <summary>
    /// The extension match ignores case, so "MIX.M3U8" counts, and a path with no extension yields
    /// an empty extension and is rejected.
    /// </summary>
    internal static bool IsPlaylist(string path) => new[] { ".m3u", ".m3u8", ".xspf" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Negative values clamp to zero, and "mm" is only the minutes part, so 3,725,000 ms (1 h 2 min
    /// 5 s) prints as "02:05".
    /// </summary>
    private static string Format(long milliseconds)
        => TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)).ToString(@"mm\:ss");
    /// <summary>
    /// Same clamping with milliseconds added, e.g. 61,234 ms prints as "01:01.234".
    /// </summary>
    private static string FormatPrecise(long milliseconds)
        => TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)).ToString(@"mm\:ss\.fff");
    private void ApplyStudyPresentation()
    {
        if (_containerDashboard is null) return;
        _mainMenu?.Close();
        var document = _containerDashboard.Document;
        if (_transportControlRows is not null)
            _transportControlRows.Orientation = document.HorizontalTransport ? Orientation.Horizontal : Orientation.Vertical;
        bool horizontal = document.HorizontalVolume;
        if (_studyVolumeControls is not null)
        {
            _volume.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
            _volume.HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
            _volume.MinHeight = horizontal ? 0 : 60;
            _volume.Height = horizontal ? 28 : double.NaN;
            // Vertical mode uses five columns so the slider (column 1) and the meter (column 3)
            // sit centred with an 8-pixel gap; horizontal mode stacks the slider in a 28-pixel row
            // over the meter in a 42-pixel row.
            _studyVolumeControls.ColumnDefinitions = new ColumnDefinitions(horizontal ? "*" : "*,Auto,8,Auto,*");
            _studyVolumeControls.RowDefinitions = new RowDefinitions(horizontal ? "28,42" : "*");
            Grid.SetColumn(_volume, horizontal ? 0 : 1); Grid.SetRow(_volume, 0);
            Grid.SetColumn(_stereoMeter, horizontal ? 0 : 3); Grid.SetRow(_stereoMeter, horizontal ? 1 : 0);
            _stereoMeter.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
            // NaN lets the dimension size automatically, so the meter stretches along whichever
            // axis it is oriented on.
            _stereoMeter.Width = horizontal ? double.NaN : 52; _stereoMeter.Height = horizontal ? 40 : double.NaN;
            _stereoMeter.MinHeight = horizontal ? 40 : 60;
            _stereoMeter.HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
            _stereoMeter.InvalidateVisual();
            if (_studyVolumeHeader is not null) _studyVolumeHeader.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
        }
        // Dropdown mode shows the dropdown and load-track button and hides the list view and hint;
        // only in this mode does the grid keep a 68-pixel minimum height.
        if (_studyPlaylistDropdown is not null)
        {
            _studyPlaylistDropdown.IsVisible = document.DropdownPlaylist;
            _playlistView.IsVisible = !document.DropdownPlaylist;
            if (_studyPlaylistHint is not null) _studyPlaylistHint.IsVisible = !document.DropdownPlaylist;
            if (_studyLoadTrack is not null) _studyLoadTrack.IsVisible = document.DropdownPlaylist;
            if (_studyPlaylistGrid is not null) _studyPlaylistGrid.MinHeight = document.DropdownPlaylist ? 68 : 0;
        }
        // Menus and scale are refreshed after the flags change so radio checks and the transform
        // match the new document.
        RefreshStudyMenus();
        UpdateStudyScale();
    }
    /// <summary>
    /// Chooses the zoom factor: editing uses the editor zoom; fit-to-window takes the smaller of
    /// the width and height ratios against the minimum layout, clamped to 0.5–1; otherwise the
    /// stored UI scale. Example: an 918×618 viewport gives 900×600 available, and a 1200×800
    /// minimum gives 0.75.
    /// </summary>
    private void UpdateStudyScale()
    {
        if (_containerDashboard is null || _studyScroll is null || _studyTransform is null) return;
        double availableWidth = Math.Max(0, _studyScroll.Bounds.Width - 18);
        double availableHeight = Math.Max(0, _studyScroll.Bounds.Height - 18);
        // A viewport not yet measured (zero or under 18 pixels) leaves the current scale
        // untouched.
        if (availableWidth <= 0 || availableHeight <= 0) return;
        var document = _containerDashboard.Document;
        double factor = _containerDashboard.IsEditing
            ? _containerDashboard.EditorZoom
            : document.FitToWindow
            ? Math.Clamp(Math.Min(availableWidth / _containerDashboard.MinimumLayoutWidth,
                availableHeight / _containerDashboard.MinimumLayoutHeight), .5, 1)
            : document.UiScale;
        // The existing transform is kept when its ScaleX is within .001 of the factor, so repeated
        // calls do not replace it.
        if (_studyTransform.LayoutTransform is not ScaleTransform transform ||
            Math.Abs(transform.ScaleX - factor) > .001)
            _studyTransform.LayoutTransform = new ScaleTransform(factor, factor);
        // Outside editing the minimum size is the viewport divided by the factor, less one: 900 /
        // 0.75 gives 1199, which scales back to 899.25 and just fits. Editing instead reserves a
        // large canvas of at least 2400×1800 or the layout minimum plus 800×600.
        _containerDashboard.MinWidth = _containerDashboard.IsEditing
            ? Math.Max(2400, _containerDashboard.MinimumLayoutWidth + 800)
            : Math.Max(0, Math.Floor(availableWidth / factor) - 1);
        _containerDashboard.MinHeight = _containerDashboard.IsEditing
            ? Math.Max(1800, _containerDashboard.MinimumLayoutHeight + 600)
            : Math.Max(0, Math.Floor(availableHeight / factor) - 1);
    }
    /// <summary>
    /// Rebuilds both menus from scratch on every call; saved-layout names are captured when the
    /// menu is built.
    /// </summary>
    private void RefreshStudyMenus()
    {
        if (_containerDashboard is null || _studyLayoutsMenu is null || _studyScaleMenu is null) return;
        var host = _containerDashboard;
        var layoutItems = new List<object>();
        foreach (var name in ContainerDashboard.PresetNames)
            layoutItems.Add(MenuItem(name, () => { host.ApplyLayout(ContainerDashboard.Preset(name)); return Task.CompletedTask; }));
        layoutItems.Add(new Separator());
        // Blank, cancelled or over-80-character names are dropped without saving; a name matching
        // an existing one ignoring case needs confirmation, and any answer but true, including a
        // dismissed dialog, cancels.
        layoutItems.Add(MenuItem("Save current layout...", async () =>
        {
            var name = await ParityDialogs.Prompt(this, "Save layout", "Layout name (up to 80 characters)");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (name.Length > 80) return;
            if (host.SavedViewNames.Contains(name, StringComparer.OrdinalIgnoreCase) &&
                await ParityDialogs.Confirm(this, "Replace saved layout", $"Replace '{name}' with this layout?", "Replace") != true)
                return;
            host.SaveView(name);
        }));
        // The three saved-layout submenus share this snapshot and are disabled when it is empty.
        var savedLayouts = host.SavedViewNames.ToArray();
        layoutItems.Add(new MenuItem
        {
            Header = "Restore saved layout",
            IsEnabled = savedLayouts.Length != 0,
            ItemsSource = savedLayouts.Select(name =>
                (object)MenuItem(name, () => host.RestoreView(name))).ToArray()
        });
        layoutItems.Add(new MenuItem
        {
            Header = "Replace saved layout",
            IsEnabled = savedLayouts.Length != 0,
            ItemsSource = savedLayouts.Select(name =>
                (object)MenuItem(name, async () =>
                {
                    if (await ParityDialogs.Confirm(this, "Replace saved layout",
                            $"Replace '{name}' with this layout?", "Replace") == true)
                        host.SaveView(name);
                })).ToArray()
        });
        layoutItems.Add(new MenuItem
        {
            Header = "Delete saved layout",
            IsEnabled = savedLayouts.Length != 0,
            ItemsSource = savedLayouts.Select(name =>
                (object)MenuItem(name, async () =>
                {
                    if (await ParityDialogs.Confirm(this, "Delete saved layout",
                            $"Delete saved layout '{name}'?", "Delete") == true)
                        host.DeleteView(name);
                })).ToArray()
        });
        _studyLayoutsMenu.ItemsSource = layoutItems;

        var scaleItems = new List<object>();
        var fit = new MenuItem
        {
            Header = "Fit to window",
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = host.Document.FitToWindow
        };
        // Fit mode passes scale 1 with the fit flag set; the actual factor is computed in
        // UpdateStudyScale.
        fit.Click += (_, _) => host.SetScale(1, true);
        scaleItems.Add(fit);
        // A percent item is checked only when fit mode is off and the stored scale is within .001
        // of it; a scale outside this list leaves no item checked.
        foreach (int percent in new[] { 100, 90, 80, 70, 60, 50 })
        {
            var item = new MenuItem
            {
                Header = $"{percent}%",
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = !host.Document.FitToWindow &&
                    Math.Abs(host.Document.UiScale - percent / 100d) < .001
            };
            item.Click += (_, _) => host.SetScale(percent / 100d, false);
            scaleItems.Add(item);
        }
        _studyScaleMenu.ItemsSource = scaleItems;
    }
    /// <summary>
    /// Displayed audio needs no active recording, a positive length, waveform peaks and an
    /// available export source.
    /// </summary>
    private bool DisplayedAudioAvailable
        => _recordingTake is null && _playback.LengthMilliseconds > 0 && _waveform.Peaks.Count > 0 &&
           _detailWaveformExportSource?.IsAvailable == true;
    /// <summary>
    /// Recording audio additionally needs the recording source file to exist on disk and have a
    /// positive duration.
    /// </summary>
    private bool RecordingAudioAvailable
        => _recordingTake is null && _playback.LengthMilliseconds > 0 &&
           _recordingControls?.SourcePath is { } sourcePath && System.IO.File.Exists(sourcePath) &&
           _recordingSourceDurationMilliseconds > 0;
    private bool CanNormalizeDisplayedAudio
        => !_normalizationInProgress && DisplayedAudioAvailable && !DisplayedNormalization().Enabled;
    /// <summary>
    /// Every menu is null-checked because it may not be built yet; the main button also stays
    /// enabled while waveform normalization is active even without displayed audio.
    /// </summary>
    private void UpdateNormalizationAvailability()
    {
        bool waveformActive = DisplayedNormalization().Enabled;
        if (_normalizeWaveformMenu is not null) _normalizeWaveformMenu.IsEnabled = CanNormalizeDisplayedAudio;
        if (_removeWaveformNormalizationMenu is not null) _removeWaveformNormalizationMenu.IsEnabled = !_normalizationInProgress && waveformActive;
        if (_normalizeAudioMenu is not null) _normalizeAudioMenu.IsEnabled = !_normalizationInProgress && RecordingAudioAvailable && !_recordingNormalizationEnabled;
        if (_removeAudioNormalizationMenu is not null) _removeAudioNormalizationMenu.IsEnabled = !_normalizationInProgress && _recordingNormalizationEnabled;
        _normalize.IsEnabled = !_normalizationInProgress && (DisplayedAudioAvailable || waveformActive);
    }

    internal Task OpenExternalAudioFilesAsync(IEnumerable<string> requestedPaths, CancellationToken cancellationToken = default)
    {
        return HandleExternalAudioRequestsAsync(requestedPaths, cancellationToken);
    }

    /// <summary>
    /// The first filter merges every playlist pattern, deduplicated ignoring case and treating null
    /// patterns as none, ahead of the individual types.
    /// </summary>
    internal static FilePickerOpenOptions PlaylistPickerOptions(string title)
    {
        return new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("All supported playlists")
                {
                    Patterns = PlaylistFileTypes.SelectMany(type => type.Patterns ?? [])
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                }
            }.Concat(PlaylistFileTypes).ToArray()
        };
    }

    internal Task OpenExternalPlaylistAsync(string path, CancellationToken cancellationToken = default)
    {
        return OpenPlaylistPathAsync(path, cancellationToken: cancellationToken);
    }

    private void RefreshRecentMenus()
    {
        // Missing history lists are treated as empty.
        PopulateRecentMenu(_recentFilesMenu, _preferences.RecentFiles ?? [], false);
        PopulateRecentMenu(_recentPlaylistsMenu, _preferences.RecentPlaylists ?? [], true);
    }

    /// <summary>
    /// Availability is checked on disk when the menu is built; stale entries stay listed but
    /// disabled with an "(unavailable)" suffix, and the tooltip shows the full path.
    /// </summary>
    private void PopulateRecentMenu(MenuItem menu, IReadOnlyList<string> paths, bool playlist)
    {
        var items = new List<object>();
        foreach (var path in paths)
        {
            bool available = File.Exists(path) && (playlist ? IsPlaylist(path) : IsSupportedAudio(path));
            var item = MenuItem(Path.GetFileName(path) + (available ? "" : " (unavailable)"),
                () => playlist ? OpenPlaylistPathAsync(path) : OpenRecentFileAsync(path));
            item.IsEnabled = available;
            ToolTip.SetTip(item, path);
            items.Add(item);
        }
        if (items.Count == 0)
            items.Add(new MenuItem { Header = "(None)", IsEnabled = false });
        else
        {
            items.Add(new Separator());
            // Clearing empties only the list this menu shows, files or playlists.
            items.Add(MenuItem("Clear history", () =>
            {
                SaveRecentPaths([], playlist);
                return Task.CompletedTask;
            }));
        }
        menu.ItemsSource = items;
    }

    private void RememberRecent(string path, bool playlist)
    {
        var current = playlist ? _preferences.RecentPlaylists : _preferences.RecentFiles;
        // The path is made absolute before it is added, so relative and absolute forms of one file
        // are stored alike.
        var paths = RecentFileList.Add(current ?? [], Path.GetFullPath(path));
        SaveRecentPaths(paths, playlist);
    }

    /// <summary>
    /// The in-memory preferences and menus change only after the store write succeeds; I/O and
    /// access errors are logged as warnings, and any other exception propagates.
    /// </summary>
    private void SaveRecentPaths(IReadOnlyList<string> paths, bool playlist)
    {
        var updated = playlist ? _preferences with { RecentPlaylists = paths } : _preferences with { RecentFiles = paths };
        try
        {
            _preferencesStore.Save(updated);
            _preferences = updated;
            RefreshRecentMenus();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SupportDiagnostics.Warning("history.save-failed", "Could not save recent history.", exception);
        }
    }

    private async Task OpenRecentFileAsync(string path)
    {
        // External file handling stays deferred for the whole method via the using scope.
        using var storageOperation = App.DeferExternalFilesForStorageOperation();
        if (!File.Exists(path) || !IsSupportedAudio(path))
        {
            _status.Text = "Recent file is unavailable; current playlist kept.";
            RefreshRecentMenus();
            return;
        }
        if (!await ConfirmPlaylistSaveAsync()) return;
        // Existence is rechecked because the file can disappear while the save-confirmation dialog
        // is open.
        if (!File.Exists(path)) { _status.Text = "Recent file is unavailable; current playlist kept."; RefreshRecentMenus(); return; }
        // An active recording is stopped and saved before the playlist is replaced by this single
        // track.
        if (_recordingTake is not null)
            await StopRecordingAsync("Recording saved");
        ReplacePlaylist([path]);
    }

    private Task OpenPlaylistPathAsync(string path, bool addToCurrent = false,
        CancellationToken cancellationToken = default)
    {
        return OpenPlaylistPathOperationAsync(path, addToCurrent, cancellationToken);
    }

    /// <summary>
    /// All-or-nothing: an empty playlist or any missing track throws instead of returning a partial
    /// list.
    /// </summary>
    private static IReadOnlyList<string> ReadPlaylistTracks(string path)
    {
        var result = PlaylistFile.Load(path);
        if (result.Count == 0 || result.Any(track => !File.Exists(track)))
            throw new InvalidDataException("Playlist is empty or references missing tracks.");
        return result;
    }

    private Task<bool> SavePreferencesWithStorageMoveAsync(Window owner, DesktopPreferences preferences)
        => MoveStemStorageAsync(owner, preferences, _preferences.StemStoragePath);

    private Task<bool> RecoverDefaultStemStorageAsync(Window owner, DesktopPreferences preferences)
        => MoveStemStorageAsync(owner, preferences, PreferenceDefaults.StemStoragePath);

    /// <summary>
    /// The target is made absolute first; a path the system rejects shows a notice and returns
    /// false. When source and target are the same location, only the preferences are saved.
    /// </summary>
    private async Task<bool> MoveStemStorageAsync(Window owner, DesktopPreferences preferences,
        string sourceRoot)
    {
        try
        {
            preferences = preferences with
            {
                StemStoragePath = Path.GetFullPath(preferences.StemStoragePath)
            };
            if (StemStorageMigration.SameLocation(sourceRoot, preferences.StemStoragePath))
                return TrySavePreferences(preferences);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            ArgumentException)
        {
            await ParityDialogs.ShowNotice(owner, "Storage location",
                "Choose an ordinary, accessible local storage folder.");
            return false;
        }
        // The gate and the wait for pending storage loads keep the move from running alongside a
        // load; a failed earlier load is logged and the move still proceeds.
        await _storageLoadGate.WaitAsync();
        try
        {
            try { await Task.WhenAll([.. _storageLoads]); }
            catch (Exception exception)
            {
                SupportDiagnostics.Failure("stems.pending-load-failed",
                    "An earlier storage load failed before migration.", exception);
            }
            return await MoveStemStorageCoreAsync(owner, preferences, sourceRoot);
        }
        finally { _storageLoadGate.Release(); }
    }

    /// <summary>
    /// The move runs under the playback cancellation token; Commit and Complete run only after the
    /// preferences are written, because a failed save throws first.
    /// </summary>
    private async Task<bool> MoveStemStorageCoreAsync(Window owner, DesktopPreferences preferences,
        string sourceRoot)
    {
        try
        {
            using var move = await StemStorageMigration.MoveAsync(sourceRoot,
                preferences.StemStoragePath, _playback.CancellationToken);
            if (!TrySavePreferences(preferences))
                throw new IOException("The preferences file could not be written.");
            move.Commit();
            move.Complete();
            _stemStorageMigrationPending = false;
            return true;
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or
            UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            SupportDiagnostics.Warning("stem-storage.move-failed", "Stem storage move was cancelled or rejected.", exception);
            // The notice appears only while the owner window is visible; I/O, access and argument
            // errors get a "Storage transfer failed" prefix, while cancellation and
            // invalid-operation messages are shown as they are.
            if (owner.IsVisible)
                await ParityDialogs.ShowNotice(owner, "Storage location",
                    exception is IOException or UnauthorizedAccessException or ArgumentException ?
                    $"Storage transfer failed:\n{exception.Message}" : exception.Message);
            return false;
        }
    }
}
