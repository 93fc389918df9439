/*
 * Loads files into the playlist from startup arguments and drag-and-drop, and builds the main
 * window's dashboard. A lone playlist file replaces the playlist. Other dropped paths go through a
 * batched folder scan that appends tracks while yielding to the UI thread. A generation counter,
 * shared by AddDroppedPathsAsync and CancelFolderImportForPlaylistChange, lets a playlist change
 * abandon an import already running. BuildLayout places cards at fixed positions on a canvas; when
 * the container layout is enabled, it hands them to a ContainerDashboard with zoom and
 * middle-button panning.
 */
using System.Collections;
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
using MelbeFen.Pro.Features;
using MediaBrushes = Avalonia.Media.Brushes;

namespace MelbeFen.Desktop;
public sealed partial class MainWindow : Window
{
	public void OpenStartupPaths(IEnumerable<string> arguments)
	{
		// Blank arguments are dropped and each remaining one is made absolute; Path.GetFullPath
		// throws on a malformed path, which the catch below reports.
		var paths = arguments.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath).ToArray();
		if (paths.Length == 0) return;
		try
		{
			// Only a single argument is read as a playlist; with two or more, playlist files are
			// passed to ReplacePlaylist as plain paths along with everything else.
			if (paths.Length == 1 && IsPlaylist(paths[0]))
			{
				// When ReplacePlaylist returns false, the method stops without updating the status
				// or the recent list.
				if (!ReplacePlaylist(ReadPlaylistTracks(paths[0]), paths[0], false)) return;
				RememberRecent(paths[0], true);
			}
			else if (!ReplacePlaylist(paths)) return;
			// The count is of arguments, not tracks, so one folder argument reports as one item.
			_status.Text = $"Loaded {paths.Length} startup item(s); playback not started";
		}
		catch (Exception exception)
		{
			ReportError("Could not load startup path: " + exception.Message, exception, "playlist.startup-load-failed");
		}
	}

	private void OnDragOver(object? sender, DragEventArgs e)
	{
		// Copy is offered when at least one dragged item qualifies; a null file list yields None,
		// and marking the event handled stops further routing.
		e.DragEffects = e.DataTransfer.TryGetFiles()?.Any(IsSupportedDrop) == true
			? DragDropEffects.Copy
			: DragDropEffects.None;
		e.Handled = true;
	}

	private async void OnDrop(object? sender, DragEventArgs e)
	{
		// Items without a local filesystem path are discarded before any decision is made.
		var paths = (e.DataTransfer.TryGetFiles() ?? [])
			.Select(item => item.TryGetLocalPath()).Where(path => path != null).Cast<string>().ToArray();
		if (paths.Length == 0) return;
		var playlist = paths.FirstOrDefault(IsPlaylist);
		// A playlist is opened only when it is the sole dropped path; a playlist mixed with other
		// items goes to the folder import instead.
		if (playlist != null && paths.Length == 1)
			await OpenPlaylistPathAsync(playlist, false, CancellationToken.None);
		else await AddDroppedPathsAsync(paths);
	}

	/// <summary>
	/// Returns the first realized row whose vertical midpoint lies below the point, skipping rows
	/// with no container. If no row matches, or the list is empty, it returns the last index or 0.
	/// Example: 20px rows at y 0, 20 and 40 with point.Y 25: the midpoint of row 0 is 10 and fails,
	/// the midpoint of row 1 is 30 and matches, so 1.
	/// </summary>
	private int PlaylistIndexAt(Point point)
	{
		for (var index = 0; index < _playlist.Paths.Count; index++)
		{
			if (_playlistView.ContainerFromIndex(index) is not { } row) continue;
			if (row.TranslatePoint(new Point(), _playlistView) is { } origin && point.Y < origin.Y + row.Bounds.Height / 2)
				return index;
		}
		return Math.Max(0, _playlist.Paths.Count - 1);
	}

	/// <summary>
	/// Restores the dragged row's opacity before releasing it; an index of -1 means no drag is in
	/// progress.
	/// </summary>
	private void ResetPlaylistDrag()
	{
		if (_playlistDragItem != null) _playlistDragItem.Opacity = 1;
		_playlistView.Cursor = Cursor.Default;
		_playlistDragOrigin = null;
		_playlistDragIndex = -1;
		_playlistDragActive = false;
		_playlistDragItem = null;
	}

	private static bool IsSupportedDrop(IStorageItem item)
	{
		var path = item.TryGetLocalPath();
		// Folders are accepted regardless of name, since their contents are filtered later by
		// IsAudio.
		return path != null && (item is IStorageFolder || IsAudio(path) || IsPlaylist(path));
	}

	private async Task AddDroppedPathsAsync(string[] paths)
	{
		// Only one import runs at a time. The scan's completion is checked as well as the flag
		// because a canceled scan can still be blocked on the filesystem after the flag clears.
		if (_folderDropImportActive || _folderDropScan?.Completion is { IsCompleted: false })
		{
			_status.Text = _folderDropScan?.IsCancellationRequested == true
				? "Previous folder read is still waiting for the filesystem; try again after it returns"
				: "Folder import is running; use File > Cancel folder import or Escape";
			return;
		}
		var scan = new FolderDropScan(paths, IsAudio);
		// This method keeps the generation it started with; any later increment, from a new import
		// or a playlist change, makes its loop stop at the next check.
		var generation = ++_folderDropGeneration;
		_folderDropScan = scan;
		_folderDropImportActive = true;
		if (_cancelFolderImportMenuItem != null) _cancelFolderImportMenuItem.IsVisible = true;
		_status.Text = "Importing dropped files; Escape cancels and retains tracks already added";
		var added = 0;
		var unavailable = 0;
		string? loadFailure = null;
		try
		{
			await foreach (var batch in scan.ReadBatchesAsync())
			{
				// Yields to the UI thread at background priority between batches so input and
				// rendering keep running. Cancellation is checked again after each await because
				// Escape or a playlist change may have happened during it.
				await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
				if (scan.IsCancellationRequested || generation != _folderDropGeneration)
					throw new OperationCanceledException();
				var visible = await scan.RevalidateBatchAsync(batch);
				if (scan.IsCancellationRequested || generation != _folderDropGeneration)
					throw new OperationCanceledException();
				// Entries that disappeared between the scan and revalidation are counted as
				// unavailable and added to the skipped total.
				unavailable += batch.Count - visible.Count;
				// Tracks added are measured as the growth of the playlist, so paths that AddPaths
				// does not append are not counted. A failing AddPaths leaves its status text,
				// which replaces the final summary, and later batches still run.
				var before = _playlist.Paths.Count;
				if (visible.Count > 0 && !AddPaths(visible))
					loadFailure = _status.Text;
				added += _playlist.Paths.Count - before;
			}
			var result = await scan.Completion;
			// The status is written only if no newer import or playlist change has happened, so a
			// superseded import cannot overwrite newer text. Example: 3 skipped by the scan plus 2
			// unavailable reports "skipped 5".
			if (generation == _folderDropGeneration)
				_status.Text = loadFailure ?? $"Added {added} dropped track(s); skipped {result.Skipped + unavailable}"
					+ (result.Failed ? "; folder import stopped after a filesystem error" : result.Limited || scan.TimeLimitReached ? "; scan limit reached, drop a smaller folder to continue" : "");
		}
		catch (OperationCanceledException) when (scan.IsCancellationRequested || generation != _folderDropGeneration)
		{
			// The catch filter admits only cancellations raised by this method's own checks; any
			// other OperationCanceledException propagates.
			if (generation == _folderDropGeneration) _status.Text = $"Folder import canceled; retained {added} added track(s)";
		}
		finally
		{
			// Runs on success, cancellation and failure, so the cancel menu item never stays
			// visible after the loop exits.
			_folderDropImportActive = false;
			if (_cancelFolderImportMenuItem != null) _cancelFolderImportMenuItem.IsVisible = false;
		}
	}

	private static bool IsAudio(string path) => AudioExtensions.Contains(Path.GetExtension(path));

	private void CancelFolderImportForPlaylistChange()
	{
		if (_folderDropImportActive) _status.Text = "Folder import canceled; tracks already added remain in the playlist";
		// Bumping the generation makes a running import loop throw at its next check even if the
		// scan itself has not yet observed Cancel.
		_folderDropGeneration++;
		_folderDropScan?.Cancel();
	}

	private Control BuildLayout()
	{
		var root = new DockPanel { Focusable = true, IsTabStop = false };
		_mainMenu = BuildMenu();
		_mainMenu.Height = TransportButtonHeight;
		_themeModeSwitch = new ThemeModeSwitch(
			string.Equals(_preferences.ColorScheme, "Light", StringComparison.OrdinalIgnoreCase));
		var themeSwitch = _themeModeSwitch;
		themeSwitch.ModeChanged += (_, _) => SavePreferences(_preferences with
		{
			ColorScheme = themeSwitch.IsLight ? "Light" : "Dark"
		});
		var themeGroup = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 6,
			Margin = new Thickness(10, 0, 14, 0),
			[Grid.ColumnProperty] = 1,
			Children =
			{
				new TextBlock { Text = "Dark", VerticalAlignment = VerticalAlignment.Center, FontSize = 10 },
				themeSwitch,
				new TextBlock { Text = "Light", VerticalAlignment = VerticalAlignment.Center, FontSize = 10 }
			}
		};
		var menuAndTheme = new Grid { Height = TransportButtonHeight, ColumnDefinitions = new("*,Auto") };
		menuAndTheme.Children.Add(_mainMenu);
		menuAndTheme.Children.Add(themeGroup);
		DockPanel.SetDock(menuAndTheme, Dock.Top);
		root.Children.Add(menuAndTheme);
		DockPanel.SetDock(_authorizationNotice, Dock.Top);
		root.Children.Add(_authorizationNotice);

		// Default placement fills a 1130x870 area: the playlist column spans x 0–240, the centre
		// column 240–930, the right column 930–1130, and the transport row starts at y 790.
		_dashboard = new Canvas { Width = 1130, Height = 870 };
		AddDashboardCard("playlist", "PLAYLIST", BuildPlaylistPanel(false), new Rect(0, 0, 240, 790));
		AddDashboardCard("track", "TRACK", BuildClockHeader(), new Rect(240, 0, 690, 110));
		AddDashboardCard("waveform", "WAVEFORM", BuildWaveformCard(), new Rect(240, 110, 690, 180));
		AddDashboardCard("speed", "SPEED", ControlCard(null, _speedDisplay, _speed,
			["20%", "100%", _containerLayoutEnabled ? "180%" : "200%"]), new Rect(240, 290, 220, 110));
		AddDashboardCard("pitch", "PITCH", ControlCard("SEMITONES", _semitonesDisplay, _pitch,
			["−12", "0", "+12"]), new Rect(460, 290, 240, 110));
		AddDashboardCard("cents", "PITCH CENTS", ControlCard(null, _centsDisplay, _cents,
			["−100", "0", "+100"]), new Rect(700, 290, 230, 110));
		_mute.HorizontalAlignment = HorizontalAlignment.Right;
		AddDashboardCard("volume", "VOLUME", BuildVolumeCard(false), new Rect(930, 0, 200, 400));
		AddDashboardCard("multitrack", "MULTITRACK", BuildStemPanel(false), new Rect(240, 400, 690, 390));
		AddDashboardCard("pan", "PAN", BuildPanCard(false), new Rect(930, 400, 200, 80));
		AddDashboardCard("equalizer", "EQUALIZER", BuildEqualizerCard(false), new Rect(930, 480, 200, 310));
		// The container layout merges transport and loop into one card; the fixed layout uses
		// separate transport and nudge cards.
		if (_containerLayoutEnabled)
		{
			AddDashboardCard("transport", "TRANSPORT + LOOP", BuildCombinedTransport(), new Rect(0, 790, 1150, 140));
		}
		else
		{
			AddDashboardCard("transport", "TRANSPORT", BuildTransport(false), new Rect(0, 790, 770, 80));
			AddDashboardCard("nudge", "NUDGE", BuildNudgeCard(false), new Rect(770, 790, 380, 70));
		}
		var dashboardScroll = new ScrollViewer
		{
			Content = _dashboard,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		if (_containerLayoutEnabled)
		{
			// In container mode the cards leave the canvas because ContainerDashboard hosts them;
			// each also reports layout changes to it, on top of the handlers from
			// AddDashboardCard.
			_dashboard.Children.Clear();
			_containerDashboard = new ContainerDashboard(_dashboardCards, _containerLayoutPath);
			foreach (var card in _dashboardCards.Values)
				card.LayoutChanged += (_, _) => _containerDashboard.CardChanged(card);
			var layoutHost = new DockPanel();
			var toolbar = _containerDashboard.BuildToolbar();
			// The editing toolbar stays hidden until ContainersChanged reports edit mode; the same
			// handler keeps the menu check mark in step.
			toolbar.IsVisible = false;
			_containerDashboard.ContainersChanged += (_, _) =>
			{
				toolbar.IsVisible = _containerDashboard.IsEditing;
				if (_editLayoutMenu != null)
					_editLayoutMenu.IsChecked = _containerDashboard.IsEditing;
			};
			DockPanel.SetDock(toolbar, Dock.Top);
			layoutHost.Children.Add(toolbar);
			dashboardScroll.AllowAutoHide = false;
			_studyScroll = dashboardScroll;
			_studyTransform = new LayoutTransformControl { Child = _containerDashboard };
			dashboardScroll.Content = _studyTransform;
			dashboardScroll.HorizontalContentAlignment = HorizontalAlignment.Left;
			dashboardScroll.VerticalContentAlignment = VerticalAlignment.Top;
			_containerDashboard.ContainersChanged += (_, _) => ApplyStudyPresentation();
			ApplyStudyPresentation();
			dashboardScroll.PropertyChanged += (_, e) =>
			{
				if (e.Property == BoundsProperty) UpdateStudyScale();
			};
			var panStart = new Point();
			var panOffset = new Vector();
			var panning = false;
			// Tunnel routing lets these handlers act before child controls, and only while
			// editing. Ctrl+wheel multiplies zoom by 1.15 per delta unit (delta −1 divides by
			// 1.15). Shift+wheel scrolls sideways 60px per unit, clamped at 0.
			dashboardScroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
			{
				if (!_containerDashboard.IsEditing) return;
				if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
				{
					_containerDashboard.SetEditorZoom(_containerDashboard.EditorZoom * Math.Pow(1.15, e.Delta.Y));
					e.Handled = true;
				}
				else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
				{
					dashboardScroll.Offset = new Vector(Math.Max(0, dashboardScroll.Offset.X - (e.Delta.Y * 60)), dashboardScroll.Offset.Y);
					e.Handled = true;
				}
			}, RoutingStrategies.Tunnel);
			// A middle-button press records the start point and offset, then captures the pointer
			// so movement outside the viewer still arrives.
			dashboardScroll.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
			{
				if (!_containerDashboard.IsEditing || !e.GetCurrentPoint(dashboardScroll).Properties.IsMiddleButtonPressed) return;
				panStart = e.GetPosition(dashboardScroll);
				panOffset = dashboardScroll.Offset;
				panning = true;
				e.Pointer.Capture(dashboardScroll);
				e.Handled = true;
			}, RoutingStrategies.Tunnel);
			dashboardScroll.PointerMoved += (_, e) =>
			{
				// The offset moves opposite the pointer so content follows the cursor: dragging
				// right by 50 lowers Offset.X by 50.
				if (panning) dashboardScroll.Offset = panOffset - (e.GetPosition(dashboardScroll) - panStart);
			};
			dashboardScroll.PointerReleased += (_, e) =>
			{
				if (panning)
				{
					panning = false;
					e.Pointer.Capture(null);
					e.Handled = true;
				}
			};
			// Losing capture ends panning, so later pointer moves without the button held do not
			// scroll.
			dashboardScroll.PointerCaptureLost += (_, _) => panning = false;
			layoutHost.Children.Add(dashboardScroll);
			_mainContent = layoutHost;
		}
		else _mainContent = dashboardScroll;
		root.Children.Add(_mainContent);
		_compactContent = BuildCompactContent();
		_compactContent.IsVisible = false;
		// In container mode the main and compact content share one Grid cell; otherwise both sit
		// directly in the DockPanel.
		if (_containerLayoutEnabled)
		{
			root.Children.Remove(_mainContent);
			root.Children.Add(new Grid { Children = { _mainContent, _compactContent } });
		}
		else root.Children.Add(_compactContent);
		return root;
	}

	private void AddDashboardCard(string key, string title, Control content, Rect bounds)
	{
		// A snapshot taken at creation stores the card's default placement; a repeated key
		// replaces both entries. LayoutChanging only resizes the canvas during a drag, while
		// LayoutChanged also refreshes menus and saves the session.
		var card = new DashboardCard(key, title, content, bounds);
		card.LayoutChanging += (_, _) => UpdateDashboardExtent();
		card.LayoutChanged += (_, _) => { UpdateDashboardExtent(); RefreshDashboardMenus(); SaveSession(); };
		_dashboardCards[key] = card;
		_defaultDashboard[key] = card.Snapshot();
		_dashboard!.Children.Add(card);
	}

	private void UpdateDashboardExtent()
	{
		if (_containerLayoutEnabled) return;
		if (_dashboard == null) return;
		// The extent is the larger of the default size and the farthest right or bottom edge among
		// visible cards, with no visible cards falling back to the default. Example: a card at
		// left 1000, width 200, widens the canvas to 1200.
		_dashboard.Width = Math.Max(1130, _dashboardCards.Values.Where(card => card.IsVisible)
			.Select(card => Canvas.GetLeft(card) + card.Width).DefaultIfEmpty(0).Max());
		_dashboard.Height = Math.Max(870, _dashboardCards.Values.Where(card => card.IsVisible)
			.Select(card => Canvas.GetTop(card) + card.Height).DefaultIfEmpty(0).Max());
	}

}
