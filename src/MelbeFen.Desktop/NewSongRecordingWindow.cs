/*
 * Shows a fixed-size dialog that appends captured input audio to a temporary 32-bit float WAV
 * take, optionally after the samples of an existing song. On save, the take is converted with
 * LoopExporter. The capture callback and the UI thread share the writer and frame counters under
 * _gate, and the callback posts limit and format stops back to the UI thread. StopRecording ends
 * capture and may be called repeatedly. Save and closing both call it first, and closing also
 * disposes the writer and deletes the take.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelbeFen.Audio.SoundTouch;
using NAudio.Wave;

namespace MelbeFen.Desktop;

/// <summary>
/// Records a song from the configured input, or continues an existing song (Song Editor), and saves it as WAV, AIFF or Ogg Vorbis.
/// The take is written to a temporary WAV file while it is recorded; the dialog result names the saved file.
/// </summary>
internal sealed class NewSongRecordingWindow : Window
{
    private readonly DesktopPlaybackService _playback;
    private readonly AudioDeviceConfiguration _audio;
    private readonly NumericUpDown _minutes = new() { Minimum = 1, Maximum = 120, Increment = 1, FormatString = "0", Width = 120 };
    private readonly CheckBox _stopAfter = new() { Content = "Stop automatically after" };
    private readonly NumericUpDown _stopAfterSeconds = new() { Minimum = 5, Maximum = 7200, Increment = 5, FormatString = "0", Width = 120 };
    private readonly TextBlock _length = new() { Text = "00:00", FontSize = 28, FontFamily = new Avalonia.Media.FontFamily("Consolas") };
    private readonly TextBlock _status = new() { Text = "Ready to record", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button _record = new() { Content = "Record", MinWidth = 90 };
    private readonly Button _save = new() { Content = "Save...", MinWidth = 90, IsEnabled = false };
    private readonly Button _cancel = new() { Content = "Cancel", MinWidth = 90 };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// A fresh GUID per dialog keeps simultaneous dialogs from sharing a take file.
    /// </summary>
    private readonly string _takePath = Path.Combine(Path.GetTempPath(), "MelbeFen", "new-song-" + Guid.NewGuid().ToString("N") + ".wav");
    private readonly object _gate = new();
    private WaveFileWriter? _writer;
    private long _frames;
    private long _recordingStartFrames;
    private double _maximumSeconds;
    private double? _stopAfterSecondsLimit;
    private bool _recording;
    private string? _existingSong;

    public NewSongRecordingWindow(DesktopPlaybackService playback, AudioDeviceConfiguration audio, int minutes, bool stopAfterEnabled, int? stopAfterSeconds)
    {
        _playback = playback;
        _audio = audio;
        // Stored settings are clamped to the spin boxes' ranges; a missing stop-after value
        // defaults to 300 seconds.
        _minutes.Value = Math.Clamp(minutes, 1, 120);
        _stopAfter.IsChecked = stopAfterEnabled;
        _stopAfterSeconds.Value = Math.Clamp(stopAfterSeconds ?? 300, 5, 7200);
        Title = "New Song";
        Width = 460;
        Height = 330;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _record.Click += async (_, _) => await ToggleRecordingAsync();
        _save.Click += async (_, _) => await SaveAsync();
        _cancel.Click += (_, _) => Close(null);
        _timer.Tick += (_, _) => UpdateLength();
        // Closing by any route runs Discard, so capture stops and the take file is removed.
        Closed += (_, _) => Discard();
        var limits = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 8, ColumnSpacing = 10 };
        limits.Children.Add(new TextBlock { Text = "Maximum length (minutes)", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_minutes, 1); limits.Children.Add(_minutes);
        Grid.SetRow(_stopAfter, 1); limits.Children.Add(_stopAfter);
        Grid.SetRow(_stopAfterSeconds, 1); Grid.SetColumn(_stopAfterSeconds, 1); limits.Children.Add(_stopAfterSeconds);
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                limits,
                _length,
                _status,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { _record, _save, _cancel } }
            }
        };
    }

    /// <summary>
    /// When set, this replaces the system save picker and returns a local path or null.
    /// </summary>
    internal Func<FilePickerSaveOptions, Task<string?>>? SavePathPicker { get; set; }

    /// <summary>Opens an existing song in the editor; recording continues after its end.</summary>
    public async Task LoadExistingSongAsync(string path)
    {
        using var imported = await new NormalizedAudioImporter(_playback.FfmpegPath).ImportAsync(path);
        lock (_gate)
        {
            // The writer takes the imported sample rate and channel count, so later capture must
            // match that rate; packets at another rate stop recording.
            CreateWriter(imported.SampleRate, imported.Channels);
            using var pcm = File.OpenRead(imported.PcmPath);
            pcm.CopyTo(_writer!);
            // The frame count starts at the song's length, so both the maximum length and the
            // displayed time include it.
            _frames = imported.FrameCount;
        }
        _existingSong = Path.GetFullPath(path);
        Title = "Song Editor - " + Path.GetFileName(path);
        _status.Text = "Loaded " + Path.GetFileName(path) + ". Recording continues after its end.";
        _save.IsEnabled = true;
        UpdateLength();
    }

    private async Task ToggleRecordingAsync()
    {
        if (_recording)
        {
            StopRecording("Recording stopped");
            return;
        }
        _record.IsEnabled = false;
        try
        {
            lock (_gate)
            {
                // Snapshotting the start frame lets the stop-after limit count only this take,
                // while the maximum length counts the whole song.
                _recordingStartFrames = _frames;
                _maximumSeconds = (double)(_minutes.Value ?? 5) * 60;
                _stopAfterSecondsLimit = _stopAfter.IsChecked == true ? (double)(_stopAfterSeconds.Value ?? 300) : null;
            }
            // Subscribing and setting _recording before capture starts means no early packet is
            // dropped.
            _playback.CaptureData += OnCaptureData;
            _recording = true;
            if (!_playback.IsCapturing) await _playback.StartCaptureReadyAsync(false, _audio.MonitorLevelDecibels);
            _record.Content = "Stop";
            _save.IsEnabled = false;
            _minutes.IsEnabled = _stopAfter.IsEnabled = _stopAfterSeconds.IsEnabled = false;
            _status.Text = "Recording...";
            _timer.Start();
        }
        catch (Exception exception)
        {
            // Undoes the subscription, the flag and the capture so a failed start leaves the
            // dialog ready to try again.
            _playback.CaptureData -= OnCaptureData;
            _recording = false;
            _playback.StopCapture();
            _status.Text = "Could not start recording: " + exception.Message;
        }
        finally { _record.IsEnabled = true; }
    }

    private void OnCaptureData(object? sender, AudioCapturePacket packet)
    {
        lock (_gate)
        {
            if (!_recording || packet.Channels <= 0) return;
            // Without a loaded song, the first packet decides the take's rate and channel count.
            if (_writer is null) CreateWriter(packet.SampleRate, packet.Channels);
            var format = _writer!.WaveFormat;
            if (packet.SampleRate != format.SampleRate)
            {
                // The writer's rate is fixed for the file, so a mismatch ends recording on the UI
                // thread.
                Dispatcher.UIThread.Post(() => StopRecording("The input sample rate differs from the song; recording stopped."));
                return;
            }
            var frames = packet.Frames;
            var samples = new float[frames * format.Channels];
            for (var frame = 0; frame < frames; frame++)
                for (var channel = 0; channel < format.Channels; channel++)
                    samples[frame * format.Channels + channel] = packet.Samples[frame * packet.Channels + Math.Min(channel, packet.Channels - 1)];
            _writer.WriteSamples(samples, 0, samples.Length);
            _frames += frames;
        }
        // The limit check runs after the lock is released, and any stop it requests happens on the
        // UI thread.
        if (LimitReached()) Dispatcher.UIThread.Post(() => StopRecording("Recording reached its limit"));
    }

    private bool LimitReached()
    {
        lock (_gate)
        {
            if (_writer is null) return false;
            var seconds = (double)_frames / _writer.WaveFormat.SampleRate;
            var recorded = (double)(_frames - _recordingStartFrames) / _writer.WaveFormat.SampleRate;
            // With no stop-after limit the nullable comparison is false. For example, a 60-second
            // song with a 5-minute maximum stops after 240 further seconds.
            return seconds >= _maximumSeconds || recorded >= _stopAfterSecondsLimit;
        }
    }

    private void StopRecording(string status)
    {
        // Returns at once when not recording, so repeated stop calls from posts, Save and Discard
        // do nothing more.
        if (!_recording) return;
        _recording = false;
        _playback.CaptureData -= OnCaptureData;
        _playback.StopCapture();
        _timer.Stop();
        _record.Content = "Record";
        _minutes.IsEnabled = _stopAfter.IsEnabled = _stopAfterSeconds.IsEnabled = true;
        // Saving is offered only once at least one frame exists.
        lock (_gate) _save.IsEnabled = _frames > 0;
        _status.Text = status;
        UpdateLength();
    }

    private async Task SaveAsync()
    {
        StopRecording("Recording stopped");
        long lengthMilliseconds;
        lock (_gate)
        {
            if (_writer is null || _frames == 0) return;
            // The length is truncated to whole milliseconds.
            lengthMilliseconds = _frames * 1000 / _writer.WaveFormat.SampleRate;
            // Flushing pushes the buffered samples to the take file before FFmpeg reads it.
            _writer.Flush();
        }
        var options = new FilePickerSaveOptions
        {
            Title = "Save song",
            SuggestedFileName = _existingSong is null ? "New song.wav" : Path.GetFileNameWithoutExtension(_existingSong) + " (edited).wav",
            DefaultExtension = "wav",
            FileTypeChoices = [
                new("WAV audio") { Patterns = ["*.wav"] },
                new("AIFF audio") { Patterns = ["*.aiff"] },
                new("Ogg Vorbis") { Patterns = ["*.ogg"] }]
        };
        var path = SavePathPicker is null
            ? (await StorageProvider.SaveFilePickerAsync(options))?.TryGetLocalPath()
            : await SavePathPicker(options);
        if (path is null) return;
        // Saving over the song being edited is refused, comparing full paths without regard to
        // case, and the status asks for a new name.
        if (_existingSong is not null && string.Equals(Path.GetFullPath(path), _existingSong, StringComparison.OrdinalIgnoreCase))
        {
            _status.Text = "Choose a new file name; the original song is kept.";
            return;
        }
        _save.IsEnabled = _record.IsEnabled = false;
        _status.Text = "Saving...";
        try
        {
            // Gain 1 without normalization only converts the take to the chosen format. Math.Max
            // keeps the range non-empty: 20 frames at 48,000 Hz truncate to 0 ms, which
            // ExportAsync would reject, so 1 ms is used instead.
            await new LoopExporter().ExportAsync(_takePath, path, 0, Math.Max(1, lengthMilliseconds), 1, normalizeOutput: false);
            // The dialog result carries the saved path and the current limit settings.
            Close(new NewSongRecordingResult(path, _audio, (int)(_minutes.Value ?? 5), _stopAfter.IsChecked == true, (int)(_stopAfterSeconds.Value ?? 300)));
        }
        catch (Exception exception)
        {
            _status.Text = "Could not save the song: " + exception.Message;
            _save.IsEnabled = _record.IsEnabled = true;
        }
    }

    private void CreateWriter(int sampleRate, int channels)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_takePath)!);
        // The take is stored as IEEE float with one or two channels.
        _writer = new WaveFileWriter(_takePath, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, Math.Clamp(channels, 1, 2)));
    }

    private void UpdateLength()
    {
        long frames; int rate;
        // Before any writer exists the frame count is 0, so the fallback rate only keeps the
        // division defined.
        lock (_gate) { frames = _frames; rate = _writer?.WaveFormat.SampleRate ?? 48_000; }
        _length.Text = TimeSpan.FromSeconds((double)frames / rate).ToString(@"mm\:ss");
    }

    private void Discard()
    {
        StopRecording("Closed");
        // The writer is disposed before the delete so the take file is no longer held open.
        lock (_gate) { _writer?.Dispose(); _writer = null; }
        try { if (File.Exists(_takePath)) File.Delete(_takePath); } catch (IOException) { }
    }
}
