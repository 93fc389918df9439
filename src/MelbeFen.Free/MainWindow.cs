/*
 * Builds the free edition's main player window in code with Avalonia and keeps it in step with a
 * FreePlaybackService. Control events and keyboard shortcuts change speed, pitch, volume, position
 * and an A/B loop on the service. A 100 ms DispatcherTimer reads position and play state back into
 * the time label, slider, waveform and play/pause icon. The loop bounds live in window fields, and
 * RefreshLoop copies them to the waveform, the service and the A/B labels after every change. An
 * update check starts when the window opens, and closing the window cancels it and disposes the
 * services.
 */
using System.Reflection;
using MelbeFen.Core;
using MelbeFen.Desktop;
using MelbeFen.Platform;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Styling;

namespace MelbeFen.Free;

/// <summary>
/// Everything is created in the constructor and driven on the UI thread by events and the refresh
/// timer.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly FreePlaybackService _playback;
    private readonly Func<Uri, bool> _openLink;
    private readonly UpdateService _updateService = new();
    private readonly FreeUpdateChecks _updateChecks = new();
    private readonly FreeUpdateCoordinator _updates;
    /// <summary>
    /// Its token is passed to every update check, and it is cancelled in the Closed handler so a
    /// pending check stops with the window.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellation = new();
    private readonly DispatcherTimer _timer;
    private readonly KeyboardMapping _keyboard = KeyboardMapping.DefaultsFor(ProductEdition.Free);
    private readonly TextBlock _track = new() { Text = "Open one audio file to begin", Foreground = Brush.Parse("#91A0B1"), FontSize = 14 };
    private readonly TextBlock _time = new() { Text = "00:00.000 / 00:00.000", FontFamily = FontFamily.Parse("Consolas"), FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _status = new() { Text = "No file loaded", Foreground = Brush.Parse("#91A0B1") };
    private readonly WaveformView _waveform = new() { Height = 120 };
    private readonly Slider _position = new() { Minimum = 0, Maximum = 1 };
    /// <summary>
    /// Speed is in percent from 20 to 200, and ApplyProcessing divides it by 100, so 150 becomes a
    /// rate of 1.5.
    /// </summary>
    private readonly ParitySlider _speed = new() { Minimum = 20, Maximum = 200, Value = 100, ResetValue = 100, KeyboardStep = 1, Focusable = true };
    /// <summary>
    /// Pitch is in semitones from -12 to 12, and the PropertyChanged handler snaps it to whole
    /// numbers.
    /// </summary>
    private readonly ParitySlider _pitch = new() { Minimum = -12, Maximum = 12, Value = 0, ResetValue = 0, KeyboardStep = 1, Focusable = true };
    private readonly ParitySlider _volume = new() { Minimum = 0, Maximum = 100, Value = 100, ResetValue = 100, KeyboardStep = 1, Focusable = true };
    private readonly TextBlock _speedDisplay = ValueDisplay("100%");
    private readonly TextBlock _pitchDisplay = ValueDisplay("0");
    private readonly TextBlock _volumeDisplay = ValueDisplay("100%");
    private readonly ToggleButton _muted = new() { Name = "MuteButton", Content = "M", Width = 28, Height = 22, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center, Classes = { "muteToggle" } };
    private readonly ToggleButton _loop = new() { Width = 40, Height = 32, Padding = new Thickness(0) };
    private readonly Button _playPause = new() { Width = 40, Height = 32, Padding = new Thickness(0) };
    /// <summary>
    /// The selected index is mapped to milliseconds by NudgeMilliseconds, and index 1 (100 ms) is
    /// the default.
    /// </summary>
    private readonly ComboBox _nudge = new() { Width = 82, Height = 32, ItemsSource = new[] { "10 ms", "100 ms", "500 ms", "1 sec" }, SelectedIndex = 1 };
    private readonly TextBlock _loopStartDisplay = LoopDisplay("A 00:00.000", "#16B8F3");
    private readonly TextBlock _loopEndDisplay = LoopDisplay("B 00:00.000", "#F2B632");
    private readonly Button _themeToggle = new() { Content = "Light view", Name = "ThemeToggle", FontSize = 10 };
    /// <summary>
    /// Assigned in BuildContent, which the constructor calls before anything reads it.
    /// </summary>
    private Grid _root = null!;
    /// <summary>
    /// Loop bounds are in milliseconds, and a usable loop exists only while _loopEnd is greater
    /// than _loopStart; both at zero means no loop.
    /// </summary>
    private long _loopStart;
    private long _loopEnd;
    /// <summary>
    /// Set while Refresh writes the position slider, so the slider's handler does not seek the
    /// playback back to the value it was just given.
    /// </summary>
    private bool _refreshing;
    private enum TransportIconKind { Play, Pause, Stop, Loop }
    /// <summary>
    /// Draws the transport symbols as vector shapes at fixed sizes around the control's centre, so
    /// they stay the same size whatever the button size.
    /// </summary>
    private sealed class TransportIcon : Control
    {
        private readonly TransportIconKind _kind;
        /// <summary>
        /// Sharing TextElement's inherited Foreground lets the icon take the brush of the button
        /// that hosts it, including theme and hover changes.
        /// </summary>
        private static readonly StyledProperty<IBrush?> ForegroundProperty =
            TextElement.ForegroundProperty.AddOwner<TransportIcon>();

        static TransportIcon()
        {
            // Without this, a change of the inherited brush would not trigger a redraw and the
            // icon would keep its old colour.
            AffectsRender<TransportIcon>(ForegroundProperty);
        }

        public TransportIcon(TransportIconKind kind) => _kind = kind;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            // Falls back to white while no brush has been resolved.
            var brush = GetValue(ForegroundProperty) ?? Brushes.White;
            var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
            switch (_kind)
            {
                case TransportIconKind.Play:
                    var play = new StreamGeometry();
                    using (var ctx = play.Open())
                    {
                        // A right-pointing triangle: the tip is 6 px right of centre and the base
                        // is 5 px left of it, 14 px tall.
                        ctx.BeginFigure(new Point(center.X + 6, center.Y), true);
                        ctx.LineTo(new Point(center.X - 5, center.Y - 7), true);
                        ctx.LineTo(new Point(center.X - 5, center.Y + 7), true);
                        ctx.EndFigure(true);
                    }
                    context.DrawGeometry(brush, null, play);
                    break;
                case TransportIconKind.Pause:
                    // Two 4 x 14 bars with a 4 px gap between x-2 and x+2.
                    context.FillRectangle(brush, new Rect(center.X - 6, center.Y - 7, 4, 14));
                    context.FillRectangle(brush, new Rect(center.X + 2, center.Y - 7, 4, 14));
                    break;
                case TransportIconKind.Stop:
                    context.FillRectangle(brush, new Rect(center.X - 5, center.Y - 5, 10, 10));
                    break;
                case TransportIconKind.Loop:
                    // A ring of radius 7 with a small filled arrowhead at its upper right.
                    context.DrawEllipse(null, new Pen(brush, 2, lineJoin: PenLineJoin.Miter), center, 7, 7);
                    var arrow = new StreamGeometry();
                    using (var ctx = arrow.Open())
                    {
                        ctx.BeginFigure(new Point(center.X + 8, center.Y - 7), true);
                        ctx.LineTo(new Point(center.X + 8, center.Y), true);
                        ctx.LineTo(new Point(center.X + 2, center.Y - 1), true);
                        ctx.EndFigure(true);
                    }
                    context.DrawGeometry(brush, null, arrow);
                    break;
            }
        }
    }

    /// <summary>
    /// Creates its own playback service; the internal constructor below can be given another one
    /// and a link opener.
    /// </summary>
    public MainWindow() : this(new FreePlaybackService()) { }

    internal MainWindow(FreePlaybackService playback, Func<Uri, bool>? openLink = null)
    {
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        // When no opener is given, Help pages are opened through PlatformLinks.OpenUri.
        _openLink = openLink ?? PlatformLinks.OpenUri;
        _updates = new FreeUpdateCoordinator(_updateService, _updateChecks);
        AutomationProperties.SetName(_speed, "Speed");
        AutomationProperties.SetName(_pitch, "Pitch");
        AutomationProperties.SetName(_volume, "Volume");
        Title = $"MelbeFenoratory Free {ApplicationDisplayVersion()}";
        Width = 832; Height = 560; MinWidth = 656; MinHeight = 496;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = BuildContent();
        // Tunnel routing with handledEventsToo lets the window see shortcut keys before the
        // focused control does, even if that control marks them handled.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Key-up may never reach this window after it loses focus, so the repeat latches are
        // cleared here or Space and F1 would stay blocked.
        Deactivated += (_, _) => { _spacePlayPauseDown = false; _helpKeyDown = false; };
        // Only user drags seek; writes made by Refresh are skipped through the _refreshing flag.
        _position.PropertyChanged += (_, e) => { if (!_refreshing && e.Property == RangeBase.ValueProperty) _playback.PositionMilliseconds = (long)_position.Value; };
        _speed.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) ApplyProcessing(); };
        _pitch.PropertyChanged += (_, e) => {
            if (e.Property != RangeBase.ValueProperty) return;
            int snapped = PitchSemitones;
            // Writing the rounded value raises this handler again, and that nested call applies
            // the whole number; returning here avoids applying twice. For example, 2.6 is set to
            // 3, and the nested call applies 3 semitones.
            if (_pitch.Value != snapped) { _pitch.Value = snapped; return; }
            ApplyProcessing();
        };
        _volume.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) ApplyVolume(); };
        _muted.IsCheckedChanged += (_, _) => ApplyVolume();
        _loop.IsCheckedChanged += (_, _) => RefreshLoop();
        _playPause.Click += (_, _) => PlayPause();
        _themeToggle.Click += (_, _) => ToggleTheme();
        _loop.Content = new TransportIcon(TransportIconKind.Loop); ToolTip.SetTip(_loop, "Enable or disable loop");
        RefreshPlayPauseIcon();
        _waveform.SeekRequested += (_, position) => _playback.PositionMilliseconds = position;
        // A selection drawn on the waveform replaces both bounds and enables looping only when the
        // range is non-empty.
        _waveform.LoopSelectionChanged += (_, bounds) => { _loopStart = bounds.Item1; _loopEnd = bounds.Item2; _loop.IsChecked = _loopEnd > _loopStart; RefreshLoop(); };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Refresh();
        // Passes false so the coordinator treats this as an automatic check, unlike the menu
        // button, which passes true.
        Opened += async (_, _) => await CheckForUpdatesAsync(false);
        Closed += (_, _) => { _updateCancellation.Cancel(); _timer.Stop(); _playback.Dispose(); _updateService.Dispose(); };
        _timer.Start();
    }

    /// <summary>
    /// Uses the informational version without its build metadata, so "1.2.3+build5" gives "1.2.3".
    /// Otherwise it uses the first three parts of the assembly version, and otherwise "unknown".
    /// </summary>
    internal static string ApplicationDisplayVersion()
    {
        var assembly = typeof(MainWindow).Assembly;
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3)
            ?? "unknown";
    }

    /// <summary>
    /// Lays out seven auto-height rows: header, time, waveform with position slider, slider cards,
    /// transport, loop times, and status with footer actions.
    /// </summary>
    private Control BuildContent()
    {
        var open = Button("Open audio file...", async () => await OpenFileAsync());
        var pro = Button("Upgrade to MelbeFenoratory Pro  ›", PlatformLinks.OpenProPage);
        pro.Foreground = Brush.Parse("#F2B632");
        // The logo is loaded from an avares resource embedded in the application assembly.
        var logo = new Image { Source = new Bitmap(AssetLoader.Open(new Uri("avares://MelbeFen.Free/Assets/MelbeFenoratory_Logo.png"))), Width = 80, Height = 80, Stretch = Avalonia.Media.Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
            new TextBlock { Text = "MelbeFenoratory Free", FontSize = 27, FontWeight = FontWeight.Bold }, _track } };
        var artwork = new Border { Width = 80, Height = 80, CornerRadius = new CornerRadius(16), ClipToBounds = true, Child = logo };
        // The columns are an 80 px logo, a 10 px gap, a title that fills the rest and an
        // auto-width button stack.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("80,10,*,Auto"), Children = {
            artwork,
            At(titleStack, column: 2),
            At(new StackPanel { Children = {
                open,
                pro,
                Button("Check for Updates...", async () => await CheckForUpdatesAsync(true))
            } }, column: 3)
        } };
        var setA = SmallButton("Set A", SetLoopStart, 44);
        var setB = SmallButton("Set B", SetLoopEnd, 44);
        // The first −/+ pair moves A and the second moves B, each by the NudgeMilliseconds value
        // read when the button is clicked.
        var transport = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Children = { _playPause, TransportButton(TransportIconKind.Stop, Stop, "Stop"), _loop, new Border { Width = 8 }, setA, SmallButton("−", () => NudgeLoop(true, -NudgeMilliseconds)), SmallButton("+", () => NudgeLoop(true, NudgeMilliseconds)), setB, SmallButton("−", () => NudgeLoop(false, -NudgeMilliseconds)), SmallButton("+", () => NudgeLoop(false, NudgeMilliseconds)), SmallButton("Clear", ClearLoop, 50), _nudge } };
        var loopTimes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 18, Children = { _loopStartDisplay, _loopEndDisplay } };
        var sliders = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Children = {
            SliderCard("SPEED", _speedDisplay, _speed), At(SliderCard("PITCH", _pitchDisplay, _pitch), column: 1), At(SliderCard("VOLUME", _volumeDisplay, _volume, _muted), column: 2) } };
        _themeToggle.HorizontalAlignment = HorizontalAlignment.Right;
        var footerActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 6, Children = { Button("Help", OpenHelp), Button("Create support log...", async () => await CreateSupportLogAsync()), _themeToggle } };
        return _root = new Grid { Margin = new Thickness(24, 20), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"), Children = {
            header, At(_time, row: 1),
            At(new StackPanel { Children = { _waveform, _position } }, row: 2), At(sliders, row: 3),
            At(transport, row: 4), At(loopTimes, row: 5),
            At(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { _status, At(footerActions, column: 1) } }, row: 6) } };
    }

    private async Task OpenFileAsync()
    {
        // A cancelled picker or a storage item without a local path yields null, and then nothing
        // is opened.
        var selected = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open audio file",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Audio files") { Patterns = ["*.mp3", "*.wav", "*.flac", "*.m4a", "*.aac", "*.wma", "*.ogg"] }]
        })).FirstOrDefault()?.TryGetLocalPath();
        if (selected is not null) await OpenTrackAsync(selected);
    }

    internal async Task OpenTrackAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _track.Text = "Preparing audio...";
        try
        {
            // Decoding runs on the thread pool, and the rest of the method continues on the UI
            // thread after the await.
            await Task.Run(() => _playback.Open(path));
            // Every newly opened track starts at 100% speed and 0 semitones.
            ResetProcessingForNewTrack();
            _track.Text = Path.GetFileName(path);
            _waveform.Peaks = _playback.WaveformPeaks; _waveform.DurationMilliseconds = _playback.LengthMilliseconds;
            // The maximum is at least 1 so the slider range is never empty for a zero-length
            // track.
            _position.Maximum = Math.Max(1, _playback.LengthMilliseconds);
            _status.Text = "Ready to practice";
            // Clears the previous track's loop so its bounds are not applied to the new file.
            _loopStart = _loopEnd = 0; _loop.IsChecked = false; RefreshLoop();
        }
        catch (Exception error)
        {
            // Only the file extension is logged, not the path.
            SupportDiagnostics.Failure("free.open-file-failed", "Free could not open the selected audio file.", error, new { Extension = Path.GetExtension(path) });
            _track.Text = "Could not open file: " + error.Message;
        }
    }

    /// <summary>
    /// The coordinator chooses which callback to use: a dialog offering an update, a message
    /// dialog, a playback stop, or closing the window. The offer shows the manifest title cut to
    /// 300 characters, or "Update" when the title is null.
    /// </summary>
    private Task CheckForUpdatesAsync(bool manual) => _updates.CheckAsync(
        manual,
        manifest => new FreeUpdateWindow($"Free {manifest.Version} (revision {manifest.ReleaseRevision}) is available.\n\n{(manifest.Title ?? "Update")[..Math.Min((manifest.Title ?? "Update").Length, 300)]}\n\nFree will verify the download and publisher before opening it. Free will close; follow the installer or Mac disk-image instructions to finish installation. No email confirmation or account is required.", true).ShowDialog<FreeUpdateChoice>(this),
        message => new FreeUpdateWindow(message).ShowDialog<FreeUpdateChoice>(this),
        () => _playback.Stop(),
        Close,
        _updateCancellation.Token);

    /// <summary>
    /// Shows a preview first; nothing is saved unless that dialog returns true and a local save
    /// path is chosen.
    /// </summary>
    private async Task CreateSupportLogAsync()
    {
        try
        {
            SupportDiagnostics.Information("support.bundle-requested", "User requested a support log bundle.");
            var preview = await SupportDiagnostics.PrepareSupportBundleAsync();
            if (!await new SupportBundlePreviewWindow(preview).ShowDialog<bool>(this)) return;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Create MelbeFenoratory support log",
                SuggestedFileName = $"MelbeFenoratory-Free-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                DefaultExtension = "zip",
                FileTypeChoices = [new FilePickerFileType("ZIP support log") { Patterns = ["*.zip"] }]
            });
            var path = file?.TryGetLocalPath();
            if (path is null) return;
            await preview.SaveAsync(path);
            _status.Text = "Support log created: " + Path.GetFileName(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SupportDiagnostics.Failure("support.bundle-failed", "Free could not create a support log bundle.", error);
            _status.Text = "Could not create support log: " + error.Message;
        }
    }

    /// <summary>
    /// The slider handlers already reapply processing when a value changes, and the explicit call
    /// covers values that were already at their defaults.
    /// </summary>
    private void ResetProcessingForNewTrack()
    { _speed.Value = 100; _pitch.Value = 0; ApplyProcessing(); }
    private void PlayPause()
    { if (_playback.IsPlaying) _playback.Pause(); else _playback.Play(); RefreshPlayPauseIcon(); }
    /// <summary>
    /// Rewinds to A when looping is on, otherwise to the start of the track.
    /// </summary>
    private void Stop() { _playback.Stop(); _playback.PositionMilliseconds = _loop.IsChecked == true ? _loopStart : 0; }
    private void SetLoopStart()
    { _loopStart = _playback.PositionMilliseconds; if (_loopEnd <= _loopStart) _loopEnd = Math.Min(_playback.LengthMilliseconds, _loopStart + 1000); RefreshLoop(); }
    /// <summary>
    /// A position at or before A is ignored, leaving B unchanged.
    /// </summary>
    private void SetLoopEnd() { if (_playback.PositionMilliseconds > _loopStart) _loopEnd = _playback.PositionMilliseconds; RefreshLoop(); }
    private void ClearLoop() { _loopStart = _loopEnd = 0; _loop.IsChecked = false; RefreshLoop(); }
    /// <summary>
    /// Indexes 0, 2 and 3 give 10, 500 and 1000 ms, and anything else, including no selection,
    /// gives 100 ms.
    /// </summary>
    private long NudgeMilliseconds => _nudge.SelectedIndex switch { 0 => 10, 2 => 500, 3 => 1000, _ => 100 };
    /// <summary>
    /// Does nothing without a valid loop, and keeps at least 1 ms between A and B. For example,
    /// with A=900 and B=1000, moving A by +500 clamps it to 999.
    /// </summary>
    private void NudgeLoop(bool start, long amount)
    {
        if (_loopEnd <= _loopStart) return;
        // B is capped at the track length, but never below A+1.
        if (start) _loopStart = Math.Clamp(_loopStart + amount, 0, Math.Max(0, _loopEnd - 1));
        else _loopEnd = Math.Clamp(_loopEnd + amount, _loopStart + 1, Math.Max(_loopStart + 1, _playback.LengthMilliseconds));
        RefreshLoop();
    }
    /// <summary>
    /// Math.Round rounds a midpoint to the even neighbour, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private int PitchSemitones =>
        (int)Math.Round(_pitch.Value);

    private void ApplyProcessing()
    {
        int semitones = PitchSemitones;
        // Positive pitch is shown with a plus sign, such as "+3".
        _speedDisplay.Text = $"{_speed.Value:0}%"; _pitchDisplay.Text = semitones > 0 ? $"+{semitones}" : semitones.ToString();
        _playback.SetProcessing(_speed.Value / 100.0, semitones);
    }

    private void ApplyVolume()
    {
        _volumeDisplay.Text = $"{_volume.Value:0}%";
        // Passes the 0–100 slider value together with the mute state.
        _playback.SetVolume(_volume.Value, _muted.IsChecked == true);
    }

    /// <summary>
    /// The single place that copies the loop fields and the toggle to the waveform, the playback
    /// service and the A/B labels.
    /// </summary>
    private void RefreshLoop()
    {
        _waveform.LoopStartMilliseconds = _loopStart; _waveform.LoopEndMilliseconds = _loopEnd;
        _waveform.LoopEnabled = _loop.IsChecked == true;
        _playback.SetLoop(_loopStart, _loopEnd, _loop.IsChecked == true);
        _loopStartDisplay.Text = "A " + Format(_loopStart); _loopEndDisplay.Text = "B " + Format(_loopEnd);
    }

    /// <summary>
    /// Enforces the loop before reading the position, so the time label and slider show the
    /// position after any jump back to A.
    /// </summary>
    private void Refresh()
    {
        _playback.EnforceLoop();
        _refreshing = true;
        _position.Maximum = Math.Max(1, _playback.LengthMilliseconds);
        _position.Value = _playback.PositionMilliseconds;
        _waveform.PositionMilliseconds = _playback.PositionMilliseconds;
        _time.Text = Format(_playback.PositionMilliseconds) + " / " + Format(_playback.LengthMilliseconds);
        RefreshPlayPauseIcon();
        _refreshing = false;
    }

    private void RefreshPlayPauseIcon()
    {
        // A new icon control is created each call, because TransportIcon fixes its kind at
        // construction.
        _playPause.Content = new TransportIcon(_playback.IsPlaying ? TransportIconKind.Pause : TransportIconKind.Play);
        ToolTip.SetTip(_playPause, _playback.IsPlaying ? "Pause" : "Play");
    }

    /// <summary>
    /// Switches between light and dark from the variant actually in effect, applies it to the
    /// application and the window, and labels the button with the view it returns to.
    /// </summary>
    private void ToggleTheme()
    {
        var dark = ActualThemeVariant != ThemeVariant.Light;
        var theme = dark ? ThemeVariant.Light : ThemeVariant.Dark;
        if (Application.Current is { } application) application.RequestedThemeVariant = theme;
        RequestedThemeVariant = theme;
        _themeToggle.Content = dark ? "Dark view" : "Light view";
    }

    /// <summary>
    /// Inside a macOS app bundle the executable sits in Contents/MacOS, so help is looked up in
    /// Contents/Resources/help. For example, X.app/Contents/MacOS gives
    /// X.app/Contents/Resources/help/melbefen-free-help.html. Otherwise help is looked up under the
    /// base directory.
    /// </summary>
    internal static string HelpPath(string baseDirectory, bool macOS)
    { var directory = new DirectoryInfo(baseDirectory); return macOS && directory.Name == "MacOS" && directory.Parent?.Name == "Contents" ? Path.Combine(directory.Parent.FullName, "Resources", "help", "melbefen-free-help.html") : Path.Combine(baseDirectory, "help", "melbefen-free-help.html"); }
    private void OpenHelp()
    {
        try
        {
            string page = HelpPath(AppContext.BaseDirectory, OperatingSystem.IsMacOS());
            // A missing file and an opener that returns false show the same hint as a thrown
            // error.
            if (!File.Exists(page) || !_openLink(new Uri(page)))
                _status.Text = "Could not open Help. Open help/melbefen-free-help.html in the application files.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SupportDiagnostics.Failure("free.help-open-failed", "Free could not open its bundled help.", error);
            _status.Text = "Could not open Help. Open help/melbefen-free-help.html in the application files.";
        }
    }

    /// <summary>
    /// Latches that ignore auto-repeat key-down events while Space or F1 is held; OnKeyUp and the
    /// window's Deactivated handler clear them.
    /// </summary>
    private bool _spacePlayPauseDown;
    private bool _helpKeyDown;
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // F1 without modifiers opens Help once per press and is always handled.
        if (e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None) { e.Handled = true; if (!_helpKeyDown) { _helpKeyDown = true; OpenHelp(); } return; }
        // Arrow keys on a focused ParitySlider are left to the slider's own stepping.
        if (e.Source is ParitySlider && e.Key is Key.Left or Key.Right or Key.Up or Key.Down) return;
        // On macOS, Command counts as Control for shortcut lookup.
        bool control = e.KeyModifiers.HasFlag(KeyModifiers.Control) || (OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta));
        string key = KeyboardInputRouting.NormalizeKey(e.Key.ToString());
        // Keys with no mapped action pass through unhandled.
        if (!_keyboard.TryResolve(new KeyboardGesture(key, control, e.KeyModifiers.HasFlag(KeyModifiers.Shift), e.KeyModifiers.HasFlag(KeyModifiers.Alt)), out var action)) return;
        // Repeats are suppressed only when Space triggers PlayPause.
        if (action == KeyboardAction.PlayPause && e.Key == Key.Space) { if (_spacePlayPauseDown) { e.Handled = true; return; } _spacePlayPauseDown = true; }
        switch (action)
        {
            case KeyboardAction.OpenFile: _ = OpenFileAsync(); break;
            case KeyboardAction.PlayPause: PlayPause(); break;
            case KeyboardAction.Stop: Stop(); break;
            case KeyboardAction.ReturnToStart: _playback.PositionMilliseconds = 0; break;
            case KeyboardAction.NudgeBackLarge: _playback.PositionMilliseconds -= 5000; break;
            case KeyboardAction.NudgeForwardLarge: _playback.PositionMilliseconds += 5000; break;
            case KeyboardAction.NudgeBackSmall: _playback.PositionMilliseconds -= 500; break;
            case KeyboardAction.NudgeForwardSmall: _playback.PositionMilliseconds += 500; break;
            // Keyboard speed and pitch steps are clamped to the slider range, and the slider
            // handlers then apply them.
            case KeyboardAction.SpeedDownSmall: _speed.Value = Math.Max(_speed.Minimum, _speed.Value - 1); break;
            case KeyboardAction.SpeedUpSmall: _speed.Value = Math.Min(_speed.Maximum, _speed.Value + 1); break;
            case KeyboardAction.SpeedDownLarge: _speed.Value = Math.Max(_speed.Minimum, _speed.Value - 5); break;
            case KeyboardAction.SpeedUpLarge: _speed.Value = Math.Min(_speed.Maximum, _speed.Value + 5); break;
            case KeyboardAction.PitchDown: _pitch.Value = Math.Max(_pitch.Minimum, _pitch.Value - 1); break;
            case KeyboardAction.PitchUp: _pitch.Value = Math.Min(_pitch.Maximum, _pitch.Value + 1); break;
            case KeyboardAction.ResetSpeed: _speed.Value = 100; break;
            case KeyboardAction.ResetPitch: _pitch.Value = 0; break;
            case KeyboardAction.SetLoopStart: SetLoopStart(); break;
            case KeyboardAction.SetLoopEnd: SetLoopEnd(); break;
            case KeyboardAction.ClearLoop: ClearLoop(); break;
            case KeyboardAction.ToggleLoop: _loop.IsChecked = _loop.IsChecked != true; break;
            // Acts as a toggle: while playing it stops and rewinds like the Stop button, otherwise
            // it seeks to A (or 0) and plays.
            case KeyboardAction.PlayFromLoopStart: if (_playback.IsPlaying) Stop(); else { _playback.PositionMilliseconds = _loop.IsChecked == true ? _loopStart : 0; _playback.Play(); } break;
            case KeyboardAction.ReturnToLoopStart: _playback.PositionMilliseconds = _loop.IsChecked == true ? _loopStart : 0; break;
            // Any other action is left unhandled.
            default: return;
        }
        // Every handled shortcut resyncs the loop, whether or not it changed the loop.
        RefreshLoop(); e.Handled = true;
    }
    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Releasing F1 re-arms Help; only F1 and Space are handled on key-up.
        if (e.Key == Key.F1) { _helpKeyDown = false; e.Handled = true; return; }
        if (e.Key != Key.Space) return;
        _spacePlayPauseDown = false; e.Handled = true;
    }

    /// <summary>
    /// With an action control, the header has three columns (label, action, value); without one it
    /// has two (label, value).
    /// </summary>
    private static Border SliderCard(string label, TextBlock value, ParitySlider slider, Control? action = null)
    {
        var header = new Grid { ColumnDefinitions = action is null ? new ColumnDefinitions("*,Auto") : new ColumnDefinitions("*,Auto,*"), Children = {
            new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 10 } } };
        if (action is not null) { action.HorizontalAlignment = HorizontalAlignment.Center; action.VerticalAlignment = VerticalAlignment.Top; Grid.SetColumn(action, 1); header.Children.Add(action); }
        value.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(value, action is null ? 1 : 2); header.Children.Add(value);
        return new Border { Margin = new Thickness(5), Padding = new Thickness(11), CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Classes = { "card" },
            Child = new StackPanel { Children = { header, slider, new TextBlock { Text = "Double-tap or right-click to reset", FontSize = 9, Classes = { "subtle" } } } } };
    }

    private static TextBlock ValueDisplay(string text) => new() { Text = text, FontFamily = FontFamily.Parse("Consolas"), FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#F2B632") };
    private static Button Button(string text, Action action) { var button = new Button { Content = text }; button.Click += (_, _) => action(); return button; }
    private static Button SmallButton(string text, Action action, double width = 28)
    { var button = Button(text, action); button.Width = width; button.Height = 32; button.Padding = new Thickness(0); button.FontSize = 10; return button; }
    private static Button TransportButton(TransportIconKind icon, Action action, string toolTip)
    {
        var button = new Button { Content = new TransportIcon(icon), Width = 40, Height = 32, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => action();
        ToolTip.SetTip(button, toolTip);
        return button;
    }
    /// <summary>
    /// Sets the grid row and column and returns the control, so it can be placed inline in
    /// collection initialisers.
    /// </summary>
    private static T At<T>(T control, int row = 0, int column = 0) where T : Control { Grid.SetRow(control, row); Grid.SetColumn(control, column); return control; }
    /// <summary>
    /// Negative values show as zero. The format gives minutes, seconds and milliseconds, so 65250
    /// ms becomes "01:05.250".
    /// </summary>
    private static string Format(long milliseconds) { return TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)).ToString("mm\\:ss\\.fff"); }
    private static TextBlock LoopDisplay(string text, string color) => new() { Text = text, FontFamily = FontFamily.Parse("Consolas"), FontSize = 13.2, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush.Parse(color) };
}
