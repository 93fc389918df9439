/*
 * Builds the main window's menu bar, the View menu's dashboard submenus, and the playlist, center,
 * clock and waveform panels. Menu entries come from the MenuItem helper and are wired to handlers,
 * mostly async. Some items are kept in fields so other code can show, hide or update them later.
 * Dashboard card state lives in _dashboardCards and saved views in _savedDashboardViews. Changes
 * to either rebuild the submenus through RefreshDashboardMenus and usually persist through
 * SaveSession. When _containerLayoutEnabled is set, the View menu and playlist panel take a second
 * shape and ApplyDashboard does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assembles the File, Edit, Playback, View, Options and Help menus. _recentFilesMenu and
    /// _recentPlaylistsMenu must already exist, because they are placed into the File items
    /// directly.
    /// </summary>
    private Menu BuildMenu()
    {
        var newSong = MenuItem("_New Song...", async () => await NewSongAsync());
        var open = MenuItem("Open _File...", async () => await AddAudioAsync());
        var folder = MenuItem("Open F_older...", async () => await OpenFolderAsync());
        var openPlaylist = MenuItem("Open _Playlist...", async () => await OpenPlaylistAsync());
        var addPlaylist = MenuItem("_Add Playlist...", async () => await AddPlaylistAsync());
        // Starts hidden. The handler cancels _folderDropScan only when one is set and does nothing
        // when it is null.
        _cancelFolderImportMenuItem = MenuItem("Cancel folder import", () => _folderDropScan?.Cancel());
        _cancelFolderImportMenuItem.IsVisible = false;
        var savePlaylist = MenuItem("_Save Playlist...", async () => await SavePlaylistAsAsync());
        var exportLoop = MenuItem("Export Selected _Loop...", async () => await ExportLoopAsync());
        _fileExportLoopMenuItem = exportLoop;
        var clearPlaylist = MenuItem("_Clear Playlist", async () => await ClearPlaylistAsync());
        var exit = MenuItem("E_xit", Close);
        // Shortcuts use Command on macOS and Ctrl elsewhere, so Open File is Cmd+F on a Mac and
        // Ctrl+F on other systems.
        var fileModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        open.InputGesture = new KeyGesture(Key.F, fileModifier);
        openPlaylist.InputGesture = new KeyGesture(Key.P, fileModifier);
        // Adding Shift separates Add Playlist from Open Playlist, which shares the P key.
        addPlaylist.InputGesture = new KeyGesture(Key.P, fileModifier | KeyModifiers.Shift);
        open.MinWidth = 270;
        var file = new MenuItem { Header = "_File", ItemsSource = new object[]
        {
            newSong, open, folder, openPlaylist, addPlaylist, _cancelFolderImportMenuItem,
            _recentFilesMenu, _recentPlaylistsMenu, new Separator(), savePlaylist, clearPlaylist,
            new Separator(), exportLoop, new Separator(), exit
        } };
        RefreshRecentMenus();
        // SubmenuOpened also bubbles up from nested submenus such as the recent lists. The
        // ReferenceEquals check refreshes only when File itself opens, so opening a recent submenu
        // does not rebuild its items while they are on screen.
        file.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.Source, file)) RefreshRecentMenus(); };
        var playback = new MenuItem { Header = "_Playback", ItemsSource = new object[]
        {
            MenuItem("Previous track", () => MoveTrack(-1)),
            MenuItem("Next track", () => MoveTrack(1))
        } };
        var undo = MenuItem("_Undo", async () => await UndoRecordingAsync());
        undo.InputGesture = new KeyGesture(Key.Z, fileModifier);
        var redo = MenuItem("_Redo", async () => await RedoRecordingAsync());
        // Redo is the undo key plus Shift, so Ctrl+Shift+Z or Cmd+Shift+Z.
        redo.InputGesture = new KeyGesture(Key.Z, fileModifier | KeyModifiers.Shift);
        var edit = new MenuItem { Header = "_Edit", ItemsSource = new object[]
        {
            undo, redo, new Separator(), MenuItem("Song Editor...", async () => await EditLoadedSongAsync()),
            new Separator(), MenuItem("Show _history...", async () => await ShowRecordingHistoryAsync())
        } };
        // Must be created before BuildViewMenuItems runs on the next lines, because both View menu
        // variants include this item.
        _compactApplicationMenuItem = new MenuItem
        {
            Header = "Minimal application",
            ToggleType = MenuItemToggleType.CheckBox
        };
        // The handler passes the item's IsChecked value as the handler sees it to
        // ApplyCompactApplication.
        _compactApplicationMenuItem.Click += (_, _) => ApplyCompactApplication(_compactApplicationMenuItem.IsChecked, true);
        var view = new MenuItem { Header = "_View", ItemsSource = BuildViewMenuItems() };
        var options = new MenuItem { Header = "_Options", ItemsSource = new object[]
        {
            MenuItem("_Preferences...", () => ShowPreferencesDialog()),
            MenuItem("_License and activation...", ShowLicenseDialog), new Separator(),
            MenuItem("_Keyboard shortcuts...", ShowKeyboardDialogAsync),
            MenuItem("_External control...", () => ShowExternalControlDialog()),
            new Separator(),
            MenuItem("Reset speed", () => { if (_recordingTake == null) _speed.Value = 1; }),
            MenuItem("Reset pitch", () => { if (_recordingTake == null) { _pitch.Value = 0; _cents.Value = 0; } })
        } };
        var help = new MenuItem { Header = "_Help", ItemsSource = new object[]
        {
            MenuItem("_CytaZa Pro Help", OpenHelp), new Separator(),
            MenuItem("Create _support log...", async () => await CreateSupportLogAsync()),
            MenuItem("Open diagnostic log _folder", OpenDiagnosticLogFolder), new Separator(),
            MenuItem("_About and open-source licenses...", () => ShowAboutDialog()),
            _checkUpdatesMenuItem = MenuItem("Check for _updates...", () => CheckForUpdatesAsync(true))
        } };
        // Top-level order is set here, so Playback appears after Edit even though it is built
        // first.
        return new Menu { ItemsSource = new object[] { file, edit, playback, view, options, help } };
    }

    /// <summary>
    /// Returns one of two View menu layouts. Both create the card, restore and replace submenus and
    /// fill them through RefreshDashboardMenus, but only the non-container layout shows restore and
    /// replace.
    /// </summary>
    private object[] BuildViewMenuItems()
    {
        _cardVisibilityMenu = new MenuItem { Header = "Show / hide cards" };
        _restoreViewMenu = new MenuItem { Header = "Restore saved view" };
        _replaceViewMenu = new MenuItem { Header = "Replace saved view" };
        RefreshDashboardMenus();
        if (_containerLayoutEnabled)
        {
            _editLayoutMenu = new MenuItem { Header = "Edit Layout", ToggleType = MenuItemToggleType.CheckBox };
            // Forwards the checkbox state to the container dashboard when one exists.
            _editLayoutMenu.Click += (_, _) => _containerDashboard?.SetEditing(_editLayoutMenu.IsChecked);
            _studyLayoutsMenu = new MenuItem { Header = "Layouts" };
            _studyScaleMenu = new MenuItem { Header = "Interface size" };
            return new object[] { _compactApplicationMenuItem, new Separator(), _studyLayoutsMenu, _studyScaleMenu, new Separator(), _editLayoutMenu, _cardVisibilityMenu };
        }
        return new object[]
        {
            _compactApplicationMenuItem, new Separator(), _cardVisibilityMenu,
            MenuItem("Reset view to default", ResetDashboard),
            MenuItem("Save current view...", async () => await SaveDashboardViewAsync()),
            _restoreViewMenu, _replaceViewMenu
        };
    }

    /// <summary>
    /// Replaces each submenu's items with new MenuItems on every call. The null checks skip
    /// submenus not yet created by BuildViewMenuItems.
    /// </summary>
    private void RefreshDashboardMenus()
    {
        if (_cardVisibilityMenu is not null)
            _cardVisibilityMenu.ItemsSource = _dashboardCards.Values.Select(card =>
            {
                var item = new MenuItem { Header = card.Key, ToggleType = MenuItemToggleType.CheckBox, IsChecked = card.IsVisible };
                // A card toggle updates the card, recomputes the extent, rebuilds these menus and
                // saves. The rebuild replaces the clicked item with a fresh one that reflects the
                // new state.
                item.Click += (_, _) => { card.IsVisible = item.IsChecked; _containerDashboard?.CardChanged(card); UpdateDashboardExtent(); RefreshDashboardMenus(); SaveSession(); };
                return item;
            }).ToArray();
        if (_restoreViewMenu is not null)
            _restoreViewMenu.ItemsSource = _savedDashboardViews.Keys.OrderBy(name => name).Select(name =>
                MenuItem(name, () => ApplyDashboard(_savedDashboardViews[name]))).ToArray();
        if (_replaceViewMenu is not null)
        {
            // Replace is greyed out when no views have been saved.
            _replaceViewMenu.IsEnabled = _savedDashboardViews.Count > 0;
            _replaceViewMenu.ItemsSource = _savedDashboardViews.Keys.OrderBy(name => name).Select(name =>
                MenuItem(name, async () => await ReplaceDashboardViewAsync(name))).ToArray();
        }
    }

    /// <summary>
    /// Restores every card listed in _defaultDashboard and saves the session.
    /// </summary>
    private void ResetDashboard() => ApplyDashboard(_defaultDashboard.Values);

    private void ApplyDashboard(IEnumerable<DashboardCardState> states, bool save = true)
    {
        // In container layout mode this returns before touching cards, so reset and restore have
        // no effect.
        if (_containerLayoutEnabled) return;
        // States whose key matches no card are skipped. Cards with no matching state keep their
        // current settings.
        foreach (var state in states) if (_dashboardCards.TryGetValue(state.Key, out var card)) card.Apply(state);
        UpdateDashboardExtent();
        RefreshDashboardMenus();
        // Callers can pass save = false to apply a layout without persisting it.
        if (save) SaveSession();
    }

    private async System.Threading.Tasks.Task SaveDashboardViewAsync()
    {
        // A null or whitespace answer from the prompt is treated as a cancel.
        var name = await ParityDialogs.Prompt(this, "Save view", "View name");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Trimming makes " Bass " and "Bass" the same key.
        name = name.Trim();
        // The != true test treats a dismissed dialog (null) the same as declining, so an existing
        // view is kept unless the user explicitly confirms.
        if (_savedDashboardViews.ContainsKey(name) &&
            await ParityDialogs.Confirm(this, "Replace saved view", $"A view named '{name}' already exists. Replace it with the current dashboard?", "Replace") != true)
            return;
        SaveDashboardView(name);
    }

    private async System.Threading.Tasks.Task ReplaceDashboardViewAsync(string name)
    {
        // Guards against a name that is no longer in the dictionary by the time its menu item is
        // clicked.
        if (!_savedDashboardViews.ContainsKey(name)) return;
        if (await ParityDialogs.Confirm(this, "Replace saved view", $"Replace '{name}' with the current dashboard?", "Replace") != true) return;
        SaveDashboardView(name);
    }

    private void SaveDashboardView(string name)
    {
        // Overwrites or adds the named view with a snapshot of every card. ToArray takes the
        // snapshots now instead of lazily on a later enumeration.
        _savedDashboardViews[name] = _dashboardCards.Values.Select(card => card.Snapshot()).ToArray();
        RefreshDashboardMenus();
        SaveSession();
    }

    /// <summary>
    /// Builds the playlist card: a header with add and remove buttons, the list in row 1, and a
    /// usage hint in row 2.
    /// </summary>
    private Control BuildPlaylistPanel(bool includeTitle = true)
    {
        var add = Button("＋", async () => await AddAudioAsync(), "Add audio files");
        add.FontSize = 17; add.Padding = new Thickness(8, 3);
        var remove = Button("−", RemoveSelectedTrack, "Remove selected track");
        remove.FontSize = 17; remove.Padding = new Thickness(8, 3);
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        // Without a title, column 0 stays empty and the buttons keep columns 1 and 2.
        if (includeTitle) header.Children.Add(SectionLabel("PLAYLIST"));
        Grid.SetColumn(add, 1); Grid.SetColumn(remove, 2);
        header.Children.Add(add); header.Children.Add(remove);
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("40,*,Auto")
        };
        panel.Children.Add(header);
        panel.Children.Add(At(_playlistView, row: 1));
        panel.Children.Add(At(new TextBlock
        {
            Text = "Click select · Double load · Triple play",
            Classes = { "subtle" },
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        }, row: 2));
        if (_containerLayoutEnabled)
        {
            _studyPlaylistGrid = panel;
            // Single() relies on the hint being the only direct TextBlock child here. The section
            // label sits inside the header grid, not in the panel itself.
            _studyPlaylistHint = panel.Children.OfType<TextBlock>().Single();
            _studyPlaylistDropdown = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 28,
                MaxDropDownHeight = 260,
                PlaceholderText = "Select a track"
            };
            ToolTip.SetTip(_studyPlaylistDropdown,
                "Choose a track to select and load it. Playback starts only when Play is pressed.");
            Grid.SetRow(_studyPlaylistDropdown, 1);
            panel.Children.Add(_studyPlaylistDropdown);
            // Widens the header to four columns so the Load button gets column 3.
            header.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto");
            _studyLoadTrack = Button("Load", () => OpenSelectedTrackIfNeeded(true), "Load selected track");
            Grid.SetColumn(_studyLoadTrack, 3);
            header.Children.Add(_studyLoadTrack);
            _studyPlaylistDropdown.SelectionChanged += (_, _) =>
            {
                // _updatingPlaylistSelection suppresses this handler while selection is being
                // synced in code. A SelectedIndex of -1 means the selection was cleared.
                if (_updatingPlaylistSelection || _studyPlaylistDropdown.SelectedIndex < 0) return;
                // Mirrors the dropdown index into the list view and the playlist model, saves the
                // session, then loads the track.
                _playlistView.SelectedIndex = _studyPlaylistDropdown.SelectedIndex;
                _playlist.Select(_studyPlaylistDropdown.SelectedIndex);
                SaveSession();
                OpenSelectedTrackIfNeeded(true);
            };
        }
        var card = Card(panel);
        // Clear playlist and Close playlist both run ClearPlaylistAsync.
        _playlistView.ContextMenu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                MenuItem("Open containing folder", OpenSelectedTrackFolder),
                MenuItem("Song Editor...", async () => await EditSelectedSongAsync()),
                new Separator(), MenuItem("Remove from playlist", RemoveSelectedTrack),
                new Separator(), MenuItem("Open playlist...", async () => await OpenPlaylistAsync()),
                MenuItem("Clear playlist", async () => await ClearPlaylistAsync()),
                MenuItem("Close playlist", async () => await ClearPlaylistAsync())
            }
        };
        card.Padding = new Thickness(10); return card;
    }

    private Control BuildCenterPanel()
    {
        // Rows hold the clock header (auto height), a waveform fixed at 182 pixels, then the loop
        // cards, stems and transport, each sized to content.
        var centerPanel = new Grid(); centerPanel.RowDefinitions = new RowDefinitions("Auto,182,Auto,Auto,Auto");
        centerPanel.Children.Add(BuildClockHeader());
        centerPanel.Children.Add(At(BuildWaveformCard(), row: 1));
        centerPanel.Children.Add(At(BuildLoopCards(), row: 2));
        centerPanel.Children.Add(At(BuildStemPanel(true), row: 3));
        centerPanel.Children.Add(At(BuildTransport(false), row: 4));
        // The vertical bar is hidden but the content can still scroll. Disabling horizontal
        // scrolling holds the content to the viewer's width.
        _centerScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = centerPanel
        };
        return _centerScroll;
    }

    private Control BuildClockHeader()
    {
        // The current clock and track sit on the left, and the total clock and follow toggle are
        // right-aligned in the auto-width column.
        var clocks = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(8, 0, 8, 8) };
        clocks.Children.Add(new StackPanel { Children = { _currentClock, _track } });
        var total = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { SectionLabel("TOTAL"), _totalClock, _followPlayhead } };
        Grid.SetColumn(total, 1); clocks.Children.Add(total); return clocks;
    }

    private Control BuildWaveformCard()
    {
        // The waveform fills the remaining height above a 30-pixel position row.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,30") };
        grid.Children.Add(_waveform);
        grid.Children.Add(At(_position, row: 1));
        var card = Card(grid);
        // Kept as its own field, separate from the File menu's export item.
        _waveformExportLoopMenuItem = MenuItem("Export selected loop...", async () => await ExportLoopAsync());
        card.ContextMenu = new ContextMenu { ItemsSource = new object[]
        {
            MenuItem("Song Editor...", async () => await EditLoadedSongAsync()),
            _waveformExportLoopMenuItem,
            _normalizeWaveformMenu = MenuItem("Normalize loaded waveform peak to 0 dBFS", () =>
            {
                // The toggle is checked only when CanNormalizeDisplayedAudio allows it.
                if (CanNormalizeDisplayedAudio) _normalize.IsChecked = true;
            }),
            _removeWaveformNormalizationMenu = MenuItem("Remove loaded waveform normalization", () =>
            {
                // Removal is skipped while normalization is in progress, or when the displayed
                // audio has no normalization enabled.
                if (!_normalizationInProgress && DisplayedNormalization().Enabled)
                    _normalize.IsChecked = false;
            })
        } };
        // Availability is recomputed both as the menu starts opening and after it has opened.
        card.ContextMenu.Opening += (_, _) => UpdateNormalizationAvailability();
        card.ContextMenu.Opened += (_, _) => UpdateNormalizationAvailability();
        return card;
    }
}
